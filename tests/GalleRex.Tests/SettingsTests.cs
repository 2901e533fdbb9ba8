/*
 * Tests how Settings writes and reads settings.json at Settings.FilePath, next to the test
 * assembly. The constructor and Dispose delete the file, so each test starts without it and leaves
 * none behind. The tests cover the built-in defaults when there is no file, falling back to the
 * defaults with an error message on broken JSON, and filling missing or zero fields from the
 * defaults.
 */
using System;
using System.IO;
using Xunit;

namespace GalleRex.Tests
{
    public class SettingsTests : IDisposable
    {
        public SettingsTests() { File.Delete(Settings.FilePath); }
        public void Dispose() { File.Delete(Settings.FilePath); }

        [Fact]
        public void SettingsFileMadeFromTheManualIsWhatLoadReads()
        {
            Assert.False(Settings.FileExists);
            // WriteDefault returns null here, and the file it writes is the one Load reads back.
            Assert.Null(Settings.WriteDefault());
            Assert.True(Settings.FileExists);
            // The edit is a plain text replacement, so it depends on the written file containing
            // exactly "\"UninstallTimeoutSeconds\": 600".
            File.WriteAllText(Settings.FilePath, File.ReadAllText(Settings.FilePath).Replace("\"UninstallTimeoutSeconds\": 600", "\"UninstallTimeoutSeconds\": 120"));

            string err;
            var s = Settings.Load(out err);
            Assert.Null(err);
            Assert.Equal(120, s.UninstallTimeoutSeconds);
            Assert.Equal(new[] { "ODT" }, s.Odt.NameMustContain);
        }

        [Fact]
        public void WithoutFileLoadGivesTheBuiltInDefaults()
        {
            string err;
            var s = Settings.Load(out err);
            Assert.Null(err);
            Assert.Contains("한글과컴퓨터", s.Full.Publishers);
            Assert.Empty(s.Full.NameMustContain);
            Assert.Equal(new[] { "hwpodt.exe" }, s.Odt.ShortcutTargets);
            Assert.Equal(600, s.UninstallTimeoutSeconds);
        }

        [Fact]
        public void BrokenJsonGivesTheErrorAndTheDefaults()
        {
            // This JSON is cut off part way, so it cannot be parsed.
            File.WriteAllText(Settings.FilePath, "{ \"Full\": { \"Keywords\": [ ");
            string err;
            var s = Settings.Load(out err);
            Assert.StartsWith("settings.json 형식이 잘못되어 기본값을 씁니다.", err);
            Assert.Contains("HncUpdateService", s.Full.Services);
            Assert.Equal(new[] { "ODT" }, s.Odt.NameMustContain);
            Assert.Equal(600, s.UninstallTimeoutSeconds);
        }

        [Fact]
        public void MissingFieldsAreFilledFromTheDefaults()
        {
            // Only Full.Keywords and a zero timeout are given.
            File.WriteAllText(Settings.FilePath, "{ \"Full\": { \"Keywords\": [ \"Hwp\" ] }, \"UninstallTimeoutSeconds\": 0 }");
            string err;
            var s = Settings.Load(out err);
            Assert.Null(err);
            // A list that is given replaces the default list as a whole, while lists left out keep
            // their defaults.
            Assert.Equal(new[] { "Hwp" }, s.Full.Keywords);
            Assert.Contains("Drameza", s.Full.Publishers);
            Assert.Contains(@"HKCU\Software\HNC", s.Full.RegistryKeys);
            Assert.Equal(new[] { "ODT" }, s.Odt.NameMustContain);
            // A timeout of 0 is treated as missing and replaced by the default of 600.
            Assert.Equal(600, s.UninstallTimeoutSeconds);
        }
    }
}
