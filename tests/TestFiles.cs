/*
 * Shared helpers for the launcher tests: temporary folders and files, lowercase hex MD5, file
 * URIs, the launcher's config files in the app folder, and loopback listeners and ports. Run shows
 * a form on its own STA thread, and WaitFor, Click and Close then reach that form through Invoke,
 * so they need its message loop running. Find walks the control tree directly, so callers run it
 * inside WaitFor's condition.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AionLauncher;
using Xunit;

// launcher.cfg, launcher_user.cfg와 logs는 실행 폴더 하나를 함께 쓰므로 테스트를 차례로 돌린다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestFiles
{
    public static string NewDir()
    {
        // A GUID keeps the folders of different tests and runs apart.
        string d = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string root, string rel, string text)
    {
        string p = Path.Combine(root, rel);
        // Creates the parent folders, so rel may contain subfolders such as data/x.pak.
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    public static string Md5(string path)
    {
        // Produces lowercase hex without dashes, the form that manifest md5 values are compared
        // in.
        using (MD5 md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>서버 폴더의 파일 그대로인 매니페스트 항목 (url이 있으면 그 자리의 파일).</summary>
    public static FileEntry Entry(string server, string path, string url)
    {
        // When url is given, it is the file's location under the server folder and that file is
        // measured and hashed; path stays the client-side name.
        string p = Path.Combine(server, url ?? path);
        FileEntry e = new FileEntry();
        e.path = path; e.url = url; e.size = new FileInfo(p).Length; e.md5 = Md5(p);
        return e;
    }

    public static string Url(string dir) { return new Uri(dir).AbsoluteUri; }

    public static string AppFile(string name) { return Path.Combine(Config.AppDir(), name); }

    public static void WriteConfig(string body) { File.WriteAllText(AppFile("launcher.cfg"), body, Encoding.UTF8); }

    public static void Clean()
    {
        // Only files that exist are deleted, so Clean can run after any test.
        foreach (string f in new string[] { "launcher.cfg", "launcher_user.cfg", "verify_cache.txt" })
            if (File.Exists(AppFile(f))) File.Delete(AppFile(f));
    }

    /// <summary>프로그램처럼 창을 자기 STA 스레드의 Application.Run으로 띄운다.</summary>
    public static T Run<T>(Func<T> make) where T : Form
    {
        // form is assigned on the UI thread before shown is set, so it is filled in once WaitOne
        // returns.
        T form = null;
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread t = new Thread(delegate()
        {
            form = make();
            form.Shown += delegate { shown.Set(); };
            Application.Run(form);
        });
        // WinForms needs an STA thread; as a background thread it does not keep the test process
        // alive.
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        // The test fails if the form is not shown within 10 s.
        Assert.True(shown.WaitOne(10000));
        return form;
    }

    /// <summary>창 스레드에서 조건을 물어 가며 기다린다.</summary>
    public static bool WaitFor(Form f, Func<bool> until, int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        // The condition runs on the form's thread through Invoke, so it can read controls; it
        // returns false only once the deadline has passed, and with ms 0 it checks about once.
        while (!(bool)f.Invoke(until))
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>창 스레드에서 컨트롤을 누른 것처럼 Click을 일으킨다.</summary>
    public static void Click(Form f, Control c)
    {
        // OnClick is protected, so it is called through reflection; this raises Click whether or
        // not the control is visible or under the mouse.
        MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
        f.Invoke((MethodInvoker)delegate { onClick.Invoke(c, new object[] { EventArgs.Empty }); });
    }

    public static TcpListener Open(int port)
    {
        // Port 0 asks the OS for any free loopback port.
        TcpListener l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        return l;
    }

    public static int PortOf(TcpListener l) { return ((IPEndPoint)l.LocalEndpoint).Port; }

    public static int FreePort()
    {
        // The listener is stopped before returning, so the caller can bind the port itself.
        TcpListener l = Open(0);
        int port = PortOf(l);
        l.Stop();
        return port;
    }

    public static void Close(Form f) { f.Invoke((MethodInvoker)delegate { f.Close(); }); }

    public static T Find<T>(Control root, string text) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            // A depth-first search that checks each control before its children; the first control
            // of type T with exactly this text is returned.
            if (c is T && c.Text == text) return (T)c;
            T inner = Find<T>(c, text);
            if (inner != null) return inner;
        }
        return null;
    }
}
