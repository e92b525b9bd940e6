/*
 * Checks the two steps of SelfUpdate. NeedsUpdate must accept only a different, non-blank version
 * with an https or file URL and a 32-digit hex md5. DownloadAndSwap must reject a download whose
 * hash differs, report it through the log callback and leave no .new file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using AionLauncher;
using Xunit;

public class SelfUpdateTests
{
    static LauncherInfo Info(string version, string url, string md5)
    {
        LauncherInfo li = new LauncherInfo();
        li.version = version; li.url = url; li.md5 = md5;
        return li;
    }

    /// <summary>
    /// Thirty-two hex digits in mixed case, so the md5 check must ignore letter case.
    /// </summary>
    const string Md5 = "0123456789abcdef0123456789ABCDEF";

    [Fact]
    public void NeedsUpdate_only_for_another_version_with_a_checkable_file()
    {
        Assert.True(SelfUpdate.NeedsUpdate(Info("1.3.0", "https://example.invalid/l.exe", Md5)));
        Assert.True(SelfUpdate.NeedsUpdate(Info("1.3.0", "file:///tmp/l.exe", Md5)));
        // Versions are compared after trimming, so the current version padded with spaces is not
        // an update.
        Assert.False(SelfUpdate.NeedsUpdate(Info(" " + SelfUpdate.CurrentVersion + " ", "https://example.invalid/l.exe", Md5)));
        // Plain http and a bare relative file name are both refused as download locations.
        Assert.False(SelfUpdate.NeedsUpdate(Info("1.3.0", "http://example.invalid/l.exe", Md5)));
        Assert.False(SelfUpdate.NeedsUpdate(Info("1.3.0", "l.exe", Md5)));
        // An md5 that is too short, or one with a non-hex letter, fails the check.
        Assert.False(SelfUpdate.NeedsUpdate(Info("1.3.0", "https://example.invalid/l.exe", "0123")));
        Assert.False(SelfUpdate.NeedsUpdate(Info("1.3.0", "https://example.invalid/l.exe", Md5.Replace('0', 'g'))));
        Assert.False(SelfUpdate.NeedsUpdate(Info("", "https://example.invalid/l.exe", Md5)));
        Assert.False(SelfUpdate.NeedsUpdate(null));
    }

    [Fact]
    public void DownloadAndSwap_throws_away_a_file_whose_md5_differs()
    {
        string dir = TestFiles.NewDir();
        try
        {
            // The 20000-character file is not expected to match the fixed md5, so the swap must be
            // abandoned.
            string file = TestFiles.Write(dir, "Launcher.exe", new string('L', 20000));
            List<string> log = new List<string>();
            Assert.False(SelfUpdate.DownloadAndSwap(Info("1.3.0", TestFiles.Url(file), Md5), delegate(string s) { log.Add(s); }));
            // The log callback receives the mismatch message.
            Assert.Contains("불일치", string.Join("\n", log));
            Assert.False(File.Exists(Application.ExecutablePath + ".new"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
