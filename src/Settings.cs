using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace GalleRex
{
    /// <summary>검사·삭제 대상. 전체 삭제와 ODT 삭제에 한 벌씩 쓴다.</summary>
    public class Profile
    {
        /// <summary>
        /// After Settings.Load every list is non-null; an empty list means the file chose no
        /// targets.
        /// </summary>
        public List<string> Keywords { get; set; }
        public List<string> Publishers { get; set; }
        public List<string> NameMustContain { get; set; }
        public List<string> Processes { get; set; }
        public List<string> Services { get; set; }
        public List<string> Folders { get; set; }
        public List<string> UserFolders { get; set; }
        public List<string> RegistryKeys { get; set; }
        public List<string> ShortcutTargets { get; set; }
        public List<string> ShortcutFolders { get; set; }
        public List<string> ShortcutNameMustContain { get; set; }
        public List<string> StartupMustContain { get; set; }

        /// <summary>설정 파일에 없는 칸은 기본값으로 채운다(비지 않게).</summary>
        internal void FillFrom(Profile d)
        {
            // Lists are taken by reference, not copied, so this profile shares them with d.
            if (Keywords == null) Keywords = d.Keywords;
            if (Publishers == null) Publishers = d.Publishers;
            if (NameMustContain == null) NameMustContain = d.NameMustContain;
            if (Processes == null) Processes = d.Processes;
            if (Services == null) Services = d.Services;
            if (Folders == null) Folders = d.Folders;
            if (UserFolders == null) UserFolders = d.UserFolders;
            if (RegistryKeys == null) RegistryKeys = d.RegistryKeys;
            if (ShortcutTargets == null) ShortcutTargets = d.ShortcutTargets;
            if (ShortcutFolders == null) ShortcutFolders = d.ShortcutFolders;
            if (ShortcutNameMustContain == null) ShortcutNameMustContain = d.ShortcutNameMustContain;
            if (StartupMustContain == null) StartupMustContain = d.StartupMustContain;
        }
    }

    /// <summary>settings.json에서 검사·삭제 대상과 시간 제한을 읽는다.</summary>
    public class Settings
    {
        /// <summary>settings.json이 없을 때 쓰는 기본값.</summary>
        public const string DefaultJson = @"{
  ""Full"": {
    ""Keywords"": [ ""한컴"", ""Drameza"", ""한글과컴퓨터"" ],
    ""Publishers"": [ ""Drameza"", ""한글과컴퓨터"" ],
    ""NameMustContain"": [ ],
    ""Processes"": [ ""Hwp.exe"", ""HwpViewer.exe"", ""Hcell.exe"", ""Hshow.exe"", ""Hword.exe"", ""HanPdf.exe"", ""HwpODT.exe"", ""HncUpdate*.exe"", ""HncSetup.exe"" ],
    ""Services"": [ ""HncUpdateService"" ],
    ""Folders"": [
      ""%ProgramFiles%\\HNC"",
      ""%ProgramFiles(x86)%\\HNC"",
      ""%ProgramData%\\HNC"",
      ""%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\한컴오피스*"",
      ""%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\Drameza*""
    ],
    ""UserFolders"": [
      ""AppData\\Local\\HNC"",
      ""AppData\\Roaming\\HNC"",
      ""AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\한컴오피스*"",
      ""AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Drameza*""
    ],
    ""RegistryKeys"": [
      ""HKLM\\SOFTWARE\\HNC"",
      ""HKLM\\SOFTWARE\\WOW6432Node\\HNC"",
      ""HKCU\\Software\\HNC""
    ],
    ""ShortcutTargets"": [ ""hwp.exe"", ""hwpviewer.exe"", ""hcell.exe"", ""hshow.exe"", ""hword.exe"", ""hanpdf.exe"", ""hwpodt.exe"", ""hncupdate.exe"" ],
    ""ShortcutFolders"": [ ""\\HNC\\"" ],
    ""ShortcutNameMustContain"": [ ],
    ""StartupMustContain"": [ ""\\HNC\\"" ]
  },
  ""Odt"": {
    ""Keywords"": [ ""한컴"", ""Drameza"", ""Hwp"" ],
    ""Publishers"": [ ""Drameza"", ""한글과컴퓨터"" ],
    ""NameMustContain"": [ ""ODT"" ],
    ""Processes"": [ ""Hwp.exe"", ""HwpViewer.exe"", ""HwpODT.exe"", ""HncUpdate*.exe"", ""HncSetup.exe"" ],
    ""Services"": [ ""HncUpdateService"" ],
    ""Folders"": [
      ""%ProgramFiles(x86)%\\HNC\\HwpODTCtrl"",
      ""%ProgramFiles(x86)%\\HNC\\HwpODT"",
      ""%ProgramFiles%\\HNC\\HwpODTCtrl"",
      ""%ProgramFiles%\\HNC\\HwpODT""
    ],
    ""UserFolders"": [ ],
    ""RegistryKeys"": [ ],
    ""ShortcutTargets"": [ ""hwpodt.exe"" ],
    ""ShortcutFolders"": [ ""\\HNC\\"" ],
    ""ShortcutNameMustContain"": [ ""ODT"" ],
    ""StartupMustContain"": [ ""\\HwpODTCtrl\\"", ""\\HwpODT\\"" ]
  },
  ""UninstallTimeoutSeconds"": 600
}
";

        public Profile Full { get; set; }
        public Profile Odt { get; set; }
        /// <summary>
        /// Seconds; Load guarantees a value above zero.
        /// </summary>
        public int UninstallTimeoutSeconds { get; set; }

        public static string FilePath
        {
            // Resolved against the application folder, not the current working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"); }
        }

        /// <summary>기본값 파일을 만든다. 실패면 오류 문구, 성공이면 null.</summary>
        public static string WriteDefault()
        {
            try
            {
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(FilePath, DefaultJson, new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Any error while checking is reported as a missing file.
        /// </summary>
        public static bool FileExists { get { try { return File.Exists(FilePath); } catch { return false; } } }

        static Settings Parse(string json)
        {
            // Settings has no contract attributes, so JSON keys must match the public property
            // names exactly, including case.
            var serializer = new DataContractJsonSerializer(typeof(Settings));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (Settings)serializer.ReadObject(ms);
        }

        /// <summary>설정 파일을 읽는다. 못 읽으면 기본값을 쓰고 오류를 알린다.</summary>
        public static Settings Load(out string error)
        {
            error = null;
            var json = DefaultJson;
            // A missing file is not an error: the defaults are used and error stays null.
            try { if (File.Exists(FilePath)) json = File.ReadAllText(FilePath, Encoding.UTF8); }
            catch (Exception ex)
            {
                error = "settings.json을 읽을 수 없어 기본값을 씁니다. (" + ex.Message + ")";
                json = DefaultJson;
            }

            Settings s;
            try { s = Parse(json); }
            catch (Exception ex)
            {
                // Parse failures here come only from the file, since a read failure already
                // switched json to DefaultJson.
                error = "settings.json 형식이 잘못되어 기본값을 씁니다. " +
                        "파일을 지우면 기본값으로 돌아갑니다. (" + ex.Message + ")";
                // DefaultJson must always parse; otherwise this call throws out of Load.
                s = Parse(DefaultJson);
            }

            // 두 벌 다 또는 일부가 비어 있으면 기본값으로 채운다.
            var def = Parse(DefaultJson);
            // A missing profile takes the whole default; a present one fills only null lists, so
            // an explicit [] stays empty.
            if (s.Full == null) s.Full = def.Full; else s.Full.FillFrom(def.Full);
            if (s.Odt == null) s.Odt = def.Odt; else s.Odt.FillFrom(def.Odt);
            // An absent key deserializes to 0; zero or negative values fall back to 600, as in
            // DefaultJson.
            if (s.UninstallTimeoutSeconds <= 0) s.UninstallTimeoutSeconds = 600;
            return s;
        }
    }
}
