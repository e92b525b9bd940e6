using System;
using System.IO;
using System.Text;

namespace AionLauncher
{
    /// <summary>실행 폴더의 logs 아래 날짜별 파일에 한 줄씩 남긴다. 어느 스레드에서 불러도 되고 예외를 내지 않는다.</summary>
    public static class Logger
    {
        const int KeepDays = 14;      // 이보다 오래된 로그는 Prune이 지운다
        static readonly object _lock = new object();

        static string Dir()
        {
            return Path.Combine(Config.AppDir(), "logs");
        }

        public static void Write(string msg)
        {
            try
            {
                lock (_lock)
                {
                    DateTime now = DateTime.Now;
                    Directory.CreateDirectory(Dir());
                    File.AppendAllText(Path.Combine(Dir(), "launcher_" + now.ToString("yyyyMMdd") + ".log"),
                        now.ToString("HH:mm:ss.fff") + "  " + msg + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void Section(string title)
        {
            Write("==================== " + title + " ====================");
        }

        public static void Prune()
        {
            try
            {
                if (!Directory.Exists(Dir())) return;
                DateTime limit = DateTime.Now.AddDays(-KeepDays);
                foreach (string f in Directory.GetFiles(Dir(), "launcher_*.log"))
                    if (File.GetLastWriteTime(f) < limit) File.Delete(f);
            }
            catch { }
        }
    }
}
