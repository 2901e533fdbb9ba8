/*
 * Carries out the removal steps for a profile and returns a StepResult for each: stopping
 * services, ending processes, deleting startup entries and service registrations, running
 * uninstallers, and deleting registry keys, folders and shortcuts. Every public step writes to one
 * shared RunLog. When DryRun is set, a step logs "[시험]" lines and reports what it would do, and
 * changes nothing. The profile and timeout given to the constructor are used by the process,
 * folder and uninstall steps. Child programs such as sc.exe, taskkill.exe and the uninstallers are
 * started through RunHidden and RunUninstaller, and their exit codes or timeouts become outcome
 * text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace GalleRex
{
    public class Cleaner
    {
        /// <summary>
        /// Fixed at construction. Every public step method checks it before changing anything, so a
        /// dry run only logs and reports plans.
        /// </summary>
        public bool DryRun { get; private set; }
        /// <summary>
        /// Created with the dry-run flag. Every step appends to this same log, so its entries
        /// follow the order in which the caller runs the steps.
        /// </summary>
        public RunLog Log { get; private set; }

        private readonly Profile _cfg;
        /// <summary>
        /// In seconds, used for uninstaller runs only. For msiexec commands, Uninstall raises it to
        /// at least 1800.
        /// </summary>
        private readonly int _timeout;

        public Cleaner(Profile cfg, int timeoutSeconds, bool dryRun, string modeName)
        {
            _cfg = cfg;
            _timeout = timeoutSeconds;
            DryRun = dryRun;
            Log = new RunLog(dryRun);
            // Records the chosen mode as the log's first entry, before any step runs.
            Log.Add("방식: " + modeName);
        }

        // ------------------------------------------------------------ 프로세스

        public StepResult StopServices(List<ServiceItem> services)
        {
            var stopped = new List<string>();
            var failed = new List<string>();
            // Only services marked Running are handled. Services that are already stopped do not
            // appear in the outcome.
            foreach (var svc in services.Where(v => v.Running))
            {
                // In a dry run the service goes into the stopped list, so the outcome names it
                // under "멈출 예정".
                if (DryRun) { Log.Add("[시험] 멈출 서비스: " + svc.Name); stopped.Add(svc.Name); continue; }
                // Returns null when the service stopped, was already stopped, or is not installed.
                // Otherwise it returns an error message.
                var err = StopService(svc.Name);
                if (err == null) { Log.Add("서비스 멈춤: " + svc.Name); stopped.Add(svc.Name); }
                else { failed.Add(svc.Name); Log.Add("서비스 멈추기 실패: " + svc.Name + " — " + err); }
            }
            // Ok stays true even when some services fail, because the failures are reported as
            // "continue anyway". Example: A stopped and B failed gives "멈췄습니다: A · 멈추지 못함(계속 진행):
            // B".
            return new StepResult
            {
                Name = "서비스 멈추기", Ok = true, Dry = DryRun,
                Outcome = (stopped.Count == 0 && failed.Count == 0
                    ? "켜져 있는 서비스가 없었습니다."
                    : (stopped.Count > 0 ? (DryRun ? "멈출 예정: " : "멈췄습니다: ") + string.Join(", ", stopped) : "")
                    + (failed.Count > 0 ? (stopped.Count > 0 ? " · " : "") + "멈추지 못함(계속 진행): " + string.Join(", ", failed) : ""))
            };
        }

        /// <summary>
        /// Gives null for success and an exception message for failure. Callers only log the
        /// message; it never reaches them as an exception.
        /// </summary>
        private static string StopService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) return null;
                    sc.Stop();
                    // Waits at most 20 seconds. If the service has not stopped by then,
                    // WaitForStatus throws, and the general catch turns that into a returned
                    // message.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    return null;
                }
            }
            catch (InvalidOperationException ex) when ((ex.InnerException as Win32Exception)?.NativeErrorCode == 1060) { return null; }   // 서비스가 없으면 이미 없는 것
            catch (Exception ex) { return ex.Message; }
        }

        public StepResult KillProcesses(List<string> folders)
        {
            var sw = Stopwatch.StartNew();
            // The profile and folders decide which processes are found. Unlike CleanFolders, this
            // step ends every process found, not only those inside the folders.
            var procs = Live.FindProcesses(_cfg, folders);
            var killed = new List<string>();
            // Grouped by name, ignoring case, so the outcome reads like "app.exe (2개)" rather than
            // one entry per pid.
            foreach (var g in procs.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                foreach (var p in g)
                {
                    // Text used only for the log. The real call is TaskKill, which passes the same
                    // /f /t /pid arguments.
                    var what = "taskkill /f /t /pid " + p.Pid + "  (" + p.Name + ")";
                    if (DryRun) { Log.Add("[시험] 끌 예정: " + what); continue; }
                    try
                    {
                        // Throws on a non-zero exit code or a timeout. The failure is logged and
                        // the loop moves on to the next process.
                        TaskKill(p.Pid);
                        Log.Add("끔: " + what);
                    }
                    catch (Exception ex) { Log.Add("끄기 실패: " + p.Name + " — " + ex.Message); }
                }
                // The group is counted with all its processes, whether or not each kill succeeded
                // and also in a dry run.
                killed.Add(g.Key + " (" + g.Count() + "개)");
            }
            // No pause is needed in a dry run or when nothing was found.
            if (!DryRun && killed.Count > 0) Thread.Sleep(1000);  // 파일 핸들이 풀릴 시간
            sw.Stop();
            // Ok is always true here. Kill failures appear only in the log, not in the outcome.
            return new StepResult
            {
                Name = "실행 중인 프로그램 끄기", Ok = true, Dry = DryRun, Elapsed = sw.Elapsed,
                Outcome = killed.Count == 0
                    ? "켜져 있는 프로그램이 없었습니다."
                    : (DryRun ? "끌 예정: " : "껐습니다: ") + string.Join(", ", killed)
            };
        }

        // ------------------------------------------------------------ 시작 프로그램

        public StepResult CleanStartup(List<StartupItem> items)
        {
            var r = new StepResult { Name = "시작 프로그램 지우기", Dry = DryRun };
            // An empty list counts as success, with nothing to delete.
            if (items.Count == 0)
            {
                r.Ok = true; r.Outcome = "지울 시작 프로그램이 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var i in items) Log.Add("[시험] 지울 시작 프로그램: " + i.ValueName + " — " + i.Command);
                r.Ok = true;
                r.Outcome = "지울 예정 " + items.Count + "개: " + string.Join(", ", items.Select(x => x.ValueName));
                return r;
            }
            var fail = new List<string>();
            foreach (var i in items)
            {
                try
                {
                    // Each entry is deleted separately, so one failure does not stop the others.
                    Live.DeleteStartup(i);
                    Log.Add("시작 프로그램 지움: " + i.HiveName + " " + i.ValueName + " — " + i.Command);
                }
                catch (Exception ex)
                {
                    fail.Add(i.ValueName);
                    Log.Add("시작 프로그램 지우기 실패: " + i.ValueName + " — " + ex.Message);
                }
            }
            // Ok is true only if every entry was deleted. Example: 3 items with X failing gives
            // "2개 지움, 실패: X" and Ok false.
            r.Ok = fail.Count == 0;
            r.Outcome = (items.Count - fail.Count) + "개 지움"
                      + (fail.Count > 0 ? ", 실패: " + string.Join(", ", fail) : "");
            return r;
        }

        // ------------------------------------------------------------ 남은 서비스 등록

        /// <summary>
        /// 폴더 안에 있던 서비스의 등록을 지운다.
        /// </summary>
        public StepResult CleanServices(List<ServiceItem> services)
        {
            var r = new StepResult { Name = "남은 서비스 등록 지우기", Dry = DryRun };
            // Only services whose executable lies inside the removed folders are targets. Other
            // services keep their registration.
            var targets = services.Where(x => x.InFolder).ToList();
            if (targets.Count == 0)
            {
                r.Ok = true; r.Outcome = "지울 서비스 등록이 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var s in targets) Log.Add("[시험] 폴더를 지운 뒤 등록을 지울 서비스: " + s.Name + " — " + s.ExePath);
                r.Ok = true;
                r.Outcome = "폴더를 지운 뒤 지울 예정: " + string.Join(", ", targets.Select(x => x.Name));
                return r;
            }
            // 실행 파일이 아직 남아 있는 서비스(재부팅 뒤에 지워지는 것)는 등록을 그대로 둔다.
            var removed = new List<string>();
            var keptReboot = new List<string>();
            var failed = new List<string>();
            foreach (var s in targets)
            {
                var exeStillThere = false;
                // If the existence check itself throws, the file is treated as still present, so
                // the registration is kept rather than removed.
                try { exeStillThere = File.Exists(s.ExePath); } catch { exeStillThere = true; }
                if (exeStillThere)
                {
                    keptReboot.Add(s.Name);
                    Log.Add("서비스 등록 남김 (실행 파일이 아직 있음, 재부팅 뒤 지워짐): " + s.Name);
                    continue;
                }
                // sc.exe delete with the name in quotes and a 30-second limit. A timeout gives
                // null, which is neither 0 nor 1060, so it counts as failed.
                var code = RunHidden("sc.exe", "delete \"" + s.Name + "\"", 30);
                if (code == 0 || code == 1060)   // 1060: 이미 지워져 있음
                {
                    removed.Add(s.Name);
                    Log.Add("서비스 등록 지움: " + s.Name);
                }
                else
                {
                    failed.Add(s.Name);
                    Log.Add("서비스 등록 지우기 실패: " + s.Name + " (코드 " + code + ")");
                }
            }
            // Services kept until after a reboot do not make Ok false; only failed sc.exe runs do.
            r.Ok = failed.Count == 0;
            r.Outcome = (removed.Count > 0 ? "지움: " + string.Join(", ", removed) : "")
                      + (keptReboot.Count > 0 ? (removed.Count > 0 ? " · " : "") + "재부팅 뒤 다시 실행하면 지워짐: " + string.Join(", ", keptReboot) : "")
                      + (failed.Count > 0 ? " · 실패: " + string.Join(", ", failed) : "");
            return r;
        }

        // ------------------------------------------------------------ 프로그램 삭제

        public StepResult Uninstall(UninstallEntry e)
        {
            // The step is named after the program's display name, so each uninstall gets its own
            // result line.
            var r = new StepResult { Name = e.DisplayName, Dry = DryRun };
            var sw = Stopwatch.StartNew();

            // A broken entry has no uninstaller file, so no program is run and only its registry
            // key is removed.
            if (e.Broken)
            {
                if (DryRun)
                {
                    r.Ok = true;
                    r.Outcome = "삭제 파일이 없는 깨진 항목 → 목록에서만 지울 예정: " + e.RegistryPath;
                    Log.Add("[시험] 깨진 항목, 등록 정보만 지울 예정: " + e.RegistryPath);
                }
                else
                {
                    string err;
                    // A return of 0 (the key is already gone) counts as success, just like 1.
                    r.Ok = DeleteRegistryKey(e.RegistryPath, out err) >= 0;
                    r.Outcome = r.Ok ? "삭제 파일이 없는 깨진 항목이라 목록에서만 지웠습니다."
                                     : "목록에서 지우지 못했습니다: " + err;
                    Log.Add((r.Ok ? "깨진 항목 등록 정보 지움: " : "깨진 항목 등록 정보 지우기 실패: ")
                            + e.RegistryPath + (err != null ? " — " + err : ""));
                }
                return r;
            }

            string exe, args;
            // With no usable command the entry is skipped, and Ok is set to false.
            if (!BuildCommand(e, out exe, out args))
            {
                r.Ok = false; r.Outcome = "삭제 명령이 등록되어 있지 않아 건너뛰었습니다.";
                Log.Add("건너뜀: " + e.DisplayName + " — 삭제 명령 없음");
                return r;
            }
            // The executable is quoted so paths with spaces read correctly in the log and the
            // result.
            r.Command = "\"" + exe + "\" " + args;
            if (DryRun)
            {
                r.Ok = true; r.Outcome = "실행할 명령: " + r.Command;
                Log.Add("[시험] " + e.DisplayName + "  →  " + r.Command);
                return r;
            }

            Log.Add("시작: " + e.DisplayName + "  →  " + r.Command);

            var used = new List<string>();
            try
            {
                // Example: with _timeout 600, an msiexec run gets 1800 seconds; with _timeout 3600
                // it keeps 3600.
                var timeout = exe.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(_timeout, 1800)   // 30분
                    : _timeout;
                // Returns null on timeout, -1 if no process could be started, and otherwise the
                // exit code. `used` collects the titles of dialogs that were confirmed along the
                // way.
                var code = RunUninstaller(exe, args, timeout, used);
                sw.Stop();
                r.Elapsed = sw.Elapsed;
                foreach (var u in used) Log.Add("알림 창 대신 누름: " + u);
                if (code == null)
                {
                    r.Ok = false;
                    // Integer division: 1800 seconds shows as 30, and 90 seconds shows as 1.
                    r.Outcome = "시간 초과 (" + (timeout / 60) + "분)로 중단했습니다.";
                }
                else if (Array.IndexOf(OkCodes, code.Value) >= 0)
                {
                    // Success codes include "already removed" and "reboot needed", as the texts in
                    // CodeText show.
                    r.Ok = true;
                    r.Outcome = CodeText(code.Value) + " · " + FormatTime(r.Elapsed)
                        + (used.Count > 0 ? " · 알림 창 " + used.Count + "개 대신 누름" : "");

                    // 삭제가 끝난 뒤에도 등록 정보가 남아 있으면 다음 조회에서 이미 지운
                    // 프로그램이 또 잡히므로, 이 프로그램의 등록 정보를 지운다.
                    string regError;
                    // Runs only after a success code. A result of 0 means the uninstaller already
                    // removed the key and adds nothing. A result of -1 is logged but does not turn
                    // the uninstall into a failure.
                    var cleared = DeleteRegistryKey(e.RegistryPath, out regError);
                    if (cleared == 1)
                    {
                        r.Outcome += " · 남은 등록 정보도 지움";
                        Log.Add("등록 정보 지움: " + e.RegistryPath);
                    }
                    else if (cleared < 0)
                        Log.Add("등록 정보 지우기 실패: " + e.RegistryPath + " — " + regError);
                }
                else
                {
                    // Any other code fails. CodeText gives specific text for 1618 and 1603 and a
                    // generic line for the rest.
                    r.Ok = false; r.Outcome = CodeText(code.Value);
                }
            }
            catch (Exception ex)
            {
                // Reached when the process cannot be started, for example when the file is
                // missing. Elapsed is left unset in this case.
                sw.Stop();
                r.Ok = false; r.Outcome = "실행하지 못했습니다: " + ex.Message;
            }
            Log.Add((r.Ok ? "성공: " : "실패: ") + e.DisplayName + " — " + r.Outcome);
            return r;
        }

        /// <summary>
        /// Exit codes Uninstall accepts as success. CodeText gives the matching texts.
        /// </summary>
        private static readonly int[] OkCodes = { 0, 3010, 1641, 1605 };

        // ------------------------------------------------------------ 레지스트리

        public StepResult CleanRegistry(List<string> keys)
        {
            var r = new StepResult { Name = "남은 레지스트리 지우기", Dry = DryRun };
            if (keys.Count == 0)
            {
                r.Ok = true; r.Outcome = "남은 레지스트리가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var k in keys) Log.Add("[시험] 지울 레지스트리: " + k);
                r.Ok = true;
                r.Outcome = "지울 예정 " + keys.Count + "개:\n" + string.Join("\n", keys);
                return r;
            }
            var fail = new List<string>();
            var ok = 0;
            foreach (var k in keys)
            {
                string err;
                // A result of 0 (key already absent) is counted and logged as deleted.
                var n = DeleteRegistryKey(k, out err);
                if (n >= 0) { ok++; Log.Add("레지스트리 지움: " + k); }
                else { fail.Add(k); Log.Add("레지스트리 지우기 실패: " + k + " — " + err); }
            }
            r.Ok = fail.Count == 0;
            // Example: 4 keys with 1 failing gives "3개 지움, 1개 실패:" followed by the failed key on
            // its own line.
            r.Outcome = ok + "개 지움" + (fail.Count > 0 ? ", " + fail.Count + "개 실패:\n" + string.Join("\n", fail) : "");
            return r;
        }

        /// <summary>
        /// 레지스트리 키를 통째로 지운다. 리턴: 1 지웠음, 0 대상이 없음, -1 실패
        /// </summary>
        public static int DeleteRegistryKey(string fullPath, out string error)
        {
            error = null;
            try
            {
                string sub;
                // Scanner.OpenBase splits the full path into an open root key and the subkey path
                // returned in `sub`. A null root means the path's root was not recognised.
                using (var baseKey = Scanner.OpenBase(fullPath, out sub))
                {
                    if (baseKey == null) { error = "알 수 없는 경로"; return -1; }
                    // Opened only to test whether the key exists. It is closed again before the
                    // tree is deleted.
                    using (var key = baseKey.OpenSubKey(sub))
                    {
                        if (key == null) return 0;   // 이미 없음
                    }
                    // Removes the key and all its subkeys. The false argument stops it throwing if
                    // the key disappeared after the existence check.
                    baseKey.DeleteSubKeyTree(sub, false);
                    return 1;
                }
            }
            catch (Exception ex) { error = ex.Message; return -1; }
        }

        // ------------------------------------------------------------ 폴더

        public StepResult CleanFolders(List<string> folders)
        {
            var r = new StepResult { Name = "남은 폴더 지우기", Dry = DryRun };
            if (folders.Count == 0)
            {
                r.Ok = true; r.Outcome = "남은 폴더가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var f in folders) Log.Add("[시험] 지울 폴더: " + f);
                r.Ok = true;
                r.Outcome = "지울 예정 " + folders.Count + "개:\n" + string.Join("\n", folders);
                return r;
            }

            // 폴더 안 서비스나 프로그램이 켜져 있으면 지우기 전에 먼저 끈다. 폴더 밖에 있는
            // 프로세스는 건드리지 않는다.
            foreach (var svc in Live.FindServices(_cfg, folders).Where(v => v.InFolder && v.Running))
            {
                // Uses the same helper as StopServices, but limited to running services inside the
                // folders. Failures are only logged.
                var err = StopService(svc.Name);
                Log.Add(err == null ? "폴더 안 서비스 멈춤: " + svc.Name : "폴더 안 서비스 멈추기 실패: " + svc.Name + " — " + err);
            }
            // Only processes inside the folders are ended, so a program running from elsewhere is
            // left alone even if the profile matched it.
            foreach (var p in Live.FindProcesses(_cfg, folders).Where(v => v.InFolder))
            {
                try
                {
                    TaskKill(p.Pid);
                    Log.Add("폴더 안 프로그램 끔: " + p.Name + " — " + p.Path);
                }
                catch (Exception ex) { Log.Add("폴더 안 프로그램 끄기 실패: " + p.Name + " — " + ex.Message); }
            }
            // Unlike KillProcesses, this pause happens even when nothing was stopped or ended.
            Thread.Sleep(1000);

            var fail = new List<string>();
            var locked = new List<string>();   // 사용 중인 파일 때문에 바로는 못 지움
            var ok = 0;
            foreach (var f in folders)
            {
                int leftFiles, rebootFiles;
                // Returns null when the folder is gone. Otherwise leftFiles counts files that
                // could be neither deleted nor scheduled, and rebootFiles counts files scheduled
                // for deletion at reboot.
                var err = DeleteFolder(f, out leftFiles, out rebootFiles);
                if (err == null)
                {
                    ok++;
                    Log.Add("폴더 지움: " + f);
                }
                else if (leftFiles == 0 && rebootFiles > 0)
                {
                    // 남은 파일은 모두 재부팅 때 지우도록 예약되었다.
                    locked.Add(f + "  (" + rebootFiles + "개)");
                    // Reached when every remaining file was scheduled, so the folder is treated as
                    // finished after a reboot rather than as failed.
                    Log.Add("폴더 일부는 재부팅 때 지우도록 예약: " + f + " — 사용 중인 파일 " + rebootFiles + "개 (" + err + ")");
                }
                else
                {
                    // Also reached when no file is left over but the folder still cannot be
                    // deleted; the file count is then left out.
                    fail.Add(f + (leftFiles > 0 ? "  (못 지운 파일 " + leftFiles + "개)" : ""));
                    Log.Add("폴더 지우기 실패: " + f + " — " + err);
                }
            }
            // Folders waiting for a reboot do not lower Ok; only partial deletions do.
            r.Ok = fail.Count == 0;
            // Example: three folders, one deleted, one with 2 locked files, one with 1 file left,
            // gives "1개 지움, 1개는 …:\nF  (2개)\n1개는 일부만 지움 …:\nG  (못 지운 파일 1개)".
            r.Outcome = ok + "개 지움"
                + (locked.Count > 0 ? ", " + locked.Count + "개는 사용 중인 파일이 있어 재부팅하면 지워짐:\n" + string.Join("\n", locked) : "")
                + (fail.Count > 0
                    ? (locked.Count > 0 ? "\n" : ", ") + fail.Count + "개는 일부만 지움 (재부팅 뒤 다시 해 보세요):\n" + string.Join("\n", fail)
                    : "");
            return r;
        }

        /// <summary>
        /// 폴더를 지운다. 리턴: null 지움, 아니면 오류 메시지.
        /// 지우지 못한 파일은 재부팅 때 지우도록 예약하고 그 수를 rebootFiles에,
        /// 예약도 하지 못한 파일 수는 leftFiles에 센다.
        /// </summary>
        private static string DeleteFolder(string path, out int leftFiles, out int rebootFiles)
        {
            leftFiles = 0;
            rebootFiles = 0;
            // A folder that is already missing counts as deleted, with both counts at zero.
            if (!Directory.Exists(path)) return null;
            try
            {
                // Attributes are cleared first, because read-only entries make the recursive
                // delete fail.
                ClearAttributes(path);
                Directory.Delete(path, true);
                return null;
            }
            catch (Exception ex)
            {
                // After the first failure, files are deleted one at a time. The listing from
                // Scanner.SafeFiles is fully read with ToList before anything is deleted.
                foreach (var f in Scanner.SafeFiles(path, "*").ToList())
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                        // 사용 중인 파일은 재부팅 때 지우도록 예약한다
                        if (Live.DeleteOnReboot(f))
                            rebootFiles++;
                        else
                            leftFiles++;
                    }
                }
                // Second attempt, in case deleting the files one by one freed the folder.
                try
                {
                    Directory.Delete(path, true);
                    return null;
                }
                catch { }

                // Directories are scheduled only when every leftover file is scheduled too. They
                // are scheduled longest path first, so a child such as C:\A\B\C (8 characters)
                // comes before C:\A\B (6), and each directory can be removed once it is empty.
                if (leftFiles == 0)
                {
                    // 하위 폴더(깊은 것부터)와 폴더 자체도 재부팅 때 지우도록 예약한다.
                    var dirs = new List<string>();
                    try { dirs.AddRange(Directory.GetDirectories(path, "*", SearchOption.AllDirectories)); }
                    catch { }
                    foreach (var x in dirs.OrderByDescending(x => x.Length)) Live.DeleteOnReboot(x);
                    Live.DeleteOnReboot(path);
                }
                // Returns the message from the first failure, even when everything left has been
                // scheduled for reboot.
                return ex.Message;
            }
        }

        /// <summary>숨김·읽기 전용 속성을 모두 지운다 (읽기 전용이면 지워지지 않는다)</summary>
        private static void ClearAttributes(string dir)
        {
            // A stack walks the tree without recursion, so deep trees cannot overflow the call
            // stack.
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                // Setting only the Directory attribute removes flags such as hidden and read-only
                // from the folder itself.
                try { File.SetAttributes(d, FileAttributes.Directory); } catch { }
                string[] files = new string[0], dirs = new string[0];
                // A folder that cannot be listed is skipped quietly; the later delete will report
                // the problem.
                try { files = Directory.GetFiles(d); } catch { }
                try { dirs = Directory.GetDirectories(d); } catch { }
                foreach (var f in files) { try { File.SetAttributes(f, FileAttributes.Normal); } catch { } }
                foreach (var c in dirs)
                {
                    try
                    {
                        // Reparse points such as junctions are not entered, so the walk stays
                        // inside the tree. A folder whose attributes cannot be read is skipped as
                        // well.
                        if ((File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    stack.Push(c);
                }
            }
        }

        // ------------------------------------------------------------ 바로가기

        public StepResult CleanShortcuts(List<string> shortcuts)
        {
            var r = new StepResult { Name = "바로가기 지우기", Dry = DryRun };
            if (shortcuts.Count == 0)
            {
                r.Ok = true; r.Outcome = "지울 바로가기가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var s in shortcuts) Log.Add("[시험] 지울 바로가기: " + s);
                r.Ok = true;
                r.Outcome = "지울 예정 " + shortcuts.Count + "개:\n" + string.Join("\n", shortcuts);
                return r;
            }
            var fail = new List<string>();
            foreach (var s in shortcuts)
            {
                try
                {
                    // Clears a read-only flag first, because a read-only file cannot be deleted.
                    File.SetAttributes(s, FileAttributes.Normal);
                    File.Delete(s);
                    Log.Add("바로가기 지움: " + s);
                }
                catch (Exception ex) { fail.Add(s); Log.Add("바로가기 지우기 실패: " + s + " — " + ex.Message); }
            }
            r.Ok = fail.Count == 0;
            // Example: 5 shortcuts with 1 failing gives "4개 지움, 1개 실패:" followed by its path.
            r.Outcome = (shortcuts.Count - fail.Count) + "개 지움"
                      + (fail.Count > 0 ? ", " + fail.Count + "개 실패:\n" + string.Join("\n", fail) : "");
            return r;
        }

        // ------------------------------------------------------------ 여럿이 쓰는 일

        /// <summary>등록된 삭제 명령을 실행할 파일과 인자로 가른다</summary>
        public static bool BuildCommand(UninstallEntry e, out string exe, out string args)
        {
            exe = null; args = null;

            // 윈도우 설치 프로그램(MSI)은 등록 키 이름의 제품 코드로 msiexec /x를 실행하고,
            // 진행 창만 보이며 다시 시작하지 않게 한다.
            if (e.WindowsInstaller)
            {
                // The product code must be the braced 36-character hex-and-hyphen group at the
                // very end of the registry path. If there is none, the quiet or regular command is
                // used instead.
                var m = Regex.Match(e.RegistryPath ?? "", @"\{[0-9A-Fa-f\-]{36}\}$");
                if (m.Success)
                {
                    exe = "msiexec.exe";
                    args = "/x " + m.Value + " /qb!- /norestart";
                    return true;
                }
            }

            // 조용히 지우는 명령이 등록되어 있으면 그대로 쓴다.
            if (!string.IsNullOrWhiteSpace(e.QuietUninstallString))
                return SplitCommand(e.QuietUninstallString, out exe, out args);

            // Used only when the entry has neither an MSI product code nor a quiet command.
            var cmd = e.UninstallString;
            if (string.IsNullOrWhiteSpace(cmd)) return false;

            // 삭제 명령이 msiexec이면 제품 코드로 /x 명령을 만들고, 코드가 없으면
            // /i를 /x로 바꿔 조용히 실행한다.
            if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Here the code may appear anywhere in the command, not only at its end.
                var guid = Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
                // The executable is always the bare msiexec.exe, whatever path the registered
                // command used.
                exe = "msiexec.exe";
                if (guid.Success)
                {
                    args = "/x " + guid.Value + " /qb!- /norestart";
                }
                else
                {
                    SplitCommand(cmd, out _, out args);
                    // Example: "MsiExec.exe /I foo" splits into the arguments "/I foo", which
                    // become "/x foo /qn /norestart".
                    args = Regex.Replace(args ?? "", @"(?i)(^|\s)/i", "$1/x") + " /qn /norestart";
                }
                return true;
            }

            // 그 밖의 명령에는 /silent가 없으면 붙인다
            if (!SplitCommand(cmd, out exe, out args)) return false;
            if (args.IndexOf("/silent", StringComparison.OrdinalIgnoreCase) < 0)
                args = (args + " /silent").Trim();
            return true;
        }

        /// <summary>명령 문자열을 실행 파일과 인자로 가른다</summary>
        public static bool SplitCommand(string cmd, out string exe, out string args)
        {
            exe = null; args = "";
            // Environment variables are expanded after trimming, so "%ProgramFiles%\…" becomes a
            // real path before it is split.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.Length == 0) return false;

            if (cmd[0] == '"')
            {
                var end = cmd.IndexOf('"', 1);
                // With no closing quote, the whole string without its quotes is taken as the
                // executable, and there are no arguments.
                if (end < 0) { exe = cmd.Trim('"'); return true; }
                exe = cmd.Substring(1, end - 1);
                args = cmd.Substring(end + 1).Trim();
                // An empty quoted pair such as "" gives an empty executable, so it returns false.
                return exe.Length > 0;
            }

            // 따옴표가 없으면 .exe까지를 실행 파일로 본다 (인자에 공백이 있을 수 있으므로)
            var p = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                exe = cmd.Substring(0, p + 4);
                args = cmd.Substring(p + 4).Trim();
                return true;
            }
            // With no ".exe" at all, the command is split at the first space.
            var sp = cmd.IndexOf(' ');
            if (sp < 0) { exe = cmd; return true; }
            exe = cmd.Substring(0, sp);
            args = cmd.Substring(sp + 1).Trim();
            return true;
        }

        /// <summary>삭제 프로그램을 실행한다. 시간을 넘기면 null.
        /// 실행하는 동안 <paramref name="pressed"/>에 '확인'을 누른 알림 창 제목을 모은다.</summary>
        private static int? RunUninstaller(string exe, string args, int timeoutSeconds, List<string> pressed)
        {
            // The window is not hidden here, unlike RunHidden, so dialogs stay visible and can be
            // confirmed.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false };
            // 설치 프로그램은 자기 폴더에 있는 자원을 읽으므로 작업 폴더를 맞춘다
            try
            {
                // A bare name such as msiexec.exe has no directory, so it keeps the default
                // working folder.
                var dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }

            using (var p = Process.Start(psi))
            {
                // -1 is not a success code, so Uninstall reports it as "종료 코드 -1".
                if (p == null) return -1;
                // The deadline is based on the wall clock, checked once per 500 ms poll.
                var end = DateTime.Now.AddSeconds(timeoutSeconds);
                while (!p.WaitForExit(500))
                {
                    // Each poll passes the uninstaller's pid to AutoConfirm.Press and adds any
                    // titles it returns. Errors from it are ignored.
                    try { pressed.AddRange(AutoConfirm.Press(p.Id)); } catch { }
                    if (DateTime.Now > end)
                    {
                        // Only the uninstaller process itself is killed here, not its child
                        // processes.
                        try { p.Kill(); } catch { }
                        return null;
                    }
                }
                // One last pass after the process exits picks up any dialog left from its final
                // moments.
                try { pressed.AddRange(AutoConfirm.Press(p.Id)); } catch { }
                return p.ExitCode;
            }
        }

        /// <summary>taskkill로 프로세스(와 자식)를 끈다. 실패하거나 시간을 넘기면 예외</summary>
        private static void TaskKill(int pid)
        {
            // /t ends the whole process tree. Only exit code 0 counts as success, and null means
            // the 30-second limit ran out.
            var code = RunHidden("taskkill.exe", "/f /t /pid " + pid, 30);
            if (code != 0) throw new Exception(code == null ? "시간 초과" : "종료 코드 " + code);
        }

        /// <summary>창 없이 실행하고 끝나길 기다린다</summary>
        private static int? RunHidden(string exe, string args, int timeoutSeconds)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                var dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }
            using (var p = Process.Start(psi))
            {
                // Gives -1, not null, so callers can tell a failed start apart from a timeout.
                if (p == null) return -1;
                // The limit is given in seconds and converted to milliseconds: 30 becomes 30000.
                if (p.WaitForExit(timeoutSeconds * 1000)) return p.ExitCode;
                try { p.Kill(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// 1641 and 3010 both mean the program was removed but a reboot is needed.
        /// </summary>
        private static string CodeText(int code)
        {
            switch (code)
            {
                case 0: return "지웠습니다";
                case 1641:
                case 3010: return "지웠습니다 (재부팅 필요)";
                case 1605: return "이미 지워져 있었습니다";
                case 1618: return "다른 설치가 진행 중이라 실패했습니다 (코드 1618). 잠시 뒤 다시 해 주세요.";
                case 1603: return "설치 프로그램 오류로 실패했습니다 (코드 1603)";
                default:   return "실패했습니다 (종료 코드 " + code + ")";
            }
        }

        public static string FormatTime(TimeSpan t)
        {
            // Example: 125 seconds gives "2분 5초" and 45 seconds gives "45초". Hours are folded into
            // minutes, so 3700 seconds gives "61분 40초".
            return t.TotalMinutes >= 1 ? ((int)t.TotalMinutes) + "분 " + t.Seconds + "초" : t.Seconds + "초";
        }
    }
}
