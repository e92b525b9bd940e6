/*
 * Stores the launcher's chosen UI color as key = value lines in a small text file under
 * Config.AppDir(). Each load call runs Read again, which parses the whole file into lowercase keys
 * with integer values; the two loaders check ranges on top of that. SaveUiColor rewrites the file
 * with all three keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AionLauncher
{
    /// <summary>사용자 간이 선호 설정 파일. 현재는 UI 색상(ui_color, ui_hue, ui_sat)만 저장한다.
    /// 경로는 Config.AppDir() 아래이고, 한 줄에 `키 = 값`.</summary>
    public static class UserPrefs
    {
        private const string FileName = "launcher_user.cfg";

        private static string PathOf()
        {
            return Path.Combine(Config.AppDir(), FileName);
        }

        /// <summary>파일을 읽는다. 없거나 읽기 실패면 빈 결과.</summary>
        private static Dictionary<string, int> Read()
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            try
            {
                string path = PathOf();
                if (!File.Exists(path)) return map;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // Blank lines and # comments are skipped. So are lines with no key before '=' and
                // lines whose value is not an integer. A repeated key keeps its last value, e.g.
                // "UI_Color = 3" followed by "ui_color=5" gives ui_color 5.
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    int val;
                    if (int.TryParse(line.Substring(eq + 1).Trim(), out val))
                        map[key] = val;
                }
            }
            catch { }
            // Any error returns whatever was collected so far, which is empty when opening or
            // reading the file fails.
            return map;
        }

        /// <summary>저장된 UI 색상 id. 없거나 값이 이상하면 0(원래 그대로)을 준다.</summary>
        public static int LoadUiColor()
        {
            int id;
            // Accepts 0 to 99; a missing or out-of-range value gives 0.
            return Read().TryGetValue("ui_color", out id) && id >= 0 && id <= 99 ? id : 0;
        }

        /// <summary>저장된 색 조정값. 색을 하나도 안 골랐으면 false(원래 그대로). 있으면 hue(0~359)와 sat(0~200)을 준다.</summary>
        public static bool LoadTint(out int hue, out int sat)
        {
            // These defaults mean no tint. On a false result hue and sat may hold partly read or
            // out-of-range values, e.g. ui_hue = 400 returns false with hue 400, so they are
            // usable only when true is returned.
            hue = 0; sat = 100;
            Dictionary<string, int> m = Read();
            int id;
            // Id 0 is the untinted default, so a saved 0 loads as no tint. PreviewForm reports
            // that entry with hue 0 and sat 100.
            if (!m.TryGetValue("ui_color", out id) || id < 1 || id > 99) return false;
            if (!m.TryGetValue("ui_hue", out hue) || hue < 0 || hue > 359) return false;
            if (!m.TryGetValue("ui_sat", out sat) || sat < 0 || sat > 200) return false;
            return true;
        }

        /// <summary>id와 조정값(hue/sat)을 저장한다.</summary>
        public static bool SaveUiColor(int id, int hue, int sat)
        {
            try
            {
                string body = "# 런처에서 고른 값. 지우면 기본으로 돌아간다.\r\nui_color = " + id +
                              "\r\nui_hue = " + hue + "\r\nui_sat = " + sat + "\r\n";
                // Replaces the whole file, so any other keys in it are dropped. The text is
                // written as UTF-8 without a byte order mark.
                File.WriteAllText(PathOf(), body, new UTF8Encoding(false));
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("[UI 색상] 선택 저장 실패 — " + e.Message);
                return false;
            }
        }
    }
}
