/*
 * Unit tests for Patcher, which compares a manifest with a client folder, builds a PatchPlan of
 * missing, changed and obsolete files, and applies that plan by downloading from file URLs under
 * base_url. The tests cover a full plan-and-apply pass, refusal of unsafe relative paths, an md5
 * mismatch, cancelling between files, and the VerifyCache that lets BuildPlan skip hashing
 * unchanged files. Each instance works in its own server and client folders, which are deleted in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AionLauncher;
using Xunit;

public class PatcherTests : IDisposable
{
    readonly string _server = TestFiles.NewDir(), _client = TestFiles.NewDir();

    public void Dispose()
    {
        Directory.Delete(_server, true);
        Directory.Delete(_client, true);
    }

    Manifest Serve(params FileEntry[] files)
    {
        Manifest m = new Manifest();
        // base_url is the server folder as a file URI with a trailing slash, against which entry
        // paths or urls are fetched.
        m.base_url = TestFiles.Url(_server) + "/";
        m.files = new List<FileEntry>(files);
        return m;
    }

    string Client(string rel) { return Path.Combine(_client, rel); }

    [Fact]
    public void Plans_and_patches_a_client_folder_from_a_file_base_url()
    {
        // Sets up the client with one stale file, one matching file, one leftover and one missing
        // file.
        TestFiles.Write(_server, "data/new.pak", "새 파일");
        TestFiles.Write(_server, "data/changed.pak", "바뀐 내용 (서버)");
        TestFiles.Write(_server, "cdn/same.pak", "같은 내용");
        TestFiles.Write(_client, "data/changed.pak", "옛 내용");
        TestFiles.Write(_client, "data/same.pak", "같은 내용");
        TestFiles.Write(_client, "old/legacy.dat", "지울 파일");
        // same.pak is served from cdn/same.pak through its url but keeps data/same.pak as its
        // client path; its content matches, so it lands in no list.
        Manifest m = Serve(TestFiles.Entry(_server, "data/new.pak", null), TestFiles.Entry(_server, "data/changed.pak", null),
                           TestFiles.Entry(_server, "data/same.pak", "cdn/same.pak"));
        // Only legacy.dat reaches Obsolete: the entry absent on the client is dropped, and
        // ../outside.dat is refused as unsafe.
        m.obsolete = new List<string> { "old/legacy.dat", "old/never-there.dat", "../outside.dat" };

        Patcher p = new Patcher(_client);
        PatchPlan plan = p.BuildPlan(m);
        Assert.Equal(new[] { "data/new.pak" }, plan.Missing.ConvertAll(delegate(FileEntry e) { return e.path; }));
        Assert.Equal(new[] { "data/changed.pak" }, plan.Changed.ConvertAll(delegate(FileEntry e) { return e.path; }));
        Assert.Equal(new[] { "old/legacy.dat" }, plan.Obsolete);
        // TotalBytes counts only downloads, new.pak plus changed.pak, and not the matching or
        // obsolete files.
        Assert.Equal(m.files[0].size + m.files[1].size, plan.TotalBytes);

        List<PatchStats> stats = new List<PatchStats>();
        // OnStats collects every progress report; the last report must show both downloads and
        // every planned byte.
        p.OnStats = delegate(PatchStats s) { stats.Add(s); };
        Assert.True(p.Apply(m, plan));
        Assert.Equal("새 파일", File.ReadAllText(Client("data/new.pak")));
        Assert.Equal("바뀐 내용 (서버)", File.ReadAllText(Client("data/changed.pak")));
        Assert.False(File.Exists(Client("old/legacy.dat")));
        PatchStats last = stats[stats.Count - 1];
        Assert.Equal(2, last.DoneFiles);
        Assert.Equal(plan.TotalBytes, last.DoneBytes);
        // A fresh plan on the patched folder is empty, so after Apply nothing is missing, changed
        // or obsolete.
        Assert.Equal(0, new Patcher(_client).BuildPlan(m).Count);
    }

    [Fact]
    public void Unsafe_paths_are_refused()
    {
        // Refused: null, empty, rooted paths with either slash, a drive letter, climbing above the
        // root with .. in either slash style, and colon, pipe, question mark or tab inside a name.
        foreach (string bad in new[] { null, "", "/etc/passwd", "\\x.pak", "C:\\x.pak", "a/../../b", "..\\b", "a:b", "a|b", "a?b", "a\tb" })
            Assert.False(Patcher.IsSafeRelPath(bad), bad);
        // Allowed: backslash separators, names that only begin with two dots, and a leading ./
        // that stays inside the root.
        foreach (string good in new[] { "a.pak", "data/x.pak", "data\\x.pak", "..dots/x", "./x" })
            Assert.True(Patcher.IsSafeRelPath(good), good);

        TestFiles.Write(_server, "x.pak", "x");
        FileEntry escape = TestFiles.Entry(_server, "x.pak", null);
        // An entry whose path leaves the client folder is dropped from the plan entirely, even
        // though its md5 and size come from a real file.
        escape.path = "../escape.pak";
        Assert.Equal(0, new Patcher(_client).BuildPlan(Serve(escape)).Count);
    }

    [Fact]
    public void A_wrong_md5_keeps_the_old_file_and_fails()
    {
        TestFiles.Write(_server, "a.pak", "서버 파일");
        TestFiles.Write(_client, "a.pak", "옛 파일");
        FileEntry e = TestFiles.Entry(_server, "a.pak", null);
        // Replacing the md5 that Entry computed means the downloaded bytes cannot pass
        // verification.
        e.md5 = "00000000000000000000000000000000";
        Manifest m = Serve(e);
        Patcher p = new Patcher(_client);
        // A failed file makes Apply return false without marking the patcher as cancelled.
        Assert.False(p.Apply(m, p.BuildPlan(m)));
        Assert.False(p.IsCancelled);
        Assert.Equal("옛 파일", File.ReadAllText(Client("a.pak")));
        // The old file survives, and no *.part file is left at the top of the client folder.
        Assert.Empty(Directory.GetFiles(_client, "*.part"));
    }

    [Fact]
    public void Cancel_stops_and_keeps_the_finished_files()
    {
        TestFiles.Write(_server, "1.pak", "첫 파일");
        // 2.pak is the larger file; the callback below cancels as soon as a report shows one file
        // done.
        TestFiles.Write(_server, "2.pak", new string('x', 300000));
        Manifest m = Serve(TestFiles.Entry(_server, "1.pak", null), TestFiles.Entry(_server, "2.pak", null));
        Patcher p = new Patcher(_client);
        // OnStats is invoked from within Apply, so Cancel lands while the transfer is still
        // running.
        p.OnStats = delegate(PatchStats s) { if (s.DoneFiles == 1) p.Cancel(); };
        Assert.False(p.Apply(m, p.BuildPlan(m)));
        Assert.True(p.IsCancelled);
        Assert.Equal("첫 파일", File.ReadAllText(Client("1.pak")));
        // The client folder holds exactly 1.pak, so no partial copy of the second file is left
        // behind.
        Assert.Equal(new[] { Client("1.pak") }, Directory.GetFiles(_client));
        // The next plan still has one file to fetch, the one that was cancelled.
        Assert.Equal(1, new Patcher(_client).BuildPlan(m).Count);
    }

    [Fact]
    public void Cache_hit_skips_hashing_and_a_changed_file_is_hashed_again()
    {
        // Both client files already match the server; the cache file sits in the server folder, so
        // Dispose removes it.
        TestFiles.Write(_server, "a.pak", "aaaa");
        TestFiles.Write(_server, "b.pak", "bbbb");
        TestFiles.Write(_client, "a.pak", "aaaa");
        string b = TestFiles.Write(_client, "b.pak", "bbbb");
        Manifest m = Serve(TestFiles.Entry(_server, "a.pak", null), TestFiles.Entry(_server, "b.pak", null));
        string cachePath = Path.Combine(_server, "cache.txt");
        Patcher p = new Patcher(_client);
        p.Cache = new VerifyCache(cachePath);
        p.BuildPlan(m);
        // A new, empty cache has no entries, so both files are hashed, giving two misses.
        Assert.Equal(0, p.Cache.Hits);
        Assert.Equal(2, p.Cache.Misses);
        p.Cache.Save();

        p.Cache = new VerifyCache(cachePath);
        p.Cache.Load();
        // A cache reloaded from disk recognises both files without hashing them, so the plan is
        // empty with two hits.
        Assert.Equal(0, p.BuildPlan(m).Count);
        Assert.Equal(2, p.Cache.Hits);

        File.WriteAllText(b, "BBBB");                                  // 크기는 같고 시각과 내용이 바뀐다
        // Moving the write time a minute ahead makes the file's stamp differ from the cached one,
        // since the size stayed the same.
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddMinutes(1));
        PatchPlan plan = p.BuildPlan(m);
        Assert.Equal("b.pak", plan.Changed[0].path);
        // The counters read 1 and 1 after the earlier two hits, so Hits and Misses cover a single
        // BuildPlan call: a.pak hit, b.pak rehashed.
        Assert.Equal(1, p.Cache.Hits);
        Assert.Equal(1, p.Cache.Misses);

        // ForceFullVerify bypasses the cache, so both files are hashed again.
        p.ForceFullVerify = true;
        p.BuildPlan(m);
        Assert.Equal(0, p.Cache.Hits);
        Assert.Equal(2, p.Cache.Misses);
    }
}
