// 게임 클라이언트 대역(stand-in): 실제 게임이 아니다. stubs/start가 mcs로 빌드해 서버 폴더의 bin/game.exe로 둔다.
// 인자: -ip <주소> -port <포트> -hold <초>. 접속해서 한 줄을 보내고, 받은 답을 자기 폴더의 answer.txt에 덧붙이고,
// 연결을 연 채로 <초>만큼 있다가 끝난다 (런처가 종료를 알아챈다).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class GameClient
{
    static string Arg(string[] args, string name, string def)
    {
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
        return def;
    }

    static void Main(string[] args)
    {
        string ip = Arg(args, "-ip", "127.0.0.1");
        int port = int.Parse(Arg(args, "-port", "0"));
        int hold = int.Parse(Arg(args, "-hold", "10"));
        int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        string answer;
        TcpClient c = null;
        try
        {
            c = new TcpClient(ip, port);
            StreamReader r = new StreamReader(c.GetStream(), new UTF8Encoding(false));
            byte[] hello = Encoding.UTF8.GetBytes("hello from client " + pid + "\n");
            c.GetStream().Write(hello, 0, hello.Length);
            answer = r.ReadLine() ?? "(답 없음)";
        }
        catch (Exception e) { answer = "(오류 " + e.Message + ")"; }
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "answer.txt"),
            string.Format("{0:HH:mm:ss} pid {1} {2}:{3} → {4}\n", DateTime.Now, pid, ip, port, answer));
        Thread.Sleep(hold * 1000);
        if (c != null) c.Close();
    }
}
