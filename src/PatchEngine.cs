/*
 * Brings a game folder in line with a manifest in two steps, which must run in order: BuildPlan
 * sorts entries into missing, changed and obsolete files, then Apply deletes the obsolete ones and
 * downloads the rest. Each manifest file is checked cheapest-first: does it exist, does its size
 * match, and only then does its MD5 match (through VerifyCache when one is set). Each download
 * goes to a ".part" file beside the target and replaces the target only after its size and MD5 are
 * verified. Progress reaches the Progress and OnStats callbacks, and Cancel sets a flag that both
 * the per-file and per-chunk loops read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AionLauncher
{
    /// <summary>
    /// One instance is created per Apply call and updated in place, so OnStats receives the same
    /// object every time.
    /// </summary>
    public class PatchStats
    {
        /// <summary>
        /// DoneBytes includes bytes of the file currently downloading; a failed download subtracts
        /// them again.
        /// </summary>
        public long DoneBytes, TotalBytes;
        public int DoneFiles, TotalFiles;
        public double BytesPerSec, EtaSeconds;
        public string CurrentFile = "";
    }

    public class PatchPlan
    {
        public List<FileEntry> Missing = new List<FileEntry>();   // 없는 파일
        /// <summary>
        /// Files that exist locally but differ from the manifest in size or MD5.
        /// </summary>
        public List<FileEntry> Changed = new List<FileEntry>();
        /// <summary>
        /// Only relative paths that pass IsSafeRelPath and existed when the plan was built.
        /// </summary>
        public List<string> Obsolete = new List<string>();
        public long ObsoleteBytes;
        /// <summary>
        /// Sums manifest sizes of Missing and Changed, not local sizes; Apply uses it as the
        /// progress denominator.
        /// </summary>
        public long TotalBytes;
        public int Count { get { return Missing.Count + Changed.Count; } }
        /// <summary>
        /// Missing entries come first, then Changed, and Apply downloads in this order.
        /// </summary>
        public List<FileEntry> All()
        {
            List<FileEntry> all = new List<FileEntry>(Missing);
            all.AddRange(Changed);
            return all;
        }
    }

    /// <summary>게임 폴더를 매니페스트와 맞춘다: BuildPlan으로 다른 파일을 찾고 Apply로 받는다.</summary>
    public class Patcher
    {
        readonly string _root;
        /// <summary>
        /// Volatile so a Cancel call from another thread is seen by the download loops.
        /// </summary>
        volatile bool _cancel;

        public Action<string> Log;
        public VerifyCache Cache;
        public bool ForceFullVerify;               // 캐시를 믿지 않고 모두 다시 계산한다 (파일 검사 버튼)
        public Action<int, string> Progress;
        public Action<PatchStats> OnStats;
        public bool IsCancelled { get { return _cancel; } }

        public Patcher(string clientDir) { _root = Path.GetFullPath(clientDir); }

        public void Cancel() { _cancel = true; }

        /// <summary>루트 밖으로 나가지 않는 상대 경로인지: 비어 있지 않고, / \ 로 시작하지 않고,
        /// 드라이브나 콜론, ".." 조각, 경로에 못 쓰는 글자가 없어야 한다.</summary>
        public static bool IsSafeRelPath(string p)
        {
            // Examples: "data/a.pak" passes; "/x", "C:\x" (colon), "a/../b" (a ".." piece) and ""
            // fail.
            if (string.IsNullOrEmpty(p) || p[0] == '/' || p[0] == '\\') return false;
            foreach (char c in p)
                if (c < 32 || "\"<>|?*:".IndexOf(c) >= 0) return false;
            foreach (string part in p.Split('/', '\\'))
                if (part == "..") return false;
            return true;
        }

        internal static string LocalPath(string root, string rel)
        {
            // Both separator styles become the platform separator, so "data\sub/a.pak" maps to
            // root\data\sub\a.pak on Windows.
            return Path.Combine(root, rel.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        void Say(string msg) { if (Log != null) Log(msg); }
        void Report(int pct, string msg) { if (Progress != null) Progress(pct, msg); }

        public PatchPlan BuildPlan(Manifest m)
        {
            PatchPlan plan = new PatchPlan();
            // Counters restart so they describe this plan only.
            if (Cache != null) { Cache.Hits = 0; Cache.Misses = 0; }
            List<FileEntry> files = m.files ?? new List<FileEntry>();
            for (int i = 0; i < files.Count; i++)
            {
                FileEntry f = files[i];
                if (f == null) continue;
                if (!IsSafeRelPath(f.path)) { Say("[검사] 안전하지 않은 경로라 건너뜀 : " + f.path); continue; }
                // Maps the scan onto 5–94 percent: with 100 files, i=50 gives 5 + 4500/100 = 50.
                Report(5 + 90 * i / files.Count, string.Format("게임 파일을 확인하는 중... ({0}/{1})", i + 1, files.Count));
                string local = LocalPath(_root, f.path);
                FileInfo fi = new FileInfo(local);
                List<FileEntry> into = null;
                // A size mismatch is enough to mark a file changed, so only files with the
                // expected size are hashed.
                if (!fi.Exists) into = plan.Missing;
                else if (fi.Length != f.size) into = plan.Changed;
                else
                {
                    string md5 = Cache != null ? Cache.Md5(local, ForceFullVerify) : SelfUpdate.Md5(local);
                    if (!string.Equals(md5, f.md5, StringComparison.OrdinalIgnoreCase)) into = plan.Changed;
                }
                if (into == null) continue;
                into.Add(f);
                // Manifest size, because that is how many bytes will be downloaded.
                plan.TotalBytes += f.size;
            }
            // Unsafe or already-absent obsolete paths are skipped without logging; their size is
            // read from disk.
            if (m.obsolete != null)
                foreach (string o in m.obsolete)
                {
                    if (!IsSafeRelPath(o)) continue;
                    FileInfo fi = new FileInfo(LocalPath(_root, o));
                    if (!fi.Exists) continue;
                    plan.Obsolete.Add(o);
                    plan.ObsoleteBytes += fi.Length;
                }
            return plan;
        }

        /// <summary>옛 파일을 지우고 계획한 파일을 받는다. 모두 받았고 취소하지 않았을 때만 true.</summary>
        public bool Apply(Manifest m, PatchPlan plan)
        {
            // Delete failures are only logged and do not affect Apply's return value.
            foreach (string o in plan.Obsolete)
            {
                try { File.Delete(LocalPath(_root, o)); Say("[삭제] " + o); }
                catch (Exception e) { Say("[삭제 실패] " + o + " — " + e.Message); }
            }
            // Trailing slashes are trimmed so Fetch's "/" join yields exactly one slash; a null
            // base becomes empty.
            string baseUrl = (m.base_url ?? "").TrimEnd('/');
            List<FileEntry> all = plan.All();
            PatchStats st = new PatchStats();
            st.TotalBytes = plan.TotalBytes;
            st.TotalFiles = all.Count;
            Stopwatch sw = Stopwatch.StartNew();
            int failed = 0;
            foreach (FileEntry f in all)
            {
                if (_cancel) break;
                st.CurrentFile = f.path;
                if (Fetch(baseUrl, f, st, sw)) st.DoneFiles++;
                else if (!_cancel) failed++;
                // Forced report after each file so the final totals are shown despite throttling.
                Stats(st, sw, true);
            }
            if (_cancel) Say(string.Format("[패치] 취소 — {0}/{1}개 받음", st.DoneFiles, st.TotalFiles));
            else Say(string.Format("[패치] 끝 — 받음 {0} · 실패 {1}", st.DoneFiles, failed));
            return failed == 0 && !_cancel;
        }

        // 한 파일: 옆의 임시 파일로 조각씩 받고 크기와 md5가 맞으면 바꿔 끼운다
        bool Fetch(string baseUrl, FileEntry f, PatchStats st, Stopwatch sw)
        {
            // An entry's url overrides its path for downloading only; the file is still saved
            // under path.
            string rel = string.IsNullOrEmpty(f.url) ? f.path : f.url;
            string target = LocalPath(_root, f.path);
            string tmp = target + ".part";
            // Saved so a failed or cancelled download can roll DoneBytes back.
            long before = st.DoneBytes;
            try
            {
                if (!IsSafeRelPath(rel)) throw new InvalidOperationException("안전하지 않은 경로 : " + rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                WebRequest req = WebRequest.Create(new Uri(baseUrl + "/" + rel.Replace('\\', '/')));
                using (WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(tmp))
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    // Cancel is checked before each 64 KiB read; the loop exits leaving a partial
                    // file, which the throw below sends to the catch for deletion.
                    while (!_cancel && (n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        st.DoneBytes += n;
                        Stats(st, sw, false);
                    }
                }
                if (_cancel) throw new OperationCanceledException("취소");
                long len = new FileInfo(tmp).Length;
                // Size is compared before hashing, so a wrong-length file is rejected without
                // computing an MD5.
                if (len != f.size) throw new InvalidDataException(string.Format("크기 불일치 (기대 {0} / 실제 {1})", f.size, len));
                string md5 = SelfUpdate.Md5(tmp);
                if (!string.Equals(md5, f.md5, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("md5 불일치 (기대 " + f.md5 + " / 실제 " + md5 + ")");
                // File.Move throws when the destination exists, so the old file is removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
                // Records the verified hash for the target so a later BuildPlan can use the cache.
                if (Cache != null) Cache.Put(target, md5);
                Say("[받음] " + f.path);
                return true;
            }
            catch (Exception e)
            {
                if (!_cancel) Say("[받기 실패] " + f.path + " — " + e.Message);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Removes this file's partial bytes from the total.
                st.DoneBytes = before;
                return false;
            }
        }

        /// <summary>
        /// Stopwatch time in milliseconds of the last report; used only for throttling.
        /// </summary>
        long _lastStats;

        // 진행률과 실측 속도를 알린다 (조각마다 부르면 화면이 밀리니 0.2초에 한 번)
        void Stats(PatchStats st, Stopwatch sw, bool now)
        {
            long ms = sw.ElapsedMilliseconds;
            // Unforced calls within 200 ms are dropped: after a report at 1000 ms, a call at 1150
            // is skipped and one at 1210 reports.
            if (!now && ms - _lastStats < 200) return;
            _lastStats = ms;
            // The 1 ms floor avoids dividing by zero right after start.
            double sec = Math.Max(0.001, ms / 1000.0);
            st.BytesPerSec = st.DoneBytes / sec;
            // Example: 10 MB done in 5 s gives 2 MB/s; with 30 MB total, the remaining 20 MB give
            // an ETA of 10 s.
            st.EtaSeconds = st.BytesPerSec > 0 ? (st.TotalBytes - st.DoneBytes) / st.BytesPerSec : 0;
            // With no bytes planned, progress shows 100; 15 of 60 bytes gives 25.
            int pct = st.TotalBytes > 0 ? (int)(st.DoneBytes * 100 / st.TotalBytes) : 100;
            // DoneFiles+1 names the file in progress, capped so that after the last file it reads
            // n/n rather than n+1/n.
            Report(pct, string.Format("받는 중 {0}/{1} · {2}", Math.Min(st.DoneFiles + 1, st.TotalFiles), st.TotalFiles, st.CurrentFile));
            if (OnStats != null) OnStats(st);
        }
    }
}
