using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AionLauncher
{
    /// <summary>파일 검사 캐시: 파일마다 md5를 크기와 수정 시각과 함께 둔다. 둘 중 하나라도 다르면 다시 계산한다.
    /// 한 줄에 한 파일 (md5, 크기, 수정 시각 tick, 전체 경로를 탭으로 나눈다).</summary>
    public class VerifyCache
    {
        class Item { public string Md5; public long Size, Ticks; }

        readonly string _path;
        readonly Dictionary<string, Item> _map = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        public int Hits, Misses;

        public VerifyCache(string path) { _path = path; }

        public static string DefaultPath()
        {
            return Path.Combine(Config.AppDir(), "verify_cache.txt");
        }

        public void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    string[] p = line.Split(new char[] { '\t' }, 4);
                    Item it = new Item();
                    if (p.Length == 4 && long.TryParse(p[1], out it.Size) && long.TryParse(p[2], out it.Ticks))
                    {
                        it.Md5 = p[0];
                        _map[p[3]] = it;
                    }
                }
            }
            catch (Exception e) { Logger.Write("[검사 캐시] 읽기 실패 — " + e.Message); }
        }

        public void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                lock (_map)
                    foreach (KeyValuePair<string, Item> kv in _map)
                        sb.Append(kv.Value.Md5).Append('\t').Append(kv.Value.Size).Append('\t')
                          .Append(kv.Value.Ticks).Append('\t').Append(kv.Key).Append("\r\n");
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e) { Logger.Write("[검사 캐시] 저장 실패 — " + e.Message); }
        }

        /// <summary>파일의 md5. 크기와 수정 시각이 캐시와 같으면 읽지 않고 캐시 값을 준다 (force면 늘 계산).</summary>
        public string Md5(string file, bool force)
        {
            FileInfo fi = new FileInfo(file);
            Item it;
            lock (_map)
                if (!force && _map.TryGetValue(fi.FullName, out it) && it.Size == fi.Length && it.Ticks == fi.LastWriteTimeUtc.Ticks)
                {
                    Hits++;
                    return it.Md5;
                }
            Misses++;
            string md5 = SelfUpdate.Md5(file);
            Put(file, md5);
            return md5;
        }

        /// <summary>방금 계산했거나 받은 파일의 md5를 기록한다.</summary>
        public void Put(string file, string md5)
        {
            FileInfo fi = new FileInfo(file);
            Item it = new Item();
            it.Md5 = md5; it.Size = fi.Length; it.Ticks = fi.LastWriteTimeUtc.Ticks;
            lock (_map) _map[fi.FullName] = it;
        }
    }
}
