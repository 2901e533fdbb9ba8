/*
 * StepResult carries one step's outcome and formats it as a status word (dry run, success or
 * failure), the step name, and the outcome text. RunLog collects timestamped lines in memory and
 * rewrites the whole buffer to a per-run text file after every Add, so the file stays complete
 * even if the program stops mid-run.
 */
using System;
using System.IO;
using System.Text;

namespace GalleRex
{
    // ---- 단계 하나의 결과 ----------------------------------------------------
    public class StepResult
    {
        public string Name;
        public bool Ok;
        public string Outcome;
        public string Command;
        public TimeSpan Elapsed;
        public bool Dry;
        public override string ToString()
        {
            return (Dry ? "시험" : (Ok ? "성공" : "실패")) + "  ·  " + Name + "\n" + Outcome;
        }
    }

    // ---- 작업 기록 -----------------------------------------------------------
    // 작업 과정을 시각과 함께 글 파일로 남긴다.
    public class RunLog
    {
        public static string LogDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"); } }
        public string FilePath { get; private set; }
        private readonly StringBuilder _sb = new StringBuilder();

        public RunLog(bool dryRun)
        {
            string dir = LogDir;
            try
            {
                Directory.CreateDirectory(dir);
                // 30일 지난 작업 기록은 지운다
                foreach (string f in Directory.GetFiles(dir, "삭제기록_*.txt"))
                {
                    // Files last written more than 30 days ago are deleted, and a file that cannot
                    // be checked or removed is skipped.
                    try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f); } catch { }
                }
                // The file name carries the start time to the second, plus a suffix for dry runs.
                FilePath = Path.Combine(dir, "삭제기록_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (dryRun ? "_시험" : "") + ".txt");
            }
            catch { FilePath = null; }   // 기록을 남기지 못했다고 해서 완전 삭제가 멈추지는 않는다.
            Add("한글 완전 삭제 v" + AppInfo.Version + (dryRun ? "  [시험: 실제로 지우지 않음]" : ""));
            Add("PC: " + Environment.MachineName + "  사용자: " + Environment.UserName);
        }

        public void Add(string line)
        {
            _sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            // Without a file path, lines still accumulate in memory but nothing is written.
            if (FilePath == null) return;
            // UTF8Encoding(true) writes a byte order mark, and write failures are ignored.
            try { File.WriteAllText(FilePath, _sb.ToString(), new UTF8Encoding(true)); }
            catch { }
        }
    }
}
