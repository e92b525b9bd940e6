/*
 * Tests the TCP Relay and GameRunner's input checks. Relay.Start binds a loopback listener for
 * each map and forwards accepted connections to that map's target. The tests check copying in both
 * directions and that no listener is left open when one port is busy. They also check that
 * GameRunner.Start refuses a missing exe, a path leaving the folder, or a manifest without game
 * info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using AionLauncher;
using Xunit;

public class RelayTests
{
    static Relay.Map Map(int listen, int target)
    {
        Relay.Map m = new Relay.Map();
        m.Listen = listen; m.TargetHost = "127.0.0.1"; m.TargetPort = target;
        return m;
    }

    /// <summary>
    /// Both ends use UTF-8, and every message ends with \n so that ReadLine can return.
    /// </summary>
    static StreamReader Reader(TcpClient c) { return new StreamReader(c.GetStream(), Encoding.UTF8); }
    static void Send(TcpClient c, string s) { byte[] b = Encoding.UTF8.GetBytes(s); c.GetStream().Write(b, 0, b.Length); }

    [Fact]
    public void Relay_without_a_token_copies_both_ways()
    {
        TcpListener server = TestFiles.Open(0);
        int listen = TestFiles.FreePort();
        // Stop is called twice in the finally block, so a repeated Stop must not throw.
        Relay r = new Relay();
        r.Start(new List<Relay.Map> { Map(listen, TestFiles.PortOf(server)) });
        try
        {
            using (TcpClient game = new TcpClient("127.0.0.1", listen))
            {
                // The line is sent before the server accepts; it waits in the socket buffers until
                // the upstream side is taken.
                Send(game, "hello\n");
                using (TcpClient up = server.AcceptTcpClient())
                {
                    // The read timeouts make a stalled relay fail the read instead of hanging the
                    // test.
                    up.ReceiveTimeout = 5000;
                    StreamReader ur = Reader(up);
                    Assert.Equal("hello", ur.ReadLine());
                    Send(up, "world\n");
                    game.ReceiveTimeout = 5000;
                    Assert.Equal("world", Reader(game).ReadLine());
                }
            }
        }
        finally { r.Stop(); r.Stop(); server.Stop(); }
    }

    [Fact]
    public void A_busy_port_makes_Start_throw_and_leaves_no_listener()
    {
        TcpListener busy = TestFiles.Open(0);
        int first = TestFiles.FreePort();
        Relay r = new Relay();
        try
        {
            Assert.ThrowsAny<SocketException>(delegate {
                // The first map's port is free and the second is already bound, so Start fails
                // partway; it must close the listener it opened first and let the SocketException
                // out.
                r.Start(new List<Relay.Map> { Map(first, 1), Map(TestFiles.PortOf(busy), 1) });
            });
        }
        finally { busy.Stop(); }
        TestFiles.Open(first).Stop();                                            // 먼저 연 포트도 닫혔다
    }

    // 주소를 채워 띄우는 길은 MainFormTests의 게임 시작 테스트가 지난다
    [Fact]
    public void GameRunner_refuses_a_missing_or_unsafe_exe()
    {
        // The temp folder is used as the client folder; bin/none.exe is not expected there.
        string dir = Path.GetTempPath();
        Manifest m = new Manifest();
        m.game = new GameInfo();
        m.game.exe = "bin/none.exe";
        // A missing exe raises FileNotFoundException, while an exe path that leaves the folder or
        // a null game section raises InvalidOperationException.
        Assert.Throws<FileNotFoundException>(delegate { new GameRunner(dir).Start(m, "127.0.0.1", 1); });
        m.game.exe = "../game.sh";
        Assert.Throws<InvalidOperationException>(delegate { new GameRunner(dir).Start(m, "127.0.0.1", 1); });
        m.game = null;
        Assert.Throws<InvalidOperationException>(delegate { new GameRunner(dir).Start(m, "127.0.0.1", 1); });
    }
}
