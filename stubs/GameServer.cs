// 게임 서버 대역(stand-in): 실제 게임 서버가 아니다. stubs/start가 mcs로 빌드해 띄운다.
// 127.0.0.1:<포트>에서 기다리다가 연결마다 첫 줄을 토큰으로 읽고 (--no-token이면 읽지 않는다),
// 그 뒤 클라가 보내는 줄마다 "<토큰> <그 줄>" 한 줄로 답한다. 본 것을 화면에 찍는다.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class GameServer
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        bool noToken = args.Length > 1 && args[1] == "--no-token";
        TcpListener l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        Say("127.0.0.1:" + port + " 에서 대기" + (noToken ? " (토큰 없이)" : ""));
        while (true)
        {
            TcpClient c = l.AcceptTcpClient();
            new Thread(delegate() { Serve(c, noToken); }) { IsBackground = true }.Start();
        }
    }

    static void Say(string msg)
    {
        Console.WriteLine("[게임서버 대역] " + msg);
    }

    static void Serve(TcpClient c, bool noToken)
    {
        using (c)
        {
            try
            {
                StreamReader r = new StreamReader(c.GetStream(), new UTF8Encoding(false));
                StreamWriter w = new StreamWriter(c.GetStream(), new UTF8Encoding(false));
                w.NewLine = "\n";
                w.AutoFlush = true;
                string token = noToken ? "" : r.ReadLine();
                if (token == null) { Say("연결이 아무것도 보내지 않고 닫혔다 (상태 확인)"); return; }
                if (!noToken) Say("토큰 : " + token);
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    Say("받음 : " + line);
                    w.WriteLine(token + " " + line);
                }
                Say("연결 종료");
            }
            catch (Exception e) { Say("오류 : " + e.Message); }
        }
    }
}
