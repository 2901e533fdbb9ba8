/*
 * Holds fixed program text plus small helpers: opening a web address, reading the three-part
 * assembly version, and inserting word joiners so that wrapped text breaks only at whitespace.
 * AutoConfirm answers confirmation dialogs shown by a process and its descendants. ProcessTree
 * takes one process snapshot to map each process to its parent and grows the set of descendants
 * from it. Press then enumerates top-level windows, keeps the visible standard dialogs owned by
 * that set, and clicks one button per dialog, preferring No on reboot prompts. It returns one
 * description line per answered dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace GalleRex
{
    // ---- 프로그램 정보 ------------------------------------------------------
    public static class AppInfo
    {
        public const string Title = "한글 완전 삭제";
        public const string CopyrightLine = "© 2026 torlenix. All rights reserved.";
        public const string CopyrightNote =
            "무료로 사용할 수 있습니다. 저작권자의 허락 없이 "+
            "수정 · 재배포 · 판매할 수 없습니다.";

        public const string Homepage    = "torlenix.example";
        public const string HomepageUrl = "https://torlenix.example";
        public static void OpenHomepage() { OpenUrl(HomepageUrl); }

        public static void OpenUrl(string url)
        {
            // Launching through explorer.exe opens the address in its default handler; if that
            // throws, the address goes to Process.Start directly, and a second failure is
            // swallowed so callers never see an error.
            try { Process.Start("explorer.exe", url); }
            catch { try { Process.Start(url); } catch { } }
        }

        public static string Version
        {
            get { var v = Assembly.GetExecutingAssembly().GetName().Version;
                  return v.Major+"."+v.Minor+"."+v.Build; }
        }

        // 공백이 아닌 두 글자 사이마다 단어 연결 문자(U+2060)를 넣어
        // 단어 중간에서 줄이 바뀌지 않게 한다.
        private const char WordJoiner = '\u2060';
        public static string KeepWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // A capacity of twice the length covers the worst case, which is one joiner after
            // every character but the last.
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                // A joiner goes only between two adjacent non-whitespace characters, so "ab c"
                // becomes a, joiner, b, space, c, and a line break stays possible at the space.
                if (i < s.Length - 1 && !char.IsWhiteSpace(s[i]) && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append(WordJoiner);
            }
            return sb.ToString();
        }
    }

    // ---- 완전 삭제의 버튼을 대신 눌러 주는 장치 ----------------------------
    // 지우기를 돌리는 동안 그 프로세스들이 띄운 확인창을 찾아 버튼을 대신 눌러 준다.
    // 재부팅을 묻는 창에는 "아니요"를, 그 밖의 창에는 "예"를 고른다.
    public static class AutoConfirm
    {
        /// <summary>
        /// These are the standard dialog control IDs for OK, Cancel, Yes and No, plus the
        /// button-click message sent to those controls.
        /// </summary>
        private const int BM_CLICK = 0xF5, IDOK = 1, IDCANCEL = 2, IDYES = 6, IDNO = 7;

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern IntPtr GetDlgItem(IntPtr hwnd, int id);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Sequential Unicode layout mirroring the process snapshot entry; dwSize must be set to
        /// the marshaled size before the first call, and the executable name is a fixed
        /// 260-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        // rootPid와 그 자손 프로세스들(스냅숏 한 번으로 구한다)
        private static HashSet<int> ProcessTree(int rootPid)
        {
            var parent = new Dictionary<int, int>();
            // Flag 0x2 requests a snapshot of all processes. Both zero and -1 (an invalid handle)
            // count as failure, which leaves the map empty, so the tree holds only rootPid.
            IntPtr snap = CreateToolhelp32Snapshot(0x2u, 0);
            if (snap != IntPtr.Zero && snap != new IntPtr(-1))
            {
                try
                {
                    var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                    if (Process32First(snap, ref e))
                        do { parent[(int)e.th32ProcessID] = (int)e.th32ParentProcessID; }
                        while (Process32Next(snap, ref e));
                }
                finally { CloseHandle(snap); }
            }
            // The set grows to a fixed point: each pass adds every process whose parent is already
            // in the set, and passes repeat until one adds nothing. A process listed as its own
            // parent is skipped. For example, with root 10 and parents 20→10 and 30→20, 20 joins
            // first and 30 joins in the same or the next pass.
            var tree = new HashSet<int> { rootPid };
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var kv in parent)
                    if (!tree.Contains(kv.Key) && tree.Contains(kv.Value) && kv.Key != kv.Value)
                    { tree.Add(kv.Key); grew = true; }
            }
            return tree;
        }

        // 지금 떠 있는 확인창에 대답한다. rootPid: 지우기 창이 만든 프로세스.
        // 반환: 대답한 창 설명(로그에 남김)
        public static List<string> Press(int rootPid)
        {
            var done = new List<string>();
            HashSet<int> tree;
            // If building the tree throws, nothing is answered and an empty list is returned.
            try { tree = ProcessTree(rootPid); } catch { return done; }

            var dialogs = new List<IntPtr>();
            // Windows are only collected during enumeration and clicked afterwards, so the
            // callback always returns true to keep enumerating.
            EnumWindows((h, l) =>
            {
                int pid; GetWindowThreadProcessId(h, out pid);
                if (!tree.Contains(pid) || !IsWindowVisible(h)) return true;
                var cls = new StringBuilder(64);
                GetClassName(h, cls, 64);
                // "#32770" is the window class of standard dialog boxes such as message boxes.
                if (cls.ToString() == "#32770") dialogs.Add(h);   // 대화상자
                return true;
            }, IntPtr.Zero);

            foreach (var h in dialogs)
            {
                // Control ID 0xFFFF is the static text of a message box, so body is its message;
                // Text returns an empty string when no such control exists.
                string title = Text(h), body = Text(GetDlgItem(h, 0xFFFF));
                string all = title + " " + body;
                bool reboot = false;
                foreach (var w in RebootWords)
                    if (all.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { reboot = true; break; }

                // 재부팅을 묻는 창에는 "아니요"(없으면 취소, 확인)를 고른다.
                int[] order = reboot ? new[] { IDNO, IDCANCEL, IDOK } : new[] { IDYES, IDOK, IDCANCEL };
                // Only the first button in order that exists, is visible and is enabled gets
                // clicked before the loop breaks. A dialog with none of these buttons is left
                // alone and not logged.
                foreach (int id in order)
                {
                    IntPtr b = GetDlgItem(h, id);
                    if (b == IntPtr.Zero || !IsWindowVisible(b) || !IsWindowEnabled(b)) continue;
                    SendMessage(b, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                    string pick;
                    switch (id)
                    {
                        case IDYES: pick = "예"; break;
                        case IDNO: pick = "아니요"; break;
                        // IDOK is always logged as OK. IDCANCEL is logged as OK when it is the
                        // last choice for a non-reboot dialog, and as Cancel when it is the reboot
                        // fallback.
                        default: pick = (id == IDCANCEL && reboot) ? "취소" : "확인"; break;
                    }
                    // Line breaks in the message are flattened to spaces so that each answer stays
                    // on one log line.
                    done.Add("[" + pick + "] " + (title.Length > 0 ? title + ": " : "") + body.Replace("\r", " ").Replace("\n", " ").Trim());
                    break;
                }
            }
            return done;
        }

        /// <summary>
        /// These words are matched case-insensitively against the title plus body text, and any hit
        /// marks the dialog as a reboot prompt.
        /// </summary>
        private static readonly string[] RebootWords = { "재부팅", "다시 시작", "재시작", "restart", "reboot" };

        private static string Text(IntPtr h)
        {
            if (h == IntPtr.Zero) return "";
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, 512);
            return sb.ToString();
        }
    }
}
