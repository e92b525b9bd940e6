using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace AionLauncher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm f = new MainForm();
            foreach (string a in args)
            {
                int n;
                if (a == "--colorchanged") f.ColorChangedAtStart = true;
                else if (a.StartsWith("--shot=")) f.ShotPath = a.Substring(7);
                else if (a.StartsWith("--previewshot=")) f.PreviewShotPath = a.Substring(14);
                else if (a.StartsWith("--pick=") && int.TryParse(a.Substring(7), out n)) f.TestPick = n;
            }
            Application.Run(f);
        }

        /// <summary>같은 실행 파일을 arg로 다시 띄운다. 못 띄우면 로그를 남기고 false.</summary>
        public static bool RestartWith(string arg)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, arg);
                psi.UseShellExecute = false;
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("[재시작] 실패 — " + e.Message);
                return false;
            }
        }
    }
}
