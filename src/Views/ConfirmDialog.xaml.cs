/*
 * Shows, before a delete, how many processes, leftovers and programs the last scan found and up to
 * six program names. It returns through DialogResult whether to go ahead and through DryRun
 * whether only to test. The caller reads DryRun after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
// 지우기 전 확인 — 건수, 지울 프로그램 이름, 안내 문구, 시험 여부

namespace GalleRex
{
    public partial class ConfirmDialog : Window
    {
        public const bool RealDeleteLocked = false;

        // 결과 (확인창을 닫으면 쓴다)
        public bool DryRun { get; private set; }

        public ConfirmDialog(ScanResult scan, List<UninstallEntry> programs, bool odt)
        {
            InitializeComponent();

            // 모드에 따른 문구
            TitleText.Text = odt ? "ODT를 지울까요?" : "한컴오피스를 지울까요?";

            // 건수
            CntKill.Text = (scan.RunningProcesses.Count + scan.RunningServices.Count).ToString() + "개";
            CntLeft.Text = "폴더 " + scan.Folders.Count.ToString() + " · 레지스트리 " + scan.RegistryKeys.Count.ToString()
                         + " · 바로가기 " + scan.Shortcuts.Count.ToString() + " · 시작 " + scan.Startup.Count.ToString();
            CntRemove.Text = programs.Count.ToString() + "개";

            // 지울 프로그램 이름 (앞의 6개만)
            List<string> names = programs.Take(6).Select(p => "· " + p.DisplayName).ToList();
            // For example, 9 programs list six names followed by "외 3개".
            if (programs.Count > 6)
            {
                names.Add("외 " + (programs.Count - 6).ToString() + "개");
            }
            // With no program checked the dialog still opens, since leftovers alone can be
            // deleted.
            if (programs.Count == 0)
            {
                names.Add("없음");
            }
            NameList.Text = string.Join("\n", names);

            DevNote.Text = AppInfo.KeepWords(odt
                ? "남은 흔적은 프로그램을 지운 뒤 다시 찾아서 지웁니다. 한글 본체와 한글 설정은 그대로 둡니다."
                : "남은 흔적은 프로그램을 지운 뒤 다시 찾아서 지웁니다. 모든 사용자의 한컴 설정(서식, 사용자 사전 등)도 함께 지워집니다.");
            WarnText.Text = AppInfo.KeepWords("※ 실행 중인 한글은 저장하지 않고 강제로 닫힙니다. 지운 프로그램은 되돌릴 수 없고, 프로그램마다 최대 10분 걸릴 수 있으니 그동안 창을 닫지 마세요.");

            // 창 끌기
            MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws when the left button is no longer pressed, so any failure here
                // is ignored.
                try { DragMove(); } catch { }
            };
        }

        /// <summary>
        /// Only the button text and style follow the checkbox; DryRun itself is read when Go is
        /// clicked.
        /// </summary>
        private void OnDryRunChanged(object sender, RoutedEventArgs e)
        {
            bool bDry = ChkDryRun.IsChecked == true;
            BtnGo.Content = bDry ? "시험 시작" : "지우기 시작";
            BtnGo.Style = (Style)FindResource(bDry ? "PrimaryButton" : "DangerButton");
        }

        private void OnGo(object sender, RoutedEventArgs e)
        {
            DryRun = ChkDryRun.IsChecked == true;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
