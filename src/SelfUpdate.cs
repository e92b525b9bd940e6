/*
 * Decides from LauncherInfo whether the launcher should be replaced, downloads the new exe beside
 * the running one, verifies its MD5 and minimum size, and hands the swap to a generated batch
 * script. A true result from DownloadAndSwap means the script is already running, and the caller
 * must exit so the script can move the files. The Md5 helper here is also used by Patcher to hash
 * game files.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AionLauncher
{
    /// <summary>
    /// 런처 자기 갱신.
    ///
    /// Windows는 실행 중인 exe를 지우지도 덮어쓰지도 못하니, 교체하는 일을 exe 쪽이 아니라
    /// 배치 파일에 맡긴다. exe는 새 파일을 받아 두고 배치를 띄운 뒤 종료하며,
    /// 배치가 핸들이 풀릴 때까지 기다렸다가 옛 exe를 .old로 치우고 새 exe를 제자리에 두고 다시 띄운다.
    ///
    /// 받은 파일은 MD5를 대서 한 자라도 다르면 버린다.
    /// </summary>
    public static class SelfUpdate
    {
        public const string CurrentVersion = "1.2.0";

        public static bool NeedsUpdate(LauncherInfo li)
        {
            if (li == null) return false;
            if (string.IsNullOrEmpty(li.version) || string.IsNullOrEmpty(li.url)) return false;
            // The expected MD5 must be exactly 32 hex characters before any download is attempted.
            if (string.IsNullOrEmpty(li.md5) || !IsHex32(li.md5)) return false;

            Uri u;
            if (!Uri.TryCreate(li.url, UriKind.Absolute, out u)) return false;
            // Only https and file URLs are accepted.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeFile) return false;

            // Any version different from CurrentVersion triggers an update, including an older
            // one; " 1.1.9 " is trimmed and then differs from "1.2.0".
            return !string.Equals(li.version.Trim(), CurrentVersion, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsHex32(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
            {
                // Both upper-case and lower-case hex digits are accepted, because the comparison
                // against Md5's output ignores case.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        /// true면 교체 스크립트를 띄워 두었다 — 호출한 쪽은 즉시 종료해서 핸들을 놓아야 한다.
        public static bool DownloadAndSwap(LauncherInfo li, Action<string> log)
        {
            string exe = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(exe);
            // The new exe is staged beside the running one with a ".new" suffix.
            string tmp = exe + ".new";
            string bat = Path.Combine(dir, "_launcher_update.bat");
            try
            {
                // Removes any ".new" file left by an earlier attempt before downloading again.
                if (File.Exists(tmp)) File.Delete(tmp);
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
                catch { /* older runtimes: keep the defaults */ }

                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "AionLauncher/" + CurrentVersion);
                    wc.DownloadFile(new Uri(li.url), tmp);
                }

                string got = Md5(tmp);
                if (!string.Equals(got, li.md5, StringComparison.OrdinalIgnoreCase))
                {
                    log("[런처갱신] md5 불일치 — 받은 파일을 버린다 (기대 " + li.md5 + " / 실제 " + got + ")");
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
                // Even with a matching MD5, a file under 16 KiB is discarded.
                if (new FileInfo(tmp).Length < 16 * 1024)
                {
                    log("[런처갱신] 받은 파일이 너무 작다 (" + new FileInfo(tmp).Length + " bytes) — 버린다");
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
                log("[런처갱신] 받은 파일 확인 — md5 " + got + " 일치");

                WriteSwapScript(bat, exe, tmp);
                // Starts the script without a window or shell and returns without waiting for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = bat,
                    WorkingDirectory = dir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });

                log("[런처갱신] " + CurrentVersion + " -> " + li.version + " · 교체 후 다시 시작합니다");
                return true;
            }
            catch (Exception ex)
            {
                log("[런처갱신] 실패 — " + ex.Message);
                // Removes any partial download, but the result is still false.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// exe가 핸들을 놓을 때까지 기다렸다가 옛 exe를 .old로 치우고 새 exe를 대입한다.
        static void WriteSwapScript(string batPath, string exe, string tmp)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("@echo off");
            s.AppendLine("setlocal");
            s.AppendLine("set N=0");
            s.AppendLine(":wait");
            s.AppendLine("set /a N+=1");
            // Gives up after 60 tries; each ping with two echoes pauses about one second, so the
            // wait is roughly a minute.
            s.AppendLine("if %N% GTR 60 goto giveup");
            s.AppendLine("ping -n 2 -w 500 127.0.0.1 >nul");
            // Opening the exe for append succeeds only once no process holds it open, which means
            // the launcher has exited.
            s.AppendLine(@"2>nul (>>""" + exe + @""" call ) && goto ready");
            s.AppendLine("goto wait");
            s.AppendLine(":ready");
            s.AppendLine(@"move /y """ + exe + @""" """ + exe + @".old"" >nul 2>&1");
            s.AppendLine(@"move /y """ + tmp  + @""" """ + exe + @""" >nul 2>&1");
            // If the new exe did not land in place, the old one is moved back before giving up.
            s.AppendLine(@"if not exist """ + exe + @""" (");
            s.AppendLine(@"  move /y """ + exe + @".old"" """ + exe + @""" >nul 2>&1");
            s.AppendLine("  goto giveup");
            s.AppendLine(")");
            // The backup is deleted only after the swap succeeded.
            s.AppendLine(@"del """ + exe + @".old"" >nul 2>&1");
            s.AppendLine(@"start """" """ + exe + @"""");
            s.AppendLine("goto done");
            s.AppendLine(":giveup");
            // 교체를 못 했으면 옛 버전으로라도 다시 띄운다.
            s.AppendLine(@"start """" """ + exe + @"""");
            s.AppendLine(":done");
            // %~f0 is the script's own full path, so the script deletes itself on both paths.
            s.AppendLine(@"del ""%~f0"" >nul 2>&1");
            // Written in the system's default ANSI code page rather than UTF-8.
            File.WriteAllText(batPath, s.ToString(), Encoding.Default);
        }

        internal static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(32);
                // Produces 32 lower-case hex characters; callers compare it ignoring case.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
