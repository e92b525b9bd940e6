/*
 * Drives the launcher's main window from start to finish. Each test writes a manifest into a
 * temporary server folder and points launcher.cfg at it through file URLs. It then starts a
 * MainForm on its own UI thread through TestFiles.Run and polls the window's controls until the
 * expected state appears. The tests cover brand and notice display, server reachability, starting
 * a script through the relay with a token, patching ui.pak after a colour change, and the accent
 * tint read from saved preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AionLauncher;
using Xunit;

public class MainFormTests : IDisposable
{
    /// <summary>
    /// Each test instance gets fresh temporary folders: _server is the download side, reached only
    /// through file URLs, and _client is the game folder the launcher patches.
    /// </summary>
    readonly string _server = TestFiles.NewDir(), _client = TestFiles.NewDir();

    public void Dispose()
    {
        // Clean removes the config and verify cache from the app folder, which every test shares,
        // so the next test does not inherit this one's settings.
        TestFiles.Clean();
        Directory.Delete(_server, true);
        Directory.Delete(_client, true);
    }

    /// <summary>
    /// Serializes the manifest as manifest.json in the server folder and writes a config naming the
    /// client folder and that manifest. It then shows the window on a separate STA thread.
    /// ColorChangedAtStart is set inside the factory, so it is in place before Application.Run
    /// shows the form.
    /// </summary>
    MainForm Start(Manifest m, bool colorChanged)
    {
        File.WriteAllText(Path.Combine(_server, "manifest.json"), new JavaScriptSerializer().Serialize(m));
        // The manifest URL is the server folder's file URI with /manifest.json appended;
        // verify_on_start = 0 keeps the launcher from verifying the client folder at start.
        TestFiles.WriteConfig(string.Format("client_dir = {0}\r\nmanifest_url = {1}/manifest.json\r\nverify_on_start = 0\r\n",
            _client, TestFiles.Url(_server)));
        return TestFiles.Run(delegate
        {
            MainForm f = new MainForm();
            f.ColorChangedAtStart = colorChanged;
            return f;
        });
    }

    [Fact]
    public void Window_shows_the_manifest_brand_and_notice()
    {
        Manifest m = new Manifest();
        m.version = "7";
        m.notice = "오늘 점검 없음";
        m.brand = new BrandInfo();
        m.brand.name = "TEST REALM";
        m.brand.title = "TEST REALM 런처";
        TcpListener server = TestFiles.Open(0);                        // 접속만 받아 주는 게임 서버
        m.server = new ServerInfo();
        // The listener was opened on port 0, so PortOf reads back the port the OS actually chose
        // and the manifest points at it.
        m.server.host = "127.0.0.1"; m.server.port = TestFiles.PortOf(server);
        try
        {
            MainForm f = Start(m, false);
            // Polls on the UI thread for up to 10 s until the window title equals brand.title.
            Assert.True(TestFiles.WaitFor(f, delegate { return f.Text == "TEST REALM 런처"; }, 10000));
            // A timeout of 0 checks about once, so the brand name label and the notice label must
            // already exist once the title has been set.
            Assert.True(TestFiles.WaitFor(f, delegate
            {
                return TestFiles.Find<Label>(f, "TEST REALM") != null && TestFiles.Find<Label>(f, "오늘 점검 없음") != null;
            }, 0));
            // The status text appears only after the launcher reaches the listener; the test never
            // calls Accept, but a started TcpListener completes the connection in its backlog.
            Assert.True(TestFiles.WaitFor(f, delegate { return TestFiles.Find<Label>(f, "서버 정상") != null; }, 10000));
            TestFiles.Close(f);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Play_runs_the_game_through_the_relay_with_the_token_and_stops_it_after()
    {
        TcpListener server = TestFiles.Open(0);
        // FreePort returns a port that was free a moment ago, for the relay to bind as its listen
        // port.
        int listen = TestFiles.FreePort();
        // The script writes its arguments to args.txt in its working directory and keeps running
        // for 3 s. The test later reads bin/args.txt, so the game must be started with bin as its
        // working directory.
        string script = TestFiles.Write(_client, "bin/game.sh", "#!/bin/sh\necho \"$@\" > args.txt\nsleep 3\n");
        // chmod makes the script executable, which ties this test to a Unix-like host.
        Process.Start("chmod", "+x " + script).WaitForExit();
        Manifest m = new Manifest();
        m.version = "7";
        m.game = new GameInfo();
        m.game.exe = "bin/game.sh"; m.game.args = "-ip {ip} -port {port}";
        m.relay = new RelayInfo();
        m.relay.enabled = true;
        RelayMap map = new RelayMap();
        // One mapping: the relay listens on listen and forwards to the test server's port.
        map.listen = listen; map.target_port = TestFiles.PortOf(server);
        m.relay.maps = new List<RelayMap> { map };
        m.token = new TokenInfo();
        m.token.enabled = true;
        // The token URL is a file in the server folder holding tok-123 followed by a newline.
        m.token.url = TestFiles.Url(TestFiles.Write(_server, "token.txt", "tok-123\n"));
        try
        {
            MainForm f = Start(m, false);
            FlatBtn play = null;
            // The button is captured here for the click and the later checks; the wait passes once
            // the launcher enables it.
            Assert.True(TestFiles.WaitFor(f, delegate
            {
                play = TestFiles.Find<FlatBtn>(f, "게임 시작");
                return play.Enabled;
            }, 10000));
            // Click raises OnClick on the UI thread through reflection, as a real click would.
            TestFiles.Click(f, play);

            string args = Path.Combine(_client, "bin/args.txt");
            // Waiting for the trailing newline makes sure echo has finished writing before the
            // file is read.
            Assert.True(TestFiles.WaitFor(f, delegate { return File.Exists(args) && File.ReadAllText(args).EndsWith("\n"); }, 5000));
            Assert.Equal("-ip 127.0.0.1 -port " + listen, File.ReadAllText(args).Trim());
            // Connecting as the game to the relay port makes the relay open an upstream connection
            // to the server, and the first line the server receives is the token.
            using (TcpClient game = new TcpClient("127.0.0.1", listen))
            using (TcpClient up = server.AcceptTcpClient())
            {
                // With a 5 s timeout, ReadLine throws instead of hanging if the token never
                // arrives.
                up.ReceiveTimeout = 5000;
                Assert.Equal("tok-123", new StreamReader(up.GetStream()).ReadLine());
            }

            // 스크립트가 끝나면 릴레이가 멈추고 다시 시작할 수 있다 (그 뒤라야 닫을 때 묻지 않는다)
            Assert.True(TestFiles.WaitFor(f, delegate { return play.Text == "게임 시작" && play.Enabled; }, 10000));
            // Binding the relay port again and releasing it shows that the relay freed the port;
            // Open throws if the port is still in use.
            TestFiles.Open(listen).Stop();
            TestFiles.Close(f);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Saved_colour_patches_its_ui_pak_after_the_restart()
    {
        // Server and client start with the same ui.pak, so only the colour patch can change the
        // client's copy.
        TestFiles.Write(_server, "textures/ui/ui.pak", "기본 색");
        string red = TestFiles.Write(_server, "colors/red.pak", "붉은 색 UI 묶음");
        TestFiles.Write(_client, "textures/ui/ui.pak", "기본 색");
        Manifest m = new Manifest();
        m.version = "7";
        m.base_url = TestFiles.Url(_server);
        // ui.pak is listed with its default hash, which the client already matches, so ordinary
        // verification alone leaves it untouched.
        m.files = new List<FileEntry> { TestFiles.Entry(_server, "textures/ui/ui.pak", null) };
        UiColorInfo c = new UiColorInfo();
        // The colour entry's md5 and size are those of colors/red.pak, and the final assertion
        // compares the client's ui.pak against that md5.
        c.id = 1; c.name = "진홍"; c.hue = 350; c.sat = 120; c.url = "colors/red.pak";
        c.md5 = TestFiles.Md5(red); c.size = new FileInfo(red).Length;
        m.ui_colors = new List<UiColorInfo> { c };
        // The saved id 1 matches this entry's id, and the saved hue and saturation match it too.
        UserPrefs.SaveUiColor(1, 350, 120);

        // PickColor가 다시 띄운 런처처럼 --colorchanged로 시작한다 (verify_on_start=0이어도 한 번 검사한다)
        // Mono는 작업 스레드가 BeginInvoke로 보낸 상태 문구의 순서를 지키지 않을 때가 있어,
        // 문구 대신 Done만 켜는 게임 시작 버튼을 기다린다
        MainForm f = Start(m, true);
        Assert.True(TestFiles.WaitFor(f, delegate { return TestFiles.Find<FlatBtn>(f, "게임 시작").Enabled; }, 10000));
        // The client's ui.pak now hashes like colors/red.pak, so the colour pack replaced the
        // default file.
        Assert.Equal(c.md5, TestFiles.Md5(Path.Combine(_client, "textures/ui/ui.pak")));
        TestFiles.Close(f);
    }

    /// <summary>
    /// Runs inside the child AppDomain: it reads the accent colour there and hands back its ARGB as
    /// an int through domain data, which the parent reads with GetData.
    /// </summary>
    static void ReadSurge()
    {
        AppDomain.CurrentDomain.SetData("surge", Sk.Surge.ToArgb());
    }

    // Tint는 저장값을 한 프로세스에 한 번 읽으므로 새 AppDomain에서 처음부터 읽힌다
    static int SurgeWithSaved(int id)
    {
        // The preference is saved before the domain exists, so the child's first read of
        // preferences sees this id.
        UserPrefs.SaveUiColor(id, 120, 100);
        // The child reuses the current domain's setup, so it resolves the launcher assembly and
        // the app folder the same way.
        AppDomain d = AppDomain.CreateDomain("tint" + id, null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            d.DoCallBack(ReadSurge);
            // Unboxes the int stored by ReadSurge; the Unload in finally runs even if the callback
            // throws.
            return (int)d.GetData("surge");
        }
        finally { AppDomain.Unload(d); }
    }

    [Fact]
    public void Saved_colour_tints_the_accent_and_id_0_leaves_it()
    {
        // With id 1 saved as hue 120 and saturation 100, the accent's hue must fall within 118 to
        // 122, allowing for ARGB rounding, and must equal Tint.Swatch(120, 100) exactly.
        System.Drawing.Color tinted = System.Drawing.Color.FromArgb(SurgeWithSaved(1));
        Assert.InRange(tinted.GetHue(), 118f, 122f);
        Assert.Equal(Tint.Swatch(120, 100).ToArgb(), tinted.ToArgb());
        // Id 0 gives the swatch for NO_TINT at saturation 100 even though hue 120 was saved
        // alongside it.
        Assert.Equal(Tint.Swatch(PreviewForm.NO_TINT, 100).ToArgb(), SurgeWithSaved(0));
    }
}
