/*
 * Tests Scanner's program, folder and registry steps, its IsMatch rule, and Live.FindStartup,
 * using entries Kit creates and profiles that match only the test's Id. They cover which Uninstall
 * entries match and how they are ordered and described, how environment variables and wildcards in
 * folder patterns expand, how unknown registry paths become warnings, and how a startup value seen
 * twice is counted once.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GalleRex.Tests
{
    public class ScannerTests : IDisposable
    {
        private readonly Kit _k = new Kit();
        public void Dispose() { _k.Dispose(); }

        [Fact]
        public void FindsInstalledProgramsInTheUninstallKeys()
        {
            var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            // This entry matches through the keyword Id in its DisplayName.
            var plain = _k.Key(@"HKLM\" + Kit.Uninstall + _k.Id + "A",
                "DisplayName", "한글 " + _k.Id, "DisplayVersion", "12.0", "UninstallString", "/bin/sh uninst.sh");
            // This one matches only through its publisher, Id+"Pub", and sits under HKCU with a
            // missing exe, so it is per-user and Broken.
            _k.Key(@"HKCU\" + Kit.Uninstall + _k.Id + "B",
                "DisplayName", "한글 ODT 뷰어", "Publisher", _k.Id + "Pub", "UninstallString", "\"" + Path.Combine(_k.Dir, "gone.exe") + "\" /u");
            // This key is named by a GUID, not by the Id, so it can only be found through the
            // WOW6432Node Uninstall path and its DisplayName.
            _k.Key(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + guid,
                "DisplayName", _k.Id + " ODT", "WindowsInstaller", 1, "UninstallString", "MsiExec.exe /X" + guid);
            // This entry matches neither keyword nor publisher and must not appear.
            _k.Key(@"HKLM\" + Kit.Uninstall + _k.Id + "C", "DisplayName", "다른 프로그램", "Publisher", "Someone");

            var found = Kit.Scan(_k.Profile(), "ScanPrograms").Programs;

            // The order is checked exactly, and the indexes used below depend on it.
            Assert.Equal(new[] { _k.Id + " ODT", "한글 " + _k.Id, "한글 ODT 뷰어" }, found.Select(p => p.DisplayName));
            var msi = found[0];
            Assert.True(msi.WindowsInstaller);
            Assert.Equal("MSI", msi.Kind);
            var broken = found[2];
            Assert.True(broken.Broken && broken.PerUser);
            Assert.Equal("깨진 항목 (삭제 파일 없음) · 이 사용자만", broken.Detail);
            var ok = found[1];
            // The path is compared ignoring case, since the returned path may use different casing
            // from the one created.
            Assert.Equal(plain, ok.RegistryPath, ignoreCase: true);
            Assert.False(ok.Broken || ok.PerUser || ok.WindowsInstaller);
            // Detail here is the version followed by the kind, and "기타" is the kind for a command
            // that is not MSI.
            Assert.Equal("12.0 · 기타", ok.Detail);

            // ODT만: 이름에 ODT가 있는 것만
            var odt = _k.Profile();
            // NameMustContain narrows the matches further, so "한글 Id" drops out while "한글 ODT 뷰어"
            // stays through its publisher.
            odt.NameMustContain = Kit.L("ODT");
            Assert.Equal(new[] { _k.Id + " ODT", "한글 ODT 뷰어" }, Kit.Scan(odt, "ScanPrograms").Programs.Select(p => p.DisplayName));
        }

        [Fact]
        public void MatchesByKeywordOrPublisherAndThenByNameMustContain()
        {
            var cfg = _k.Profile();
            // The empty keyword must not match every name, as the "메모장" case below shows.
            cfg.Keywords = Kit.L("", "한컴");
            cfg.Publishers = Kit.L("Drameza");
            Assert.True(Scanner.IsMatch(cfg, "한컴오피스 2024", ""));
            // The publisher matches when it contains "Drameza", ignoring case.
            Assert.True(Scanner.IsMatch(cfg, "Hancom Office", "DRAMEZA Inc."));
            Assert.False(Scanner.IsMatch(cfg, "메모장", null));

            cfg.NameMustContain = Kit.L("odt");
            Assert.True(Scanner.IsMatch(cfg, "한컴 ODT", ""));
            // Once NameMustContain is set, it applies even when the publisher matches, and "odt"
            // is matched ignoring case.
            Assert.False(Scanner.IsMatch(cfg, "한컴오피스 2024", "Drameza"));
        }

        [Fact]
        public void FindsLeftoverFoldersAndRegistryKeys()
        {
            // "%Id%" in the patterns below expands to the test folder.
            Environment.SetEnvironmentVariable(_k.Id, _k.Dir);
            foreach (var d in new[] { "HNC", "한컴오피스 2024", "한컴오피스 2022", "Other" }) Directory.CreateDirectory(Path.Combine(_k.Dir, d));
            var key = _k.Key(@"HKCU\Software\" + _k.Id, "v", 1);
            var cfg = _k.Profile();
            // The patterns are one literal folder, a wildcard that must match both 한컴오피스 folders
            // but not Other, a folder that does not exist, and a wildcard under a parent that does
            // not exist; the last two yield no folders and no warnings.
            cfg.Folders = Kit.L("%" + _k.Id + "%/HNC", "%" + _k.Id + "%/한컴오피스*", "%" + _k.Id + "%/HwpODT", _k.Dir + "/없음/한컴*");
            // A missing HKLM key is skipped without a warning, while the HKCR hive is not
            // recognised and produces the only warning.
            cfg.RegistryKeys = Kit.L(key, @"HKLM\SOFTWARE\" + _k.Id + "없음", @"HKCR\" + _k.Id);

            var r = Kit.Scan(cfg, "ScanFolders", "ScanRegistry");

            // Sorting makes the comparison independent of the order of the folder listing.
            Assert.Equal(new[] { "HNC", "한컴오피스 2022", "한컴오피스 2024" }.Select(d => Path.Combine(_k.Dir, d)), r.Folders.OrderBy(f => f));
            Assert.Equal(new[] { key }, r.RegistryKeys);
            Assert.Equal(new[] { @"알 수 없는 레지스트리 경로: HKCR\" + _k.Id }, r.Warnings);
        }

        [Fact]
        public void FindsStartupEntriesWhoseCommandPointsIntoTheFolders()
        {
            _k.RunValue("HKLM", _k.Id + "Tray", "\"C:\\Program Files\\HNC\\" + _k.Id + "\\HncUpdateTray.exe\" /tray");
            // This HKCU command has no "\Id\" in it, so it must not be found.
            _k.RunValue("HKCU", _k.Id + "Mine", "C:\\Tools\\mine.exe");

            var found = Live.FindStartup(_k.Profile()).Where(s => s.ValueName.StartsWith(_k.Id)).ToList();

            // 64비트와 32비트로 두 번 보이는 같은 값은 한 번만 센다.
            var item = Assert.Single(found);
            Assert.Equal(_k.Id + "Tray", item.ValueName);
            Assert.Equal("HKLM", item.HiveName);

            var none = _k.Profile();
            none.StartupMustContain = Kit.L();
            // With no StartupMustContain entries, no startup item matches at all, not even those
            // of other programs.
            Assert.Empty(Live.FindStartup(none));
        }
    }
}
