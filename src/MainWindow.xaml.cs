/*
 * Drives the main window: it scans the PC for the selected profile, shows the counts and a
 * checkable program list, and runs a confirmed delete or dry run. Each scan and each delete runs
 * on its own background thread. Each worker uses a Profile read on the UI thread and posts its
 * result back through Dispatcher.BeginInvoke to OnScanDone or OnDeleteDone. _busy lets only one
 * worker start at a time. _running makes closing the window ask first. _scan holds the last
 * result, which the delete button, counters and list dialogs read. A real delete ends with a fresh
 * scan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalleRex
{
    /// <summary>
    /// 메인 창.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ---- 상태 ------------------------------------------------------------

        private Settings _cfg;
        /// <summary>
        /// Set in OnLoaded; until then OnModeChanged ignores tab changes, so a tab Checked event
        /// raised before the window has loaded starts no scan.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Last completed scan, or null before the first one finishes and after a mode switch;
        /// while null the delete button stays disabled and OnRowClick and UpdateProgramCount show
        /// nothing.
        /// </summary>
        private ScanResult _scan;
        /// <summary>
        /// Set through SetBusy while a scan or delete runs; StartScan and OnDelete return early
        /// while it is true.
        /// </summary>
        private bool _busy;
        private bool _running;          // 삭제 작업 진행 중 (창을 닫지 못하게 막는 용도)

        // 진행 단계 — 단계 문구와 경과 시간을 상태 줄에 보여 준다
        private DispatcherTimer _timer;
        /// <summary>
        /// Reset by SetStep for each step, so the status line shows time spent in the current step
        /// rather than in the whole delete.
        /// </summary>
        private DateTime _stepStart;
        private string _stepText = "";

        // ---- 모드 ------------------------------------------------------------

        private bool OdtMode => TabOdt.IsChecked == true;

        private Profile CurrentProfile => OdtMode ? _cfg.Odt : _cfg.Full;

        private string ModeName => OdtMode ? "ODT만" : "한컴오피스 전체";

        /// <summary>
        /// Mode tabs are disabled while busy, so this only runs between workers.
        /// </summary>
        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;

            // The old result is dropped first so the list and delete button cannot offer the other
            // mode's programs while the new scan runs.
            _scan = null;
            ProgramList.ItemsSource = null;
            StartScan();
        }

        // ---- 초기화 ----------------------------------------------------------

        public MainWindow()
        {
            InitializeComponent();

            Title = "한글 완전 삭제 v" + AppInfo.Version;

            // 배지
            ChipVersion.Text = "v" + AppInfo.Version;
            ChipOs.Text = Environment.Is64BitOperatingSystem ? "Windows 64비트" : "Windows 32비트";

            bool bAdmin = IsAdmin();
            ChipAdmin.Text = bAdmin ? "관리자 권한" : "관리자 권한 없음";
            // StOk and StErr name brush resources that SetStatus also uses for the status dot.
            AdminDot.Fill = (Brush)FindResource(bAdmin ? "StOk" : "StErr");

            WarnText.Text = AppInfo.KeepWords("※ 지운 프로그램과 폴더는 되돌릴 수 없습니다. 열려 있는 한글 문서는 먼저 저장해 주세요.");

            // 설정 로드
            string sLoadError;
            // A load error is only shown as a warning; the settings returned here are still used.
            _cfg = Settings.Load(out sLoadError);
            if (sLoadError != null)
            {
                MessageBox.Show(sLoadError, AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Scanning and the update check wait for Loaded so their status text and dialogs have
            // a shown window.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;

            // 현재 컴퓨터 상태(남은 프로그램·폴더·레지스트리)
            StartScan();

            // Right after an update the follow-up runs instead of the automatic check. The () =>
            // _running callback lets the update service read the current delete state whenever it
            // needs it, not the value at this moment.
            if (App.JustUpdated)
            {
                UpdateService.AfterUpdate(this);
            }
            else
            {
                // 자동 버전 확인
                await UpdateService.AutoCheckAsync(this, () => _running);
            }
        }

        // 버전 칩 클릭 = 수동 버전 확인
        private async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this, () => _running);
        }

        // ---- 관리자 확인 ------------------------------------------------------

        private static bool IsAdmin()
        {
            // Any failure to read the identity counts as not administrator.
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal wp = new WindowsPrincipal(id);

                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        // ---- 다시 찾기 --------------------------------------------------------

        private void OnRescan(object sender, RoutedEventArgs e)
        {
            StartScan();
        }

        private void StartScan()
        {
            // A second request while a worker runs is dropped, not queued.
            if (_busy) return;

            SetBusy(true, "이 PC에서 " + (OdtMode ? "한글 ODT를" : "한컴오피스를") + " 찾는 중입니다…");

            // Read here on the UI thread, because OdtMode reads a control that the worker thread
            // may not touch.
            Profile cfg = CurrentProfile;

            // Exceptions are caught inside the thread so that a failed scan reaches OnScanDone
            // instead of ending the process; r stays null whenever err is set.
            Thread th = new Thread(() =>
            {
                ScanResult r = null;
                Exception err = null;
                try
                {
                    r = Scanner.Scan(cfg);
                }
                catch (Exception ex)
                {
                    err = ex;
                }

                Dispatcher.BeginInvoke(new Action(() => OnScanDone(r, err)));
            });
            th.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if the window closes mid-scan.
            th.IsBackground = true;
            th.Start();
        }

        private void OnScanDone(ScanResult r, Exception error)
        {
            // On error _scan keeps its previous value, which is null after a mode switch.
            SetBusy(false, null);

            if (error != null)
            {
                SetStatus("찾는 중 오류가 났습니다: " + error.Message, "StErr");
                return;
            }

            _scan = r;

            ProgramList.ItemsSource = r.Programs;
            EmptyText.Text = OdtMode ? "설치된 한글 ODT를 찾지 못했습니다." : "설치된 한컴 프로그램을 찾지 못했습니다.";
            EmptyText.Visibility = r.Programs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Running processes and services share one counter; for example, 2 processes and 1
            // service show "3개".
            CntProc.Text = (r.RunningProcesses.Count + r.RunningServices.Count).ToString() + "개";
            CntFolder.Text = r.Folders.Count.ToString() + "개";
            CntReg.Text = r.RegistryKeys.Count.ToString() + "개";
            CntLnk.Text = r.Shortcuts.Count.ToString() + "개";
            CntStart.Text = r.Startup.Count.ToString() + "개";

            // Both are called after _scan is replaced, since SetBusy above evaluated the button
            // against the previous result.
            UpdateProgramCount();
            UpdateDeleteButton();

            // Counts only programs and leftovers on disk or in the registry; for example, 1
            // program, 3 folders and nothing else gives 4.
            int nLeft = r.Programs.Count + r.Folders.Count + r.RegistryKeys.Count + r.Shortcuts.Count + r.Startup.Count;
            if (nLeft == 0)
            {
                SetStatus("지울 것이 없습니다. " + (OdtMode ? "ODT가" : "한컴오피스가") + " 이미 깨끗하게 지워진 상태입니다.", "StOk");
            }
            else
            {
                SetStatus(
                    "프로그램 " + r.Programs.Count.ToString() + "개, 폴더 " + r.Folders.Count.ToString()
                    + "개, 바로가기 " + r.Shortcuts.Count.ToString() + "개를 찾았습니다."
                    + (r.Warnings.Count > 0 ? "  (읽지 못한 항목 " + r.Warnings.Count.ToString() + "개)" : ""),
                    r.Warnings.Count > 0 ? "StWarn" : "StIdle");
            }
        }

        private void OnProgramChecked(object sender, RoutedEventArgs e)
        {
            UpdateProgramCount();
            UpdateDeleteButton();
        }

        private void UpdateDeleteButton()
        {
            // Programs count only when checked, but any leftover or running item enables the
            // button; for example, with nothing checked and 2 folders left the button is still
            // enabled.
            BtnDelete.IsEnabled = !_busy
                && _scan != null
                && (
                    _scan.Programs.Any(p => p.IsChecked)
                    || _scan.RunningProcesses.Count > 0
                    || _scan.Folders.Count > 0
                    || _scan.RegistryKeys.Count > 0
                    || _scan.Shortcuts.Count > 0
                    || _scan.Startup.Count > 0
                    || _scan.RunningServices.Count > 0
                );
        }

        // ---- 지우기 -----------------------------------------------------------

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (_busy || _scan == null) return;

            // Snapshot of the checked programs at click time; the list is disabled below, so the
            // set cannot change while the worker runs.
            List<UninstallEntry> targets = _scan.Programs.Where(p => p.IsChecked).ToList();

            ConfirmDialog dlg = new ConfirmDialog(_scan, targets, OdtMode);
            dlg.Owner = this;

            // Cancel, or closing the dialog any other way, leaves DialogResult not true and
            // nothing runs.
            if (dlg.ShowDialog() != true) return;

            bool dry = dlg.DryRun;

            // 지우는 동안 창을 닫지 못하게 막는다
            _running = true;
            // A null message leaves the status line to the step timer.
            SetBusy(true, null);
            ProgramList.IsEnabled = false;
            StartTimer();

            // Everything the worker needs is copied into locals here on the UI thread, including
            // the scan shown in the confirm dialog.
            Profile cfg = CurrentProfile;
            ScanResult before = _scan;
            int nTimeout = _cfg.UninstallTimeoutSeconds;
            string sModeName = ModeName;

            // Services are stopped and processes killed before any uninstaller runs. The machine
            // is then scanned again so the startup, registry, folder, service and shortcut steps
            // act on what the uninstallers left, not on the earlier scan. An exception in any step
            // skips the rest, but the results gathered so far are still shown.
            Thread th = new Thread(() =>
            {
                List<StepResult> results = new List<StepResult>();
                Cleaner cleaner = null;
                Exception err = null;

                try
                {
                    cleaner = new Cleaner(cfg, nTimeout, dry, sModeName);

                    // 1) 서비스
                    SetStep("서비스를 멈추는 중");
                    // Uses the services from the scan the user confirmed, not from a new scan.
                    results.Add(cleaner.StopServices(before.Services));

                    // 2) 실행 중인 프로그램
                    SetStep("실행 중인 프로그램을 끄는 중");
                    results.Add(cleaner.KillProcesses(before.Folders));

                    // 3) 등록된 프로그램 제거
                    for (int i = 0; i < targets.Count; i++)
                    {
                        SetStep("(" + (i + 1).ToString() + "/" + targets.Count.ToString() + ") "
                                + targets[i].DisplayName + (dry ? " 확인 중" : " 지우는 중"));
                        results.Add(cleaner.Uninstall(targets[i]));
                    }

                    // 4) 남은 흔적 다시 찾기
                    SetStep("남은 흔적을 찾는 중");
                    // This second scan uses the same profile and replaces the earlier result for
                    // the cleanup steps that follow.
                    ScanResult rest = Scanner.Scan(cfg);

                    // 5) 시작 프로그램
                    SetStep("시작 프로그램 정리 중");
                    results.Add(cleaner.CleanStartup(rest.Startup));

                    // 6) 남은 레지스트리
                    SetStep("남은 레지스트리 정리 중");
                    results.Add(cleaner.CleanRegistry(rest.RegistryKeys));

                    // 7) 남은 폴더
                    SetStep("남은 폴더 정리 중");
                    results.Add(cleaner.CleanFolders(rest.Folders));

                    // 7-1) 남은 서비스 등록
                    SetStep("남은 서비스 등록 정리 중");
                    results.Add(cleaner.CleanServices(rest.Services));

                    // 8) 바로가기
                    SetStep("바로가기 정리 중");
                    results.Add(cleaner.CleanShortcuts(rest.Shortcuts));
                }
                catch (Exception ex)
                {
                    err = ex;
                }

                // cleaner is null only when its constructor threw; the null path then produces the
                // "no log file" footer.
                string sLog = cleaner != null ? cleaner.Log.FilePath : null;

                // The results list is handed to the UI thread only after the worker has stopped
                // adding to it.
                Dispatcher.BeginInvoke(new Action(() => OnDeleteDone(results, err, dry, sLog)));
            });
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Called from the worker thread; the step fields are changed only on the UI thread, where
        /// the timer tick also reads them.
        /// </summary>
        private void SetStep(string text)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stepText = text;
                _stepStart = DateTime.Now;
                UpdateStepStatus();
            }));
        }

        /// <summary>
        /// The timer is created once and reused by later deletes; the Tick handler is attached only
        /// on creation, so repeated deletes do not stack handlers.
        /// </summary>
        private void StartTimer()
        {
            _stepText = "준비 중";
            _stepStart = DateTime.Now;

            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(1);
                _timer.Tick += (s, e) => UpdateStepStatus();
            }
            _timer.Start();

            UpdateStepStatus();
        }   
    
        /// <summary>
        /// Rebuilt each second by the timer and on each step change; for example, a step begun 75
        /// seconds ago shows its text followed by FormatTime of 75 seconds.
        /// </summary>
        private void UpdateStepStatus()
        {
            SetStatus(_stepText + "…  " + Cleaner.FormatTime(DateTime.Now - _stepStart), "StWarn");
        }

        private void OnDeleteDone(List<StepResult> results, Exception error, bool dry, string logPath)
        {
            // Stopping the timer first keeps the step text from overwriting the final status set
            // below.
            if (_timer != null) _timer.Stop();
            _running = false;
            ProgramList.IsEnabled = true;
            SetBusy(false, null);

            if (error != null)
            {
                SetStatus("작업 중 오류가 났습니다: " + error.Message, "StErr");
                MessageBox.Show("작업 중 오류가 났습니다.\n\n" + error.Message, AppInfo.Title,
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // 결과
            int nFail = results.Count(r => !r.Ok);

            string sSummary = dry ? "시험 결과" : "지우기 결과";
            string sFooter = logPath != null ? "기록 파일: " + logPath
                                             : "기록 파일을 남기지 못했습니다 (프로그램이 있는 곳에 쓸 수 없음).";
            List<string> items = results.Select(r => r.ToString()).ToList();

            // Modal, so the final status below is set after the user closes the result list.
            new ListDialog(sSummary, items, "결과가 없습니다.", sFooter) { Owner = this }.ShowDialog();

            // After an exception the error status set above is kept.
            if (error == null)
            {
                if (dry)
                {
                    SetStatus("시험을 마쳤습니다. 실제로 지운 것은 없습니다.", nFail == 0 ? "StOk" : "StErr");
                }
                else if (nFail == 0)
                {
                    SetStatus("모두 지웠습니다. 목록을 다시 찾습니다.", "StOk");
                }
                else
                {
                    SetStatus("실패 " + nFail.ToString() + "개가 있습니다. 결과를 확인해 주세요.", "StErr");
                }
            }

            // 실제로 지웠다면 남은 것이 있는지 다시 확인
            if (!dry)
            {
                // Runs after SetBusy(false) above, so _busy is clear and the scan is not dropped;
                // a dry run keeps the earlier scan.
                StartScan();
            }
        }

        // 지우는 도중 창을 닫으면 지우기 쓰레드가 반쯤만 돈 채 남는다.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Only a running delete asks; the prompt defaults to No, and any answer other than Yes
            // cancels the close.
            if (!_running) return;

            MessageBoxResult r = MessageBox.Show(
                "지우는 중입니다.\n지금 닫으면 진행 중인 삭제가 중간에 멈춰서 한컴오피스가 반쯤 지워진 상태로 남을 수 있습니다.\n\n그래도 닫을까요?",
                AppInfo.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            if (r != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        // ---- 화면 보조 --------------------------------------------------------

        private void UpdateProgramCount()
        {
            if (_scan == null)
            {
                ProgramCount.Text = "";
                return;
            }

            int nTotal = _scan.Programs.Count;
            int nChecked = _scan.Programs.Count(p => p.IsChecked);

            ProgramCount.Text = nTotal == 0 ? "0개" : (nChecked.ToString() + " / " + nTotal.ToString() + "개 선택");
        }

        private void OnHome(object sender, RoutedEventArgs e)
        {
            AppInfo.OpenHomepage();
        }

        private void OnManual(object sender, RoutedEventArgs e)
        {
            new ManualDialog { Owner = this }.ShowDialog();
        }

        // 오른쪽 결과 칸을 누르면 무엇이 남았는지 목록으로 보여 준다.
        private void OnRowClick(object sender, RoutedEventArgs e)
        {
            if (_scan == null) return;

            // Tag comes from the clicked row button; any tag other than the four named cases falls
            // through to shortcuts.
            string sKind = (string)((Button)sender).Tag;

            string title;
            List<string> items;
            string empty;

            switch (sKind)
            {
                case "proc":
                    title = "실행 중인 프로그램";
                    // Service names get a prefix so they can be told apart from process names in
                    // the same list.
                    items = _scan.RunningProcesses.Concat(_scan.RunningServices.Select(x => "서비스: " + x)).ToList();
                    empty = "지금 실행 중인 한컴 관련 프로그램이 없습니다.";
                    break;
                case "folder":
                    title = "남은 폴더";
                    items = _scan.Folders;
                    empty = "남은 폴더가 없습니다.";
                    break;
                case "reg":
                    title = "남은 레지스트리";
                    items = _scan.RegistryKeys;
                    empty = "남은 레지스트리가 없습니다.";
                    break;
                case "start":
                    title = "시작 프로그램 (작업 관리자 '시작 앱')";
                    items = _scan.Startup.Select(x => x.ToString()).ToList();
                    empty = "지울 시작 프로그램이 없습니다.";
                    break;
                default:
                    title = "바로가기";
                    items = _scan.Shortcuts;
                    empty = "지울 바로가기가 없습니다.";
                    break;
            }

            new ListDialog(title, items, empty) { Owner = this }.ShowDialog();
        }

        // ---- 화면 잠금 / 상태 ------------------------------------------------

        private void SetBusy(bool busy, string msg)
        {
            // The delete button is always disabled here and is re-evaluated only when leaving the
            // busy state. The wait cursor applies to the whole application until it is cleared,
            // and a null msg leaves the status text as it is.
            _busy = busy;
            BtnRescan.IsEnabled = !busy;
            TabFull.IsEnabled = !busy;
            TabOdt.IsEnabled = !busy;
            BtnDelete.IsEnabled = false;
            if (!busy) UpdateDeleteButton();

            Mouse.OverrideCursor = busy ? Cursors.Wait : null;

            if (msg != null)
            {
                SetStatus(msg, "StWarn");
            }
        }

        /// <summary>
        /// colorKey must name an existing brush resource, because FindResource throws when the key
        /// is missing.
        /// </summary>
        private void SetStatus(string msg, string colorKey)
        {
            StatusText.Text = msg;
            StatusDot.Fill = (Brush)FindResource(colorKey);
        }
    }
}
