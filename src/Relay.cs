using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AionLauncher
{
    /// <summary>게임 접속 중계: 127.0.0.1의 Listen 포트로 들어온 연결을 TargetHost:TargetPort로 잇는다.
    /// 토큰이 있으면 서버 쪽에 먼저 토큰 한 줄을 보낸 뒤 양쪽 바이트를 그대로 옮긴다.</summary>
    public class Relay
    {
        public class Map { public int Listen; public string TargetHost; public int TargetPort; }

        public Action<string> Log;
        string _token;
        bool _stopped;
        readonly List<TcpListener> _listeners = new List<TcpListener>();
        readonly List<TcpClient> _conns = new List<TcpClient>();

        void Say(string msg) { Action<string> l = Log; if (l != null) l(msg); }

        public void SetToken(string token) { _token = token; }

        /// <summary>맵마다 리스너를 연다. 한 포트라도 못 열면 연 것을 닫고 예외를 던진다.</summary>
        public void Start(List<Map> maps)
        {
            try
            {
                foreach (Map m in maps)
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, m.Listen);
                    lock (_conns) _listeners.Add(l);
                    l.Start();
                    Say(string.Format("[릴레이] 127.0.0.1:{0} → {1}:{2}", m.Listen, m.TargetHost, m.TargetPort));
                    Map map = m;
                    new Thread(delegate() { AcceptLoop(l, map); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception e)
            {
                Say("[릴레이] 포트를 열지 못했다 — " + e.Message);
                Stop();
                throw;
            }
        }

        void AcceptLoop(TcpListener l, Map m)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { return; }          // Stop이 리스너를 닫았다
                new Thread(delegate() { Serve(c, m); }) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client, Map m)
        {
            TcpClient server = new TcpClient();
            if (!Track(client) || !Track(server)) { client.Close(); server.Close(); return; }
            try
            {
                server.Connect(m.TargetHost, m.TargetPort);
                Say(string.Format("[릴레이] 연결 {0} → {1}:{2}", client.Client.RemoteEndPoint, m.TargetHost, m.TargetPort));
                NetworkStream up = server.GetStream(), down = client.GetStream();
                string token = _token;
                if (!string.IsNullOrEmpty(token))
                {
                    byte[] line = Encoding.UTF8.GetBytes(token + "\n");
                    up.Write(line, 0, line.Length);
                }
                Thread back = new Thread(delegate() { Pump(up, down); }) { IsBackground = true };
                back.Start();
                Pump(down, up);
                back.Join();
                Say("[릴레이] 연결 종료 :" + m.Listen);
            }
            catch (Exception e) { Say(string.Format("[릴레이] 연결 실패 :{0} — {1}", m.Listen, e.Message)); }
            finally
            {
                Untrack(client); Untrack(server);
            }
        }

        // 한쪽이 닫히면 양쪽 모두 닫아 반대편 복사도 끝나게 한다
        void Pump(NetworkStream from, NetworkStream to)
        {
            byte[] buf = new byte[16 * 1024];
            try
            {
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, n);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { from.Close(); to.Close(); }
        }

        bool Track(TcpClient c)
        {
            lock (_conns)
            {
                if (_stopped) return false;
                _conns.Add(c);
                return true;
            }
        }

        void Untrack(TcpClient c)
        {
            lock (_conns) _conns.Remove(c);
            c.Close();
        }

        /// <summary>리스너와 열린 연결을 모두 닫는다. 두 번째 호출은 아무것도 하지 않는다.</summary>
        public void Stop()
        {
            List<TcpClient> conns;
            lock (_conns)
            {
                if (_stopped) return;
                _stopped = true;
                foreach (TcpListener l in _listeners) l.Stop();
                _listeners.Clear();
                conns = new List<TcpClient>(_conns);
                _conns.Clear();
            }
            foreach (TcpClient c in conns) c.Close();
            Say("[릴레이] 정지");
        }
    }
}
