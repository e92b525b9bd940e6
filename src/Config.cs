using System;
using System.IO;
using System.Text;

namespace AionLauncher
{
    /// <summary>런처 설정 파일 launcher.cfg. 실행 파일 폴더에 있고, 한 줄에 `키 = 값`, #은 주석.
    /// client_dir(실행 폴더 기준, 기본 "."), manifest_url(http, https, file), verify_on_start(1/0, 기본 1).</summary>
    public class Config
    {
        public string ClientDir = ".";
        public string ManifestUrl = "";
        public bool VerifyOnStart = true;

        public static string AppDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;      // 실행 파일 폴더
        }

        public static string ConfigPath()
        {
            return Path.Combine(AppDir(), "launcher.cfg");
        }

        /// <summary>파일이 없거나 키가 빠지면 그 값은 기본값으로 둔다.</summary>
        public static Config Load()
        {
            Config c = new Config();
            string path = ConfigPath();
            if (!File.Exists(path)) return c;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                if (key == "client_dir" && val.Length > 0) c.ClientDir = val;
                else if (key == "manifest_url") c.ManifestUrl = val;
                else if (key == "verify_on_start" && (val == "0" || val == "1")) c.VerifyOnStart = val == "1";
            }
            return c;
        }

        /// <summary>게임 폴더의 전체 경로.</summary>
        public string ResolveClientDir()
        {
            return Path.GetFullPath(Path.Combine(AppDir(), ClientDir));
        }
    }
}
