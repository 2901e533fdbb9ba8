/*
 * Sets up and tears down the registry keys, Run values and temp folder for one test, each named
 * with a random Id so that tests cannot see each other's data. Every path of the form "HIVE\sub"
 * goes through Scanner.OpenBase, the same splitter the program itself uses, and each item created
 * is recorded so that Dispose can remove it. Profile returns a profile that matches only this Id,
 * and Scan calls Scanner's private step methods by reflection, letting a test run only the steps
 * it needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// settings.json과 logs 폴더는 시험 어셈블리 옆 한 곳이므로 시험을 하나씩 차례로 돌린다.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalleRex.Tests
{
    /// <summary>시험마다 고유한 이름의 레지스트리 키·값과 폴더를 만들고, 끝나면 지운다.</summary>
    public sealed class Kit : IDisposable
    {
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// "N" formatting drops the dashes, so the Id is "GxTest" followed by ten hex characters.
        /// </summary>
        public readonly string Id = "GxTest" + Guid.NewGuid().ToString("N").Substring(0, 10);
        public readonly string Dir;
        private readonly List<string> _keys = new List<string>();
        private readonly List<KeyValuePair<string, string>> _runValues = new List<KeyValuePair<string, string>>();   // 하이브, 값 이름

        public Kit()
        {
            Dir = Path.Combine(Path.GetTempPath(), Id);
            Directory.CreateDirectory(Dir);
        }

        /// <summary>"HKLM\..." 키를 만들고 이름·값 쌍을 넣는다.</summary>
        public string Key(string fullPath, params object[] nameValues)
        {
            string sub;
            // nameValues come in pairs: each even slot is the value name, cast to string, and the
            // slot after it is the value, which SetValue stores according to its .NET type, so an
            // int becomes a DWORD.
            using (var baseKey = Scanner.OpenBase(fullPath, out sub))
            using (var k = baseKey.CreateSubKey(sub))
                for (int i = 0; i < nameValues.Length; i += 2) k.SetValue((string)nameValues[i], nameValues[i + 1]);
            // The path is recorded even if the key existed before, so Dispose deletes it either
            // way.
            _keys.Add(fullPath);
            return fullPath;
        }

        public static bool KeyExists(string fullPath)
        {
            string sub;
            using (var baseKey = Scanner.OpenBase(fullPath, out sub))
            using (var k = baseKey.OpenSubKey(sub))
                return k != null;
        }

        /// <summary>HKLM과 HKCU의 Run 키에 시작 프로그램 값을 넣는다.</summary>
        public void RunValue(string hive, string name, string command)
        {
            string sub;
            // The result is, for example, "HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run".
            using (var baseKey = Scanner.OpenBase(hive + "\\" + Run, out sub))
            using (var k = baseKey.CreateSubKey(sub))
                k.SetValue(name, command);
            _runValues.Add(new KeyValuePair<string, string>(hive, name));
        }

        public static bool RunValueExists(string hive, string name)
        {
            string sub;
            using (var baseKey = Scanner.OpenBase(hive + "\\" + Run, out sub))
            using (var k = baseKey.OpenSubKey(sub))
                return k != null && k.GetValue(name) != null;
        }

        /// <summary>이 시험의 Id만 찾는 설정 한 벌.</summary>
        public Profile Profile()
        {
            // Keywords and Publishers hold only this Id, so only entries made by this test can
            // match, and StartupMustContain "\Id\" matches a command such as
            // "C:\HNC\GxTest…\tray.exe". All other lists are empty, so their steps find nothing
            // unless a test fills them in.
            return new Profile
            {
                Keywords = L(Id), Publishers = L(Id + "Pub"), NameMustContain = L(), Processes = L(), Services = L(),
                Folders = L(), UserFolders = L(), RegistryKeys = L(), ShortcutTargets = L(), ShortcutFolders = L(),
                ShortcutNameMustContain = L(), StartupMustContain = L("\\" + Id + "\\")
            };
        }

        public static List<string> L(params string[] items) { return new List<string>(items); }

        /// <summary>
        /// Scanner.Scan의 한 단계를 Scan처럼 부른다. Scan 전체는 Mono에서 바로가기 단계의
        /// Type.GetTypeFromProgID("WScript.Shell")가 예외를 내어 끝나지 않으므로 단계마다 부른다.
        /// </summary>
        public static ScanResult Scan(Profile cfg, params string[] steps)
        {
            var r = new ScanResult();
            foreach (var step in steps)
                typeof(Scanner).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { cfg, r });
            return r;
        }

        public void Dispose()
        {
            string err;
            // Errors are ignored, so a key a test has already removed does not stop the cleanup.
            foreach (var k in _keys) Cleaner.DeleteRegistryKey(k, out err);
            foreach (var v in _runValues)
            {
                string sub;
                using (var baseKey = Scanner.OpenBase(v.Key + "\\" + Run, out sub))
                using (var k = baseKey.OpenSubKey(sub, true))
                    k?.DeleteValue(v.Value, false);
            }
            // This clears the variable that ScannerTests sets to this Id.
            Environment.SetEnvironmentVariable(Id, null);
            if (Directory.Exists(Dir))
            {
                // Files are reset to Normal first, clearing flags such as the read-only one set in
                // CleanerTests, so the recursive delete can remove them.
                foreach (var f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(Dir, true);
            }
            // The log folder is shared by all tests, so it is removed so that one test's logs
            // never reach the next.
            if (Directory.Exists(RunLog.LogDir)) Directory.Delete(RunLog.LogDir, true);
        }
    }
}
