/*
 * Finds what is still present on Windows for a profile: live processes, services and Run-key
 * startup entries, each matched by name or by an executable path under one of the given folders.
 * It can also remove a startup entry, ask Windows Installer whether a product is installed and
 * schedule a file for deletion at reboot. Discovery methods swallow per-item failures and skip
 * that item, so a partial list comes back rather than an error. The path helpers IsUnder and
 * NameMatches are the shared matching rules behind the process and service searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GalleRex
{
    public static class Live
    {
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr h);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern int MsiQueryProductState(string product);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string from, string to, int flags);

        // ---------- path ----------
        public static bool IsUnder(string path, IEnumerable<string> folders)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (var f in folders)
            {
                if (string.IsNullOrEmpty(f)) continue;
                var root = f.TrimEnd('\\') + "\\";
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        static bool Has(string s, string w) => !string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(w)
                                               && s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        // "ModuInstall.exe" matches "ModuInstall" or "Moduinstall*"
        public static bool NameMatches(string exeName, string pattern)
        {
            var name = Path.GetFileNameWithoutExtension(exeName);
            var pat = Path.GetFileNameWithoutExtension(pattern);
            var re = "^" + Regex.Escape(pat).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(name, re, RegexOptions.IgnoreCase);
        }

        // ---------- processes ----------
        public static string ProcessPath(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return "";
            try
            {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer length in characters and comes back as the number
                // written, which bounds the ToString slice.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : "";
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Sorted by Name. InFolder is true only for a path match, even if the name also matched.
        /// </summary>
        public static List<ProcItem> FindProcesses(Profile cfg, IEnumerable<string> folders)
        {
            var found = new List<ProcItem>();
            var dirs = folders.ToList();
            int self = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    // Skips this tool's own process and ids 0 to 4, which include the idle and
                    // system processes.
                    if (p.Id == self || p.Id <= 4) continue;
                    var exe = p.ProcessName + ".exe";
                    var path = ProcessPath(p.Id);
                    bool byName = cfg.Processes.Any(x => NameMatches(exe, x));
                    bool byPath = IsUnder(path, dirs);
                    if (byName || byPath)
                        found.Add(new ProcItem { Pid = p.Id, Name = exe, Path = path, InFolder = byPath });
                }
                catch { }
                finally { p.Dispose(); }
            }
            return found.OrderBy(x => x.Name).ToList();
        }

        // ---------- services ----------
        public static string ServiceExe(string name)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
                var img = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(img)) return "";
                return Cleaner.SplitCommand(img, out var exe, out _) ? exe : "";
            }
            catch { return ""; }
        }

        public static List<ServiceItem> FindServices(Profile cfg, IEnumerable<string> folders)
        {
            var found = new List<ServiceItem>();
            var dirs = folders.ToList();
            ServiceController[] all;
            try { all = ServiceController.GetServices(); } catch { return found; }
            foreach (var sc in all)
            {
                try
                {
                    var exe = ServiceExe(sc.ServiceName);
                    // Unlike processes, service names must match exactly, ignoring case, with no
                    // wildcards.
                    bool byName = cfg.Services.Any(x => string.Equals(x, sc.ServiceName, StringComparison.OrdinalIgnoreCase));
                    bool byPath = IsUnder(exe, dirs);
                    if (byName || byPath)
                        found.Add(new ServiceItem {
                            Name = sc.ServiceName, ExePath = exe,
                            Running = sc.Status != ServiceControllerStatus.Stopped, InFolder = byPath });
                }
                catch { }
                finally { sc.Dispose(); }
            }
            return found;
        }

        // ---------- startup registry ----------
        public static List<StartupItem> FindStartup(Profile cfg)
        {
            var list = new List<StartupItem>();
            // With no required words, nothing can match, so the registry is not read.
            if (cfg.StartupMustContain.Count == 0) return list;
            Add(list, cfg, RegistryHive.LocalMachine, RegistryView.Registry64);
            Add(list, cfg, RegistryHive.LocalMachine, RegistryView.Registry32);
            Add(list, cfg, RegistryHive.CurrentUser, RegistryView.Registry64);
            return list;
        }

        /// <summary>
        /// Records the raw value as Command, with %variables% unexpanded, so it matches what is
        /// stored. Matching runs on the expanded text. Failures anywhere in this hive and view are
        /// ignored.
        /// </summary>
        static void Add(List<StartupItem> list, Profile cfg, RegistryHive hive, RegistryView view)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(RunKey);
                if (key == null) return;
                foreach (var name in key.GetValueNames())
                {
                    var cmd = Convert.ToString(key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                    var exp = Environment.ExpandEnvironmentVariables(cmd);
                    if (cfg.StartupMustContain.Any(w => Has(exp, w)) &&
                        !list.Any(x => x.Hive == hive && x.ValueName == name && string.Equals(x.Command, cmd, StringComparison.OrdinalIgnoreCase)))
                        list.Add(new StartupItem { Hive = hive, View = view, KeyPath = RunKey, ValueName = name, Command = cmd });
                }
            }
            catch { }
        }

        /// <summary>
        /// Failures while deleting the Run value itself propagate to the caller. A missing value is
        /// not an error.
        /// </summary>
        public static void DeleteStartup(StartupItem s)
        {
            using (var root = RegistryKey.OpenBaseKey(s.Hive, s.View))
            using (var key = root.OpenSubKey(s.KeyPath, true))
                key?.DeleteValue(s.ValueName, false);

            // Windows keeps a mirror of this list; without deleting it the item
            // looks disabled rather than removed.
            foreach (var sub in new[] {
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32" })
            {
                try
                {
                    // The mirror is cleared in the 64-bit view of both subkeys, whatever view the
                    // entry came from. Errors there are ignored.
                    using var root = RegistryKey.OpenBaseKey(s.Hive, RegistryView.Registry64);
                    using var key = root.OpenSubKey(sub, true);
                    key?.DeleteValue(s.ValueName, false);
                }
                catch { }
            }
        }

        // ---------- other checks ----------
        public static bool MsiInstalled(string guid)
        {
            // Only states 5 and 1 count as installed; any other code or a failed call gives false.
            try { var s = MsiQueryProductState(guid); return s == 5 || s == 1; } catch { return false; }
        }

        /// <summary>
        /// A null target with the delay flag asks Windows to delete the file at the next restart.
        /// The result only says the request was recorded.
        /// </summary>
        public static bool DeleteOnReboot(string path)
        {
            return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }
}
