/*
 * Tests Cleaner against real registry keys, scripts and files that Kit creates under the test's
 * random Id, judging results by each step's Outcome text and by what is left on disk and in the
 * registry. xUnit makes a new instance for every test and disposes it afterwards, so each test
 * gets its own Kit and Kit.Dispose removes what it made. Register builds a program whose uninstall
 * command is a shell script that records its arguments, then finds that entry through Scanner's
 * own ScanPrograms step, so Uninstall receives an entry shaped like a real scan result. The
 * dry-run tests pass true as the third Cleaner argument and check that nothing was removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GalleRex.Tests
{
    public class CleanerTests : IDisposable
    {
        /// <summary>
        /// A fresh Kit per test gives every test its own Id, temp folder and registry names.
        /// </summary>
        private readonly Kit _k = new Kit();
        public void Dispose() { _k.Dispose(); }

        /// <summary>받은 인자를 파일에 적고 code로 끝나는 삭제 프로그램을 Uninstall 키에 등록하고, 검사로 찾는다.</summary>
        private UninstallEntry Register(string name, int code, out string key, out string argsFile)
        {
            var script = Path.Combine(_k.Dir, name + ".sh");
            argsFile = Path.Combine(_k.Dir, name + ".args");
            // The script writes "$0 $@", which is the script path followed by every argument it
            // got, so a test can see exactly which switches Uninstall added, and then it exits
            // with the given code.
            File.WriteAllText(script, "echo \"$0 $@\" > '" + argsFile + "'\nexit " + code + "\n");
            // Because UninstallString is "/bin/sh script", the command's exe is /bin/sh and the
            // script path becomes its first argument.
            key = _k.Key(@"HKLM\" + Kit.Uninstall + _k.Id + name, "DisplayName", _k.Id + name, "UninstallString", "/bin/sh " + script);
            // Single throws if the scan finds none or more than one entry with this name, so a
            // stray key with the same name fails the test here.
            return Kit.Scan(_k.Profile(), "ScanPrograms").Programs.Single(p => p.DisplayName == _k.Id + name);
        }

        [Fact]
        public void UninstallRunsTheRegisteredCommandSilentlyAndRemovesItsKey()
        {
            string key, argsFile;
            var e = Register("ok", 0, out key, out argsFile);

            // The fourth argument is the run's label, which RunLog writes as its "방식" line.
            var r = new Cleaner(_k.Profile(), 60, false, "한컴오피스 전체").Uninstall(e);

            Assert.True(r.Ok, r.Outcome);
            Assert.StartsWith("지웠습니다", r.Outcome);
            Assert.EndsWith("남은 등록 정보도 지움", r.Outcome);
            // The script path followed by " /silent" shows that Uninstall appended /silent to a
            // command that had no arguments.
            Assert.Equal(Path.Combine(_k.Dir, "ok.sh") + " /silent", File.ReadAllText(argsFile).Trim());
            // A zero exit code also deletes the program's Uninstall key, which the outcome's
            // ending reports.
            Assert.False(Kit.KeyExists(key));
        }

        [Fact]
        public void UninstallReportsAFailingCodeAndOnlyUnlistsABrokenEntry()
        {
            string key, argsFile;
            var failing = Register("fail", 5, out key, out argsFile);
            var cleaner = new Cleaner(_k.Profile(), 60, false, "한컴오피스 전체");

            // Exit code 5 makes Ok false, the outcome names the code, and the key stays in place.
            var r = cleaner.Uninstall(failing);
            Assert.False(r.Ok);
            Assert.Equal("실패했습니다 (종료 코드 5)", r.Outcome);
            Assert.True(Kit.KeyExists(key));

            // An UninstallString pointing at a file that does not exist makes the scan mark the
            // entry Broken.
            var brokenKey = _k.Key(@"HKCU\" + Kit.Uninstall + _k.Id + "broken",
                "DisplayName", _k.Id + "broken", "UninstallString", Path.Combine(_k.Dir, "gone.exe"));
            // Only the new entry is Broken, because the failing entry's command, /bin/sh, does
            // exist.
            var broken = Kit.Scan(_k.Profile(), "ScanPrograms").Programs.Single(p => p.Broken);
            // For a broken entry nothing is run, so Command stays null, yet the key is still
            // removed and the result is Ok.
            r = cleaner.Uninstall(broken);
            Assert.True(r.Ok, r.Outcome);
            Assert.Null(r.Command);
            Assert.False(Kit.KeyExists(brokenKey));
        }

        /// <summary>
        /// Each row gives WindowsInstaller, RegistryPath, QuietUninstallString, UninstallString and
        /// the expected exe and args, and a null exe means BuildCommand must return false. The rows
        /// show that an MSI entry takes its product code from the last part of RegistryPath, that a
        /// non-empty quiet string is used as it is, that MsiExec /I becomes /x with /qb!- for a
        /// product code but /qn for a .msi path, that an unquoted path is split after ".exe", that
        /// /silent is added only when no silent switch is present (matched case-insensitively), and
        /// that a blank command gives no command at all.
        /// </summary>
        [Theory]
        [InlineData(true, @"HKLM\SOFTWARE\Uninstall\{11111111-2222-3333-4444-555555555555}", "", "",
            "msiexec.exe", "/x {11111111-2222-3333-4444-555555555555} /qb!- /norestart")]
        [InlineData(false, "", "\"C:\\Program Files\\HNC\\uninst.exe\" /S", "C:\\Program Files\\HNC\\uninst.exe",
            "C:\\Program Files\\HNC\\uninst.exe", "/S")]
        [InlineData(false, "", "", "MsiExec.exe /I{11111111-2222-3333-4444-555555555555}",
            "msiexec.exe", "/x {11111111-2222-3333-4444-555555555555} /qb!- /norestart")]
        [InlineData(false, "", "", "msiexec /I C:\\setup\\hoffice.msi",
            "msiexec.exe", "/x C:\\setup\\hoffice.msi /qn /norestart")]
        [InlineData(false, "", "", "C:\\Program Files\\HNC\\Uninstall.exe -u",
            "C:\\Program Files\\HNC\\Uninstall.exe", "-u /silent")]
        [InlineData(false, "", "", "\"C:\\Program Files\\HNC\\Setup\\remove\" /SILENT",
            "C:\\Program Files\\HNC\\Setup\\remove", "/SILENT")]
        [InlineData(false, "", "", "\"C:\\Program Files\\HNC\\uninst.exe",
            "C:\\Program Files\\HNC\\uninst.exe", "/silent")]
        [InlineData(false, "", "", "  ", null, null)]
        public void BuildsTheUninstallCommand(bool msi, string regPath, string quiet, string command, string exe, string args)
        {
            var e = new UninstallEntry { WindowsInstaller = msi, RegistryPath = regPath, QuietUninstallString = quiet, UninstallString = command };
            string gotExe, gotArgs;
            // The return value must be true exactly when an exe is expected.
            Assert.Equal(exe != null, Cleaner.BuildCommand(e, out gotExe, out gotArgs));
            Assert.Equal(exe, gotExe);
            Assert.Equal(args, gotArgs);
        }

        [Fact]
        public void ClearsTheLeftoversItIsGiven()
        {
            var cfg = _k.Profile();
            // The command holds "\Id\", which the profile's StartupMustContain looks for, so
            // FindStartup returns this value.
            _k.RunValue("HKCU", _k.Id, "\"C:\\HNC\\" + _k.Id + "\\tray.exe\"");
            var startup = Live.FindStartup(cfg).Where(s => s.ValueName == _k.Id).ToList();
            // The key is made with a HwpFrame subkey, and the parent path is what gets cleaned, so
            // CleanRegistry has to delete a key that still has children.
            var key = _k.Key(@"HKCU\Software\" + _k.Id + @"\HwpFrame", "v", 1).Replace(@"\HwpFrame", "");
            var folder = Path.Combine(_k.Dir, "HNC");
            Directory.CreateDirectory(Path.Combine(folder, "Office"));
            var locked = Path.Combine(folder, "Office", "hwp.ini");
            File.WriteAllText(locked, "x");
            // A read-only file inside the folder must not stop CleanFolders from deleting the
            // whole folder.
            File.SetAttributes(locked, FileAttributes.ReadOnly);
            var lnk = Path.Combine(_k.Dir, "한글.lnk");
            // An empty file is enough here because the path is handed straight to CleanShortcuts
            // instead of being found by a scan.
            File.WriteAllText(lnk, "");

            var c = new Cleaner(cfg, 60, false, "한컴오피스 전체");

            // Each clean step reports how many items it removed, one in every case here.
            Assert.Equal("1개 지움", c.CleanStartup(startup).Outcome);
            Assert.False(Kit.RunValueExists("HKCU", _k.Id));
            Assert.Equal("1개 지움", c.CleanRegistry(Kit.L(key)).Outcome);
            Assert.False(Kit.KeyExists(key));
            Assert.Equal("1개 지움", c.CleanFolders(Kit.L(folder)).Outcome);
            Assert.False(Directory.Exists(folder));
            Assert.Equal("1개 지움", c.CleanShortcuts(Kit.L(lnk)).Outcome);
            Assert.False(File.Exists(lnk));
        }

        [Fact]
        public void DryRunRemovesNothingAndSaysWhatItWould()
        {
            string key, argsFile;
            var e = Register("dry", 0, out key, out argsFile);
            _k.RunValue("HKCU", _k.Id, "\"C:\\HNC\\" + _k.Id + "\\tray.exe\"");
            var startup = Live.FindStartup(_k.Profile()).Where(s => s.ValueName == _k.Id).ToList();
            var lnk = Path.Combine(_k.Dir, "한글.lnk");
            File.WriteAllText(lnk, "");
            // One service is running and one is stopped, and the dry run lists only the running
            // one as a service it would stop.
            var services = new List<ServiceItem> { new ServiceItem { Name = "HncUpdateService", Running = true }, new ServiceItem { Name = "HncStopped" } };

            var c = new Cleaner(_k.Profile(), 60, true, "한컴오피스 전체");

            var r = c.Uninstall(e);
            Assert.True(r.Ok && r.Dry);
            // The dry-run text puts the exe in quotes and leaves the arguments exactly as they
            // were built.
            Assert.Equal("실행할 명령: \"/bin/sh\" " + Path.Combine(_k.Dir, "dry.sh") + " /silent", r.Outcome);
            // No args file means the script never ran.
            Assert.False(File.Exists(argsFile));
            Assert.True(Kit.KeyExists(key));
            Assert.Equal("멈출 예정: HncUpdateService", c.StopServices(services).Outcome);
            // Startup items are listed by value name on the same line, while the steps below put
            // each path on a new line.
            Assert.Equal("지울 예정 1개: " + _k.Id, c.CleanStartup(startup).Outcome);
            Assert.True(Kit.RunValueExists("HKCU", _k.Id));
            Assert.Equal("지울 예정 1개:\n" + key, c.CleanRegistry(Kit.L(key)).Outcome);
            // The whole test folder is passed, and it must still exist afterwards because the dry
            // run removes nothing.
            Assert.Equal("지울 예정 1개:\n" + _k.Dir, c.CleanFolders(Kit.L(_k.Dir)).Outcome);
            Assert.Equal("지울 예정 1개:\n" + lnk, c.CleanShortcuts(Kit.L(lnk)).Outcome);
            Assert.True(File.Exists(lnk));
        }

        [Fact]
        public void RunLogKeepsTheStepsOfARun()
        {
            var folder = Path.Combine(_k.Dir, "HNC");
            var c = new Cleaner(_k.Profile(), 60, true, "ODT만");
            c.CleanFolders(Kit.L(folder));

            // The log lives in RunLog.LogDir, which Kit.Dispose deletes after every test.
            Assert.Equal(RunLog.LogDir, Path.GetDirectoryName(c.Log.FilePath));
            // The file name holds a group of eight digits and a group of six digits, and this dry
            // run's name ends in "_시험".
            Assert.Matches(@"^삭제기록_\d{8}_\d{6}_시험\.txt$", Path.GetFileName(c.Log.FilePath));
            var text = File.ReadAllText(c.Log.FilePath);
            Assert.Contains("[시험: 실제로 지우지 않음]", text);
            Assert.Contains("방식: ODT만", text);
            Assert.Contains("[시험] 지울 폴더: " + folder, text);
        }
    }
}
