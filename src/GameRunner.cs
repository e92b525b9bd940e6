using System;
using System.Diagnostics;
using System.IO;

namespace AionLauncher
{
    /// <summary>게임 클라이언트를 띄운다. 실행 파일은 클라 폴더 기준 m.game.exe,
    /// 인자 m.game.args의 {ip}와 {port}는 클라가 붙을 주소로 바꾼다.</summary>
    public class GameRunner
    {
        readonly string _dir;
        public Action<string> Log;

        public GameRunner(string clientDir) { _dir = clientDir; }

        public Process Start(Manifest m, string ip, int port)
        {
            if (m.game == null || string.IsNullOrEmpty(m.game.exe))
                throw new InvalidOperationException("매니페스트에 게임 실행 정보가 없습니다");
            if (!Patcher.IsSafeRelPath(m.game.exe))
                throw new InvalidOperationException("안전하지 않은 실행 경로 : " + m.game.exe);
            string exe = Patcher.LocalPath(_dir, m.game.exe);
            if (!File.Exists(exe)) throw new FileNotFoundException("게임 실행 파일이 없습니다", exe);
            string args = (m.game.args ?? "").Replace("{ip}", ip).Replace("{port}", port.ToString());
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.UseShellExecute = false;
            if (Log != null) Log("[게임] " + exe + " " + args);
            return Process.Start(psi);
        }
    }
}
