/*
 * Finds what a program described by a Profile has left behind, without deleting anything:
 * uninstall entries, folders, processes, services, startup items, registry keys and shortcuts.
 * Scan runs each step in a fixed order and collects every result into one ScanResult. The folder
 * step fills r.Folders, which the process, service and shortcut steps then read. Read failures are
 * written to r.Warnings as text or skipped silently, so one unreadable key, folder or shortcut
 * does not stop the scan. Text matching throughout is a case-insensitive ordinal substring search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GalleRex
{
    /// <summary>검사만 한다. 아무것도 지우지 않는다.</summary>
    public static class Scanner
    {
        /// <summary>
        /// The order matters: ScanFolders must run before ScanProcesses, ScanServices and
        /// ScanShortcuts. Those steps read r.Folders, so moving the folder step later would give
        /// them whatever that list held before.
        /// </summary>
        public static ScanResult Scan(Profile cfg)
        {
            var r = new ScanResult();
            ScanPrograms(cfg, r);
            ScanFolders(cfg, r);
            ScanProcesses(cfg, r);
            ScanServices(cfg, r);
            r.Startup = Live.FindStartup(cfg);
            ScanRegistry(cfg, r);
            ScanShortcuts(cfg, r);
            return r;
        }

        /// <summary>
        /// Both paths are opened through the 64-bit registry view. On a 64-bit system this means
        /// the WOW6432Node path is read directly to reach 32-bit program entries.
        /// </summary>
        static readonly string[] UninstallPaths = new[] {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // ---------------- 제어판 프로그램 ----------------
        static void ScanPrograms(Profile cfg, ScanResult r)
        {
            ScanUninstallRoot(cfg, r, RegistryHive.LocalMachine, "HKLM", UninstallPaths[0]);
            ScanUninstallRoot(cfg, r, RegistryHive.LocalMachine, "HKLM", UninstallPaths[1]);
            // The per-user hive is read only at the standard path; its WOW6432Node path is not
            // scanned.
            ScanUninstallRoot(cfg, r, RegistryHive.CurrentUser, "HKCU", UninstallPaths[0]);
            // Sorting happens once, after all three roots are read, so entries from different
            // hives end up interleaved by display name using the default string ordering.
            r.Programs = r.Programs.OrderBy(p => p.DisplayName).ToList();
        }

        /// <summary>
        /// Adds one UninstallEntry for each subkey whose DisplayName passes IsMatch. RegistryPath
        /// is rebuilt with the short hive name, such as HKLM\SOFTWARE\...\Uninstall\{GUID}, which
        /// is a form OpenBase accepts.
        /// </summary>
        static void ScanUninstallRoot(Profile cfg, ScanResult r,
            RegistryHive hive, string hiveName, string up)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                RegistryKey root = null;
                try { root = baseKey.OpenSubKey(up); }
                catch (Exception ex) { r.Warnings.Add(hiveName + "\\" + up + " 읽기 실패: " + ex.Message); }
                // A root key that does not exist gives null and ends quietly; only an exception
                // while opening it is reported as a warning.
                if (root == null) return;
                using (root)
                {
                    foreach (var sub in root.GetSubKeyNames())
                    {
                        // Each subkey is guarded separately, so a failure on one entry adds a
                        // warning and the loop moves on to the next.
                        try
                        {
                            using (var k = root.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                var name = k.GetValue("DisplayName") as string;
                                // Keys without a display name are skipped before matching, because
                                // the name is what IsMatch tests.
                                if (string.IsNullOrEmpty(name)) continue;
                                var publisher = k.GetValue("Publisher") as string ?? "";
                                if (!IsMatch(cfg, name, publisher)) continue;

                                // Publisher is stored exactly as read and may be null, unlike the
                                // empty string used for matching. Both uninstall strings default
                                // to empty.
                                var e = new UninstallEntry
                                {
                                    DisplayName = name,
                                    Version = k.GetValue("DisplayVersion") as string,
                                    Publisher = k.GetValue("Publisher") as string,
                                    RegistryPath = hiveName + "\\" + up + "\\" + sub,
                                    UninstallString = k.GetValue("UninstallString") as string ?? "",
                                    QuietUninstallString = k.GetValue("QuietUninstallString") as string ?? "",
                                    PerUser = hive == RegistryHive.CurrentUser,
                                    WindowsInstaller = IsMsiKey(k, sub),
                                };
                                // Broken must be set before Kind, because a broken entry gets the
                                // fixed broken label instead of the result of GetKind.
                                e.Broken = IsBroken(e);
                                e.Kind = e.Broken ? "깨진 항목 (삭제 파일 없음)" : GetKind(e);
                                r.Programs.Add(e);
                            }
                        }
                        catch (Exception ex) { r.Warnings.Add(sub + " 읽기 실패: " + ex.Message); }
                    }
                }
            }
        }

        /// <summary>
        /// An entry qualifies when its name contains any keyword or its publisher contains any
        /// listed publisher. If NameMustContain is non-empty, the name must also contain one of
        /// those words. Example: with keyword Foo and NameMustContain [Updater], "Foo Player" fails
        /// and "Foo Updater" passes.
        /// </summary>
        public static bool IsMatch(Profile cfg, string name, string publisher)
        {
            if (!(cfg.Keywords.Any(w => Has(name, w)) ||
                  cfg.Publishers.Any(w => Has(publisher, w)))) return false;
            if (cfg.NameMustContain.Count > 0 && !cfg.NameMustContain.Any(w => Has(name, w))) return false;
            return true;
        }
        /// <summary>
        /// Empty text or an empty word never matches, so a blank profile entry cannot match
        /// everything.
        /// </summary>
        static bool Has(string s, string w) { return !string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(w) && s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Only a subkey named like a braced GUID (36 hex or hyphen characters inside braces) can
        /// count as MSI. After that, any one of three signals is enough: a WindowsInstaller value
        /// of 1, Live.MsiInstalled for that code, or an UninstallString containing \Installer\
        /// followed by the subkey name.
        /// </summary>
        static bool IsMsiKey(RegistryKey k, string sub)
        {
            if (!Regex.IsMatch(sub, @"^\{[0-9A-Fa-f\-]{36}\}$")) return false;
            // A value that cannot be converted to an int is ignored, and the next check runs.
            try { if (Convert.ToInt32(k.GetValue("WindowsInstaller", 0)) == 1) return true; } catch { }
            if (Live.MsiInstalled(sub)) return true;
            return (k.GetValue("UninstallString") as string ?? "").IndexOf(@"\Installer\" + sub, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Reports an entry as broken only when its uninstall command names a rooted executable
        /// path that does not exist. MSI entries, empty commands, msiexec commands, commands that
        /// SplitCommand rejects and relative paths all count as not broken.
        /// </summary>
        static bool IsBroken(UninstallEntry e)
        {
            if (e.WindowsInstaller) return false;
            // The quiet command is preferred when one is present.
            var cmd = string.IsNullOrWhiteSpace(e.QuietUninstallString) ? e.UninstallString : e.QuietUninstallString;
            if (string.IsNullOrWhiteSpace(cmd)) return false;
            if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            string exe, args;
            if (!Cleaner.SplitCommand(cmd, out exe, out args)) return false;
            // A path check that throws, for example on invalid characters, counts as not broken.
            try { return Path.IsPathRooted(exe) && !File.Exists(exe); } catch { return false; }
        }
        static string GetKind(UninstallEntry e)
        {
            if (e.WindowsInstaller) return "MSI";
            var cmd = e.UninstallString + " " + e.QuietUninstallString;
            if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return "MSI";
            // cmd always contains the joining space, so this check is true only when both strings
            // are empty or whitespace, which gives the no-command label.
            if (string.IsNullOrWhiteSpace(cmd)) return "삭제 명령 없음";
            return "기타";
        }

        // ---------------- 실행 중인 프로세스 ----------------
        static void ScanProcesses(Profile cfg, ScanResult r)
        {
            // Live.FindProcesses receives the folder list, so ScanFolders must already have run.
            r.Processes = Live.FindProcesses(cfg, r.Folders);
            // Processes are grouped by name, ignoring case, into one summary line each. A line
            // holds the name and the count, plus the path of the first process marked InFolder on
            // a second line, for example "foo.exe  (3개)" followed by that path.
            foreach (var grp in r.Processes.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var sample = grp.FirstOrDefault(x => x.InFolder);
                r.RunningProcesses.Add(grp.Key + "  (" + grp.Count() + "개)" +
                    (sample != null ? "\n" + sample.Path : ""));
            }
        }

        // ---------------- 서비스 ----------------
        static void ScanServices(Profile cfg, ScanResult r)
        {
            r.Services = Live.FindServices(cfg, r.Folders);
            // Services keeps every service found, while RunningServices lists only the names of
            // those marked Running.
            foreach (var s in r.Services) if (s.Running) r.RunningServices.Add(s.Name);
        }

        /// <summary>사용자 폴더들이 있는 곳(보통 C:\Users) 아래의 폴더 목록. 못 읽으면 빈 목록.</summary>
        public static List<string> UserProfileDirs()
        {
            // The parent of the current user's profile folder is taken as the users root, falling
            // back to C:\Users if that is empty or missing. Any exception leaves the list empty.
            var dirs = new List<string>();
            try
            {
                string users = Path.GetDirectoryName(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (string.IsNullOrEmpty(users) || !Directory.Exists(users)) users = @"C:\Users";
                dirs.AddRange(Directory.GetDirectories(users));
            }
            catch { }
            return dirs;
        }

        // ---------------- 남아 있는 폴더 ----------------
        static void ScanFolders(Profile cfg, ScanResult r)
        {
            // Profile folders have their environment variables expanded. Each UserFolders entry is
            // joined to every user profile directory, so a relative path such as AppData\Local\Foo
            // is checked under each account.
            var candidates = new List<string>();
            foreach (var f in cfg.Folders) candidates.Add(Environment.ExpandEnvironmentVariables(f));
            // 다른 계정에 남은 것도 찾도록 모든 사용자 폴더에서 찾는다.
            foreach (var u in UserProfileDirs())
                foreach (var f in cfg.UserFolders) candidates.Add(Path.Combine(u, f));

            // Candidates go through wildcard expansion first. Duplicates are then dropped ignoring
            // case, and only existing directories are kept; a check that throws just skips that
            // path.
            foreach (var d in ExpandWildcards(candidates).Distinct(StringComparer.OrdinalIgnoreCase))
                try { if (Directory.Exists(d)) r.Folders.Add(d); }
                catch { }
        }

        /// <summary>경로의 마지막 칸에 * 가 있으면 일치하는 폴더로 바꾼다.</summary>
        static IEnumerable<string> ExpandWildcards(IEnumerable<string> paths)
        {
            // Only the last path segment is used as a search pattern. For example, C:\Data\Foo*
            // yields each folder directly under C:\Data whose name starts with Foo, or nothing if
            // C:\Data is missing or cannot be read.
            foreach (var p in paths)
            {
                var leaf = Path.GetFileName(p);
                if (leaf == null || leaf.IndexOf('*') < 0) { yield return p; continue; }
                var parent = Path.GetDirectoryName(p);
                string[] hit = new string[0];
                try { if (Directory.Exists(parent)) hit = Directory.GetDirectories(parent, leaf); }
                catch { }
                foreach (var h in hit) yield return h;
            }
        }

        // ---------------- 레지스트리 ----------------
        public static RegistryKey OpenBase(string fullPath, out string subPath)
        {
            // Splits at the first backslash: the part before it is the hive, accepted in short or
            // long form ignoring case, and the rest is returned through subPath. For example,
            // hkcu\Software\Foo opens the 64-bit current-user base with subPath Software\Foo. It
            // returns null when there is no backslash or the hive is another one, although subPath
            // is still set in the second case. The caller must dispose the returned key.
            subPath = null;
            int i = fullPath.IndexOf('\\');
            if (i < 0) return null;
            var hive = fullPath.Substring(0, i).ToUpperInvariant();
            subPath = fullPath.Substring(i + 1);
            if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (hive == "HKCU" || hive == "HKEY_CURRENT_USER")
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            return null; // HKCR 등은 다루지 않는다
        }

        /// <summary>
        /// Records each configured key path exactly as written when the key opens. Unknown hives
        /// and read errors become warnings, while a key that does not exist is left out silently.
        /// </summary>
        static void ScanRegistry(Profile cfg, ScanResult r)
        {
            foreach (var full in cfg.RegistryKeys)
            {
                try
                {
                    string sub;
                    using (var baseKey = OpenBase(full, out sub))
                    {
                        // continue inside the using block still runs the disposal, and using
                        // accepts the null key.
                        if (baseKey == null) { r.Warnings.Add("알 수 없는 레지스트리 경로: " + full); continue; }
                        using (var k = baseKey.OpenSubKey(sub))
                            if (k != null) r.RegistryKeys.Add(full);
                    }
                }
                catch (Exception ex) { r.Warnings.Add(full + " 읽기 실패: " + ex.Message); }
            }
        }

        // ---------------- 시작 메뉴·바탕 화면 바로가기 ----------------
        public static List<string> ShortcutRoots()
        {
            // Combines the all-users Start Menu programs and desktop folders with the roaming
            // Start Menu and Desktop folders of each user directory. Empty paths are removed and
            // duplicates are dropped ignoring case. Existence is not checked here; SafeFiles
            // yields nothing for a missing root.
            var roots = new List<string> {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            };
            // 다른 계정의 시작 메뉴와 바탕 화면도 같이 본다.
            foreach (var u in UserProfileDirs())
            {
                roots.Add(Path.Combine(u, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs"));
                roots.Add(Path.Combine(u, "Desktop"));
            }
            return roots.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void ScanShortcuts(Profile cfg, ScanResult r)
        {
            // Shortcut targets are read through the WScript.Shell COM object using late binding.
            // If that ProgID cannot be resolved, this step only adds a warning.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) { r.Warnings.Add("바로가기 확인 도구(WScript.Shell)를 쓸 수 없습니다."); return; }
            dynamic shell = Activator.CreateInstance(t);
            var targetNames = new HashSet<string>(cfg.ShortcutTargets, StringComparer.OrdinalIgnoreCase);
            // Shortcuts inside leftover folders already found are skipped. The test uses the
            // folder plus a trailing backslash as a prefix, so C:\Foo does not exclude C:\Foobar.
            var noScan = new HashSet<string>(r.Folders, StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var dir in ShortcutRoots())
                    foreach (var lnk in SafeFiles(dir, "*.lnk"))
                        try
                        {
                            if (noScan.Any(f => lnk.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase))) continue;
                            var lnkName = Path.GetFileNameWithoutExtension(lnk);
                            // The optional name filter is applied before the shortcut is opened
                            // through COM.
                            if (cfg.ShortcutNameMustContain.Count > 0 &&
                                !cfg.ShortcutNameMustContain.Any(w => Has(lnkName, w))) continue;
                            dynamic sc = shell.CreateShortcut(lnk);
                            string target = sc.TargetPath as string;
                            if (string.IsNullOrEmpty(target)) continue;
                            // A shortcut is kept when the file name of its target is listed in
                            // ShortcutTargets, or when its full target path contains any
                            // ShortcutFolders text.
                            if (targetNames.Contains(Path.GetFileName(target)) ||
                                cfg.ShortcutFolders.Any(w => Has(target, w))) r.Shortcuts.Add(lnk);
                        }
                        catch { }
            }
            finally
            {
                // The COM object is released in finally, so it is freed even if the enumeration
                // throws.
                try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }

        /// <summary>
        /// Walks the folder tree depth-first with an explicit stack, yielding the matching files of
        /// each folder before its subfolders are searched. A folder that cannot be read gives no
        /// files or subfolders instead of an exception, and a missing root yields nothing.
        /// </summary>
        public static IEnumerable<string> SafeFiles(string root, string pattern)
        {
            var stack = new Stack<string>();
            if (Directory.Exists(root)) stack.Push(root);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                string[] files = new string[0];
                string[] dirs = new string[0];
                try { files = Directory.GetFiles(d, pattern); } catch { }
                try { dirs = Directory.GetDirectories(d); } catch { }
                foreach (var f in files) yield return f;
                foreach (var sub in dirs)
                {
                    // Reparse points such as junctions and symbolic links are not entered, which
                    // prevents loops and double visits. A folder whose attributes cannot be read
                    // is skipped as well.
                    try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; }
                    catch { continue; }
                    stack.Push(sub);
                }
            }
        }
    }
}
