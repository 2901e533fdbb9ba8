using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GalleRex
{
    internal static class UpdateService
    {
        /// <summary>버전 확인 주소</summary>
        public const string LatestUrl = "https://app-updates.example/latest.json";
        /// <summary>새 버전을 직접 받는 주소</summary>
        public const string DownloadUrl = "https://app-updates.example/GalleRex.exe";
        /// <summary>새 버전을 직접 받을 수 있는 홈페이지 주소</summary>
        public const string PageUrl = "https://maker-site.example/download/";

        /// <summary>업데이트로 다시 켜졌는지 표시하는 실행 인자</summary>
        public const string UpdatedArg = "--updated";

        private static bool _running;

        /// <summary>
        /// 프로그램을 켤 때 조용히 확인합니다. 새 버전이 있을 때만 물어보고,
        /// 확인에 실패하면 아무 일도 없는 척 넘어갑니다.
        /// </summary>
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            LatestInfo latest = await FetchLatestAsync(8000);
            if (latest == null || !IsNewer(latest.Version))
                return;

            // 작업이 진행 중이면 묻지 않습니다.
            if (isBusy()) return;
            OfferUpdate(owner, latest);
        }

        /// <summary>버전 표시(알약)를 눌렀을 때 — 이때는 확인 실패·최신 상태도 알려 줍니다.</summary>
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            if (_running) return;

            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo latest;
            try { latest = await FetchLatestAsync(10000); }
            finally { Mouse.OverrideCursor = null; }

            if (latest == null)
            {
                // 확인하지 못했을 때 홈페이지에서 직접 받을 수 있도록 묻습니다.
                if (MessageDialog.Ask(owner,
                        "새 버전을 확인하지 못했습니다",
                        "업데이트 서버(maker-site.example)에 연결하지 못했습니다.\n" +
                        "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                        "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
                return;
            }

            if (IsNewer(latest.Version))
            {
                if (isBusy())
                {
                    MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + latest.Version + IGa(latest.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. 작업이 끝난 뒤 버전 알약을 다시 눌러 주세요.");
                    return;
                }
                OfferUpdate(owner, latest);
            }
            else
            {
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "\n(최근 배포일 " + latest.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        /// <summary>업데이트로 다시 켜진 직후: 교체됐음을 알리고 옛 파일을 정리합니다.</summary>
        public static void AfterUpdate(Window owner)
        {
            string oldFile = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());
            bool cleaned = false;

            // 방금 끝난 프로그램이 파일을 놓을 시간을 잠깐 주며 지웁니다.
            for (int i = 0; i < 10 && File.Exists(oldFile); i++)
            {
                // The loop stops once the file is gone. Each failed delete waits 300 ms, for about
                // 3 s at most.
                try { File.Delete(oldFile); cleaned = true; }
                catch { Thread.Sleep(300); }
            }

            MessageDialog.Show(owner, "업데이트했습니다",
                "한글 완전 삭제을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                (cleaned || !File.Exists(oldFile) ? "" : "\n\n예전 파일 " + OldExeName() + "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요."));
        }

        // ── 실제 업데이트(교체) ────────────────────────────

        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            if (MessageDialog.Ask(owner,
                    "새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") + "\n\n" +
                    "[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                    "지금 업데이트", "나중에"))
            {
                // This call is not awaited, so OfferUpdate returns as soon as the dialog closes.
                // Failures inside the try are reported by RunUpdateAsync's own dialog.
                RunUpdateAsync(owner, latest);
            }
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            // Only one update may run at a time. ManualCheckAsync also checks this flag, and the
            // finally block always clears it.
            if (_running) return;
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            string name = Path.GetFileNameWithoutExtension(exe);
            string newFile = Path.Combine(dir, name + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // This removes a leftover .new.exe from an earlier attempt that did not finish.
                TryDelete(newFile);
                string url = DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""); // 받을 때도 옛 캐시를 건너뜁니다
                // 내려받기가 오래 걸릴 수 있으므로 별도 시한을 둡니다
                Task download;
                using (WebClient wc = new WebClient())
                {
                    download = wc.DownloadFileTaskAsync(new Uri(url), newFile);
                    Task finished = await Task.WhenAny(download, Task.Delay(120000));
                    // After 120000 ms (2 minutes) the download is cancelled and treated as a
                    // failure. The partial file is removed in the catch below.
                    if (finished != download) { wc.CancelAsync(); throw new TimeoutException("2분 안에 내려받지 못했습니다."); }
                    await download;
                }

                // ── 받은 파일이 정말 새 프로그램인지 확인 ──
                // 크기와 확인값(SHA-256)이 서버에 적힌 값과 다르면 교체하지 않습니다.
                FileInfo ni = new FileInfo(newFile);
                // A Size of 0 or less, or an empty Sha256, skips that check, so a listing without
                // them is accepted as is.
                if (latest.Size > 0 && ni.Length != latest.Size)
                    throw new InvalidDataException("받은 파일 크기가 다릅니다. (받음 " + ni.Length + " / 정상 " + latest.Size + ")");
                if (!string.IsNullOrEmpty(latest.Sha256))
                {
                    string got = Sha256Of(newFile);
                    // Sha256Of returns lowercase hex, so the listing may give the hash in either
                    // case.
                    if (!string.Equals(got, latest.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("받은 파일의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
                }

                // A leftover .old.exe would make the rename below fail.
                TryDelete(oldFile);
                // 실행 중인 파일은 덮어쓸 수 없지만 이름은 바꿀 수 있습니다.
                File.Move(exe, oldFile);
                try
                {
                    File.Move(newFile, exe);
                }
                catch
                {
                    // 새 파일을 제자리에 못 놓았으면 원래대로 되돌립니다. 되돌리기에 실패해도 원래 오류를 그대로 알립니다.
                    try { File.Move(oldFile, exe); } catch { }
                    // Rethrowing sends control to the outer catch, which removes newFile and shows
                    // the failure dialog.
                    throw;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                // This tells the restarted process that it was launched by an update.
                psi.Arguments = UpdatedArg;
                psi.UseShellExecute = true;
                psi.WorkingDirectory = dir;
                try
                {
                    Process.Start(psi);
                }
                catch
                {
                    // 새 프로그램을 띄우지 못했으면 원래 파일로 되돌립니다. 되돌리기에 실패해도 원래 오류를 그대로 알립니다.
                    try { File.Replace(oldFile, exe, null); } catch { }
                    throw;
                }

                Mouse.OverrideCursor = null;
                // Shutdown happens only after the new process has started. The .old file stays
                // behind for the restarted copy to delete.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                TryDelete(newFile);
                // 실패했을 때도 받을 곳을 알려 줍니다 (인트라넷·회사망은 업데이트가 막히기 쉬움)
                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n" +
                        "홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
            }
            finally
            {
                _running = false;
            }
        }

        // ── 보조 ───────────────────────────────────────────

        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // Using |= adds TLS 1.2 without turning off protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // 주소 끝에 유일한 값을 붙여 캐시를 건너뜁니다.
                string url = LatestUrl + "?t=" + DateTime.UtcNow.Ticks;
                Task<byte[]> fetch;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache"; // 중간의 옛 캐시도 건너뜀
                    fetch = wc.DownloadDataTaskAsync(new Uri(url));
                    Task finished = await Task.WhenAny(fetch, Task.Delay(timeoutMs));
                    if (finished != fetch) { wc.CancelAsync(); return null; }
                    byte[] data = await fetch;
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        LatestInfo info = ser.ReadObject(ms) as LatestInfo;
                        // A reply without Version is treated as no answer. Callers then behave
                        // exactly as on a network failure.
                        return info != null && !string.IsNullOrEmpty(info.Version) ? info : null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>서버의 버전이 지금 프로그램의 버전보다 높은지 (예: 1.1.17 vs 1.1.18)</summary>
        public static bool IsNewer(string latest)
        {
            Version lv, cv;
            // 형식이 안 맞으면(예: "1.1.18-win7") 함부로 업데이트를 권하지 않습니다.
            if (!Version.TryParse(latest ?? "", out lv) || !Version.TryParse(AppInfo.Version, out cv))
                return false;
            // Version compares each part as a number, so 1.1.9 < 1.1.10, which a string comparison
            // gets wrong. A missing part counts as lower: 1.1 < 1.1.0.
            return lv > cv;
        }

        private static string CurrentExePath()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>버전 끝자리의 받침 유무에 맞춘 "~이/~가" 조사</summary>
        private static string IGa(string v)
        {
            char c = Last(v);
            // The choice depends only on the last character. For example, "1.1.17" ends in 7 and
            // gets "이", while "1.1.12" ends in 2 and gets "가".
            return "013678".IndexOf(c) >= 0 ? "이" : "가";   // 0,1,3,6,7,8 은 받침 있음
        }

        /// <summary>버전 끝자리에 맞춘 "~으로/~로" 조사</summary>
        private static string EuroRo(string v)
        {
            char c = Last(v);
            // For example, "1.1.13" gets "으로" and "1.1.18" gets "로".
            return "036".IndexOf(c) >= 0 ? "으로" : "로";   // 0,3,6 은 ㄹ 아닌 받침 있음
        }

        private static char Last(string v)
        {
            // An empty or null version is treated as ending in 0.
            return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1];
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
