using System;
using System.IO;
using AionLauncher;
using Xunit;

public class ConfigTests : IDisposable
{
    public void Dispose() { TestFiles.Clean(); }

    static string AppDirPath() { return Path.GetFullPath(Config.AppDir()).TrimEnd(Path.DirectorySeparatorChar); }

    [Fact]
    public void Reads_each_key()
    {
        TestFiles.WriteConfig("# 주석\r\n CLIENT_DIR = game \r\nmanifest_url = file:///srv/manifest.json\r\nverify_on_start = 0\r\n");
        Config c = Config.Load();
        Assert.Equal(Path.GetFullPath(Path.Combine(Config.AppDir(), "game")), c.ResolveClientDir());
        Assert.Equal("file:///srv/manifest.json", c.ManifestUrl);
        Assert.False(c.VerifyOnStart);
    }

    [Fact]
    public void Missing_file_or_key_gives_defaults()
    {
        TestFiles.Clean();
        Config none = Config.Load();
        Assert.Equal(AppDirPath(), none.ResolveClientDir().TrimEnd(Path.DirectorySeparatorChar));
        Assert.Equal("", none.ManifestUrl);
        Assert.True(none.VerifyOnStart);

        TestFiles.WriteConfig("manifest_url = https://example.invalid/m.json\r\nverify_on_start = maybe\r\n");
        Config some = Config.Load();
        Assert.Equal(AppDirPath(), some.ResolveClientDir().TrimEnd(Path.DirectorySeparatorChar));
        Assert.Equal("https://example.invalid/m.json", some.ManifestUrl);
        Assert.True(some.VerifyOnStart);
    }
}
