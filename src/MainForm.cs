/*
 * A borderless WinForms launcher window that loads its config, downloads a JSON manifest, updates
 * the launcher itself if needed, probes the game server, and verifies and patches client files
 * before enabling the play button. The checking and patching run in Work on a background thread,
 * and every control update goes back to the UI thread through Ui; _busy blocks re-verification and
 * color changes while a run is in progress. A chosen UI color is applied by temporarily rewriting
 * the manifest's ui.pak entry in memory, and that entry is restored and patched again if the
 * colored file cannot be fetched. Pressing play starts a local relay (fetching a token first when
 * the manifest asks for one) and then the game, tracking up to MaxGames clients that share one
 * relay, which is stopped when the last tracked client exits or the form closes. The public
 * ShotPath, PreviewShotPath and TestPick fields redirect the end of Work into screen capture or an
 * automatic color pick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AionLauncher
{
    public class MainForm : Form
    {
        /// <summary>
        /// Pixel layout constants: a 940x810 window, a 34-pixel title bar, a 529-pixel video area
        /// and a 92-pixel action bar. TBAR also serves as the left and right margin for the tiles
        /// and the notice card, so the tiles start at y = 34 + 529 + 16 = 579.
        /// </summary>
        const int W = 940, H = 810, TBAR = 34, VID_H = 529, ABAR = 92;
        const int MaxGames = 3;        // 동시 실행 상한 (클라 3개)
        const string UiPakPath = "textures/ui/ui.pak";

        /// <summary>
        /// A panel covering the whole client area that parents every section, so BringToFront and
        /// SendToBack calls order the sections only among themselves.
        /// </summary>
        Panel _stage;
        /// <summary>
        /// Stays null when no logomovie folder is found; a plain panel takes its place.
        /// </summary>
        VideoPanel _vid;
        Label _title, _notice, _status, _speed, _pingVal, _playersVal, _expVal, _dropVal, _verLabel;
        Panel _srvDot;
        Label _srvText;                // 서버 상태 문구
        Bar _bar;
        FlatBtn _play, _verify, _cancel;
        PingMeter _ping;
        /// <summary>
        /// Created and loaded on the first run that actually verifies, then reused by later runs.
        /// It is saved after each plan is built and after each Apply.
        /// </summary>
        VerifyCache _cache;            // 파일 검사 결과 캐시
        NotifyIcon _tray;              // 트레이 상주
        /// <summary>
        /// Set before any exit the program starts itself (tray exit, self-update, dev capture), so
        /// FormClosing skips the "game is running" confirmation.
        /// </summary>
        bool _exiting;
        Label _discord;                // 타이틀바 디스코드 버튼 (서버가 링크를 보낼 때만 표시)

        Config _cfg;
        Manifest _manifest;
        Relay _relay;
        /// <summary>
        /// Incremented in OnPlay only when a process is returned, and decremented on the UI thread
        /// in OnGameExited. While it is non-zero the relay is kept, color changes are refused and
        /// verification stays disabled.
        /// </summary>
        int _games;                         // 실행 중인 클라 수 (최대 MaxGames)
        /// <summary>
        /// Set to Environment.TickCount in OnPlay's finally on every attempt, including failed and
        /// rejected ones.
        /// </summary>
        int _playDoneTick;                  // 게임 시작 직후 즉시 재클릭/엔터 방지
        /// <summary>
        /// Non-null only while Apply is running, so the cancel button has a patcher to stop. The
        /// finally blocks in Work clear it again.
        /// </summary>
        Patcher _patcher;
        /// <summary>
        /// True from StartWork until Work's finally block. It is read on the UI thread by the
        /// verify button, ShowColorMenu and PickColor to refuse overlapping work.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Written on the UI thread in PickColor and read and cleared on the worker thread in Work,
        /// which is why it is volatile.
        /// </summary>
        volatile bool _colorChanged;   // 색을 바꾼 뒤 검사를 강제하는 표시

        FileEntry _uiEntry;   // 유저 색상으로 메모리에서 잠깐 바꾼 항목.
        string _uiOrigMd5;    // 색을 못 받았을 때 기본 색으로 되돌리는 데 씁니다 (디스크엔 쓰지 않음).
        string _uiOrigUrl;
        long _uiOrigSize;
        ColorBtn _colorPick;          // UI 색상 선택 버튼
        public bool ColorChangedAtStart;   // --colorchanged 인자로 다시 띄워졌을 때

        public string ShotPath;        // --shot : 캡처 후 종료
        public string PreviewShotPath;   // --previewshot : 색 고르기 창 캡처 후 종료
        public int TestPick;           // --pick=N : 시작 후 해당 번호의 색상을 고른다 (검증용)

        // ---------------- 스킨 ----------------
        static Icon _appIcon;

        /// <summary>
        /// ReleaseCapture and SendMessage work together in MakeDraggable to hand a mouse press to
        /// Windows as a title-bar drag.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);
        /// <summary>
        /// Used only by CaptureAndExit to force the window to the front before the screen is
        /// copied.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        /// <summary>
        /// Builds every control synchronously, then defers all network and disk work to the Load
        /// event. TestPick is set to -1 here to mean "no automatic pick"; Work's finally acts on it
        /// only when it is 0 or more.
        /// </summary>
        public MainForm()
        {
            Text = "AION REVENANT SERVER"; FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(W, H); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Sk.Abyss; DoubleBuffered = true; Icon = AppIcon();
            ShowInTaskbar = true;

            _stage = new Panel { Bounds = new Rectangle(0, 0, W, H), BackColor = Sk.Abyss };
            Controls.Add(_stage);

            // The build order matters only for z-order inside _stage: the video is sent to the
            // back after it is added, and the action bar is brought to the front.
            BuildTitleBar();
            BuildVideo();
            BuildTiles();
            BuildNotice();
            BuildActionBar();
            BuildTray();

            TestPick = -1;
            // The first run is not forced, so config may let Work skip verification entirely, and
            // Patcher.ForceFullVerify stays off.
            Load += delegate { StartWork(false); };
            FormClosing += delegate(object s, FormClosingEventArgs ce) {
                // 게임 실행 중인데 X로 닫으면 릴레이(프록시)까지 죽어 게임이 끊기므로 확인을 받는다.
                if (!_exiting && ce.CloseReason == CloseReason.UserClosing && _relay != null)
                {
                    DialogResult r = MessageBox.Show(
                        "게임이 실행 중입니다.\r\n런처를 닫으면 접속이 끊깁니다.\r\n\r\n그래도 닫을까요?",
                        "런처 종료", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    // No is the default button, so pressing Enter at the prompt keeps the launcher
                    // and the connection open. Only CloseReason.UserClosing reaches this prompt,
                    // so Application.Exit calls close without asking.
                    if (r != DialogResult.Yes) { ce.Cancel = true; return; }
                }
                // Shutdown order: ping meter, then relay, then tray. The tray icon is hidden
                // before it is disposed so it does not linger in the notification area.
                if (_ping != null) { _ping.Stop(); _ping = null; }
                if (_relay != null) { _relay.Stop(); _relay = null; }
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            };
        }

        // 타이틀바
        void BuildTitleBar()
        {
            // A custom title bar replaces the one removed by FormBorderStyle.None, so dragging has
            // to be wired up by hand.
            Panel tb = new Panel { Bounds = new Rectangle(0, 0, W, TBAR), BackColor = Tint.A(8, 17, 26) };
            _stage.Controls.Add(tb);
            MakeDraggable(tb);

            _title = L("AION REVENANT SERVER", Sk.F(9f, FontStyle.Bold), Tint.A(147, 169, 190),
                new Rectangle(14, 0, 360, TBAR), tb, ContentAlignment.MiddleLeft);
            // The title label sits on top of the bar and would otherwise swallow mouse presses, so
            // it is made draggable as well.
            MakeDraggable(_title);

            // 최소화/닫기
            Label min = L("—", Sk.F(10f, FontStyle.Regular), Sk.Muted, new Rectangle(852, 0, 40, TBAR), tb,
                ContentAlignment.MiddleCenter);
            min.Cursor = Cursors.Hand;
            min.MouseEnter += delegate { min.BackColor = Tint.A(30, 42, 58); };
            min.MouseLeave += delegate { min.BackColor = Color.Transparent; };
            // The minimize glyph sends the window to the tray instead of minimizing it normally.
            min.Click += delegate { ToTray(); };

            Label cls = L("✕", Sk.F(10f, FontStyle.Regular), Sk.Muted, new Rectangle(894, 0, 40, TBAR), tb,
                ContentAlignment.MiddleCenter);
            cls.Cursor = Cursors.Hand;
            cls.MouseEnter += delegate { cls.BackColor = Tint.A(138, 42, 34); cls.ForeColor = Color.White; };
            cls.MouseLeave += delegate { cls.BackColor = Color.Transparent; cls.ForeColor = Sk.Muted; };
            // Close goes through FormClosing, so the relay confirmation still applies here.
            cls.Click += delegate { Close(); };

            _discord = L("DISCORD", Sk.Mono(7.5f), Tint.A(120, 138, 232),
                new Rectangle(740, 0, 96, TBAR), tb, ContentAlignment.MiddleCenter);
            _discord.Visible = false;          // 서버가 디스코드 링크를 보낼 때만 표시
            _discord.Cursor = Cursors.Hand;
            _discord.MouseEnter += delegate { _discord.ForeColor = Tint.A(163, 178, 255); };
            _discord.MouseLeave += delegate { _discord.ForeColor = Tint.A(120, 138, 232); };
            // Tag holds the URL that ApplyManifestToUi stores; OpenLink refuses anything that is
            // not an absolute http or https address.
            _discord.Click += delegate { OpenLink(_discord.Tag as string); };

            // A 1-pixel divider along the bottom edge of the title bar.
            Panel line = new Panel { Bounds = new Rectangle(0, TBAR - 1, W, 1), BackColor = Sk.Edge };
            tb.Controls.Add(line);
        }

        // ---------------- 트레이 ----------------
        void BuildTray()
        {
            // The tray icon stays visible for the whole session, not just while the window is
            // hidden.
            _tray = new NotifyIcon();
            _tray.Text = "AION REVENANT SERVER";
            _tray.Icon = AppIcon();
            _tray.Visible = true;
            _tray.DoubleClick += delegate { FromTray(); };

            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("런처 열기", null, delegate { FromTray(); });
            m.Items.Add("로그 폴더", null, delegate { OpenLogs(); });
            m.Items.Add(new ToolStripSeparator());
            // Setting _exiting first makes this menu close the launcher without confirmation even
            // while a game is running, which also stops the relay.
            m.Items.Add("종료", null, delegate { _exiting = true; Close(); });
            _tray.ContextMenuStrip = m;
        }

        /// <summary>
        /// Builds the icon once and caches it in a static field, so the form and the tray share one
        /// instance. It uses the executable's associated icon when that can be extracted, and a
        /// drawn fallback otherwise.
        /// </summary>
        static Icon AppIcon()
        {
            if (_appIcon != null) return _appIcon;
            try
            {
                _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }
            if (_appIcon == null) _appIcon = MakeTrayIcon();
            return _appIcon;
        }

        // 실행 파일 아이콘을 못 얻을 때 쓰는 대체 아이콘 (링 + 코어)
        static Icon MakeTrayIcon()
        {
            // Draws a 32x32 dark disc with a ring and a small core. The icon is made from an HICON
            // taken from the bitmap, so it stays usable after the bitmap is disposed.
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (SolidBrush bg = new SolidBrush(Tint.A(10, 20, 30))) g.FillEllipse(bg, 0, 0, 31, 31);
                    using (Pen ring = new Pen(Sk.Surge, 2.4f)) g.DrawEllipse(ring, 5, 5, 21, 21);
                    using (SolidBrush core = new SolidBrush(Sk.Surge)) g.FillEllipse(core, 13, 13, 6, 6);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        /// <summary>
        /// Hides the window and drops it from the taskbar, so only the tray icon remains. A
        /// 1.5-second balloon explains how to bring the window back.
        /// </summary>
        void ToTray()
        {
            Hide();
            ShowInTaskbar = false;
            if (_tray != null)
            {
                _tray.BalloonTipTitle = "런처가 트레이에 있습니다";
                _tray.BalloonTipText = "아이콘을 두 번 누르면 다시 열립니다.";
                _tray.ShowBalloonTip(1500);
            }
        }

        /// <summary>
        /// Reverses ToTray in this order: taskbar entry, visibility, normal window state, then
        /// focus.
        /// </summary>
        void FromTray()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void OpenLink(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            {
                Logger.Write("[링크] http/https 가 아니라 열지 않는다 : " + url);
                return;
            }
            try { Process.Start(u.AbsoluteUri); }
            catch (Exception e) { Logger.Write("[링크] 열기 실패 : " + (e.Message ?? "")); }
        }

        /// <summary>
        /// The logs folder next to the executable is created if it is missing, then opened in
        /// Explorer. The path is quoted because it may contain spaces.
        /// </summary>
        void OpenLogs()
        {
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logs");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception e) { Logger.Write("[로그폴더] 실패 : " + (e.Message ?? "")); }
        }

        // 배경 영상 (logomovie)
        void BuildVideo()
        {
            // When the video folder is missing, a blank panel of the same size fills the area, so
            // the tiles and notice below keep their positions.
            string vdir = FindAssetDir("logomovie");
            if (vdir == null)
            {
                Logger.Write("[영상] logomovie 폴더를 찾지 못해 배경을 생략한다");
                Panel blank = new Panel { Bounds = new Rectangle(0, TBAR, W, VID_H), BackColor = Sk.Abyss };
                _stage.Controls.Add(blank);
                return;
            }
            // The video loops silently and is sent behind the other _stage children.
            _vid = new VideoPanel(vdir);
            _vid.Bounds = new Rectangle(0, TBAR, W, VID_H);
            _vid.Loop = true;
            _vid.Muted = true;
            _stage.Controls.Add(_vid);
            _vid.SendToBack();
        }

        // 실행 폴더(또는 개발 트리)에서 assets/<name> 폴더를 찾는다
        static string FindAssetDir(string name)
        {
            // Checks exeDir/assets/name first, then the parent folder's assets/name. For example,
            // an exe in C:\L\bin tries C:\L\bin\assets\logomovie and then C:\L\assets\logomovie.
            // GetFullPath can throw on a malformed path, so the second lookup is wrapped in try.
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            string local = Path.Combine(Path.Combine(exeDir, "assets"), name);
            if (Directory.Exists(local)) return local;
            try
            {
                string up = Path.GetFullPath(Path.Combine(exeDir, Path.Combine("..", Path.Combine("assets", name))));
                if (Directory.Exists(up)) return up;
            }
            catch { }
            return null;
        }

        // 배경 아래 정보 카드 3장
        void BuildTiles()
        {
            int cy = TBAR + VID_H + 16;
            // Each row holds a caption, a placeholder value and an optional suffix. The suffix
            // label is drawn only when that third column is non-empty.
            string[,] data = { { "어비스", "--", "" }, { "경험치", "--", "" }, { "드랍률", "--", "" } };
            // Three equal cards with 10-pixel gaps: (940 - 68 - 20) / 3 = 284 wide, placed at x =
            // 34, 328 and 622.
            int w = (W - TBAR * 2 - 10 * 2) / 3;
            for (int i = 0; i < 3; i++)
            {
                Card c = new Card();
                c.Bounds = new Rectangle(TBAR + i * (w + 10), cy, w, 58);
                _stage.Controls.Add(c);
                L(data[i, 0], Sk.F(7.5f, FontStyle.Regular), Sk.Muted, new Rectangle(12, 7, 120, 16), c, ContentAlignment.MiddleLeft);
                Label v = L(data[i, 1], Sk.Mono(13f), Tint.A(220, 231, 242),
                    new Rectangle(12, 26, 84, 24), c, ContentAlignment.MiddleLeft);
                if (data[i, 2] != "") L(data[i, 2], Sk.F(7.5f, FontStyle.Regular), Sk.Muted, new Rectangle(54, 32, 30, 18), c, ContentAlignment.MiddleLeft);
                // The loop index decides which value label is kept for ApplyManifestToUi: 0 goes
                // to _playersVal, 1 to _expVal and 2 to _dropVal.
                if (i == 0) _playersVal = v; else if (i == 1) _expVal = v; else _dropVal = v;
            }
        }

        // 공지 카드
        void BuildNotice()
        {
            Card c = new Card();
            // Placed 14 pixels below the 58-pixel tiles: y = 34 + 529 + 16 + 58 + 14 = 651, with
            // the same 872-pixel width as the tile row.
            c.Bounds = new Rectangle(TBAR, TBAR + VID_H + 16 + 58 + 14, W - TBAR * 2, 52);
            c.AccentBar = Sk.Surge;
            _stage.Controls.Add(c);

            Label tag = L(" 공지 ", Sk.Mono(7.5f), Sk.Surge, new Rectangle(14, 17, 40, 18), c, ContentAlignment.MiddleCenter);
            tag.BackColor = Tint.A(12, 40, 54);
            _notice = L("공지를 불러오는 중...", Sk.F(8.5f, FontStyle.Regular), Tint.A(189, 205, 220),
                new Rectangle(64, 14, W - TBAR * 2 - 72, 24), c, ContentAlignment.MiddleLeft);
        }

        // 하단 실행 바
        void BuildActionBar()
        {
            // The action bar occupies the bottom 92 pixels, starting at y = 810 - 92 = 718.
            int by = H - ABAR;
            Panel ab = new Panel { Bounds = new Rectangle(0, by, W, ABAR), BackColor = Tint.A(10, 18, 27) };
            _stage.Controls.Add(ab);
            ab.BringToFront();
            Panel top = new Panel { Bounds = new Rectangle(0, 0, W, 1), BackColor = Sk.Edge };
            ab.Controls.Add(top);

            _bar = new Bar();
            _bar.Bounds = new Rectangle(18, 18, 514, 5);
            ab.Controls.Add(_bar);

            _status = L("준비 중...", Sk.F(8.5f, FontStyle.Regular), Tint.A(169, 188, 208),
                new Rectangle(18, 28, 240, 20), ab, ContentAlignment.MiddleLeft);
            // The status line can be clicked to open the logs, which matches the hint that Fail
            // appends to its messages.
            _status.Cursor = Cursors.Hand;
            _status.Click += delegate { OpenLogs(); };   // 실패 시 logs 폴더로 안내했으니 진짜 연다
            // Download statistics from OnStats are right-aligned here and cut off with an ellipsis
            // when too long.
            _speed = L("", Sk.Mono(8f), Sk.Muted,
                new Rectangle(266, 28, 266, 20), ab, ContentAlignment.MiddleRight);
            _speed.AutoEllipsis = true;

            // 보조 행: 실시간 서버 상태(프로브) + 고정 마케팅 라벨 + 설치 버전
            _srvDot = new Panel { Bounds = new Rectangle(18, 56, 6, 6), BackColor = Sk.Muted };
            ab.Controls.Add(_srvDot);
            // Updated only through SetServerState after ProbeServer finishes.
            _srvText = L("서버 확인 중", Sk.F(8f, FontStyle.Regular), Tint.A(169, 188, 208),
                new Rectangle(30, 48, 90, 20), ab, ContentAlignment.MiddleLeft);
            L("AION CLASSIC 2.7", Sk.Mono(8f), Sk.Muted,
                new Rectangle(124, 48, 130, 20), ab, ContentAlignment.MiddleLeft);
            _verLabel = L("", Sk.Mono(8f), Sk.Muted, new Rectangle(260, 48, 80, 20), ab, ContentAlignment.MiddleLeft);

            // UI 색상 선택 버튼
            _colorPick = new ColorBtn();
            _colorPick.Bounds = new Rectangle(542, 24, 118, 44);
            _colorPick.Text = "UI 색상";
            _colorPick.Font = Sk.F(9f, FontStyle.Bold);
            _colorPick.Visible = false;        // 서버가 쓸 수 있는 색 목록을 보낼 때만 표시 (RefreshColorPick)
            _colorPick.Click += delegate { ShowColorMenu(); };
            ab.Controls.Add(_colorPick);

            // Disabled until the first run ends. A click while _busy is ignored; otherwise it
            // starts a forced full check.
            _verify = new FlatBtn();
            _verify.Primary = false;
            _verify.Bounds = new Rectangle(670, 24, 92, 44);
            _verify.Text = "파일 검사";
            _verify.Font = Sk.F(9f, FontStyle.Regular);
            _verify.Enabled = false;
            _verify.Click += delegate { if (!_busy) StartWork(true); };
            ab.Controls.Add(_verify);

            // 받는 중에만 보이는 취소 버튼 — 같은 자리에 겹쳐 둔다
            _cancel = new FlatBtn();
            // The cancel button shares the verify button's bounds and is shown in its place by
            // ShowCancel while files are downloading.
            _cancel.Primary = false;
            _cancel.Bounds = _verify.Bounds;
            _cancel.Text = "취소";
            _cancel.Font = Sk.F(9f, FontStyle.Regular);
            _cancel.Visible = false;
            _cancel.Click += delegate
            {
                // _patcher is copied to a local first because the worker thread may set the field
                // to null at any moment. The button disables itself so Cancel is requested only
                // once; Work then sees IsCancelled and reports the cancellation.
                Patcher p = _patcher;
                if (p == null) return;
                _cancel.Enabled = false;
                _cancel.Text = "중단하는 중...";
                Logger.Write("[취소] 사용자가 취소 버튼을 눌렀다");
                p.Cancel();
            };
            ab.Controls.Add(_cancel);
            _cancel.BringToFront();

            // The primary button's gradient runs from C1 to C2.
            _play = new FlatBtn();
            _play.Primary = true;
            _play.C1 = Tint.A(90, 215, 248);
            _play.C2 = Tint.A(37, 166, 212);
            _play.Bounds = new Rectangle(772, 24, 150, 44);
            _play.Text = "게임 시작";
            _play.Font = Sk.F(11f, FontStyle.Bold);
            _play.Enabled = false;
            _play.Click += OnPlay;
            ab.Controls.Add(_play);
        }

        // ---------------- 유틸 ----------------
        static Label L(string text, Font f, Color c, Rectangle b, Control parent, ContentAlignment al = ContentAlignment.MiddleLeft)
        {
            // Creates a fixed-size label with a transparent background, adds it to the parent and
            // brings it to the front, so labels added later draw above earlier siblings such as a
            // card's body.
            Label l = new Label();
            l.Text = text; l.Font = f; l.ForeColor = c; l.Bounds = b;
            l.BackColor = Color.Transparent; l.TextAlign = al; l.AutoSize = false;
            parent.Controls.Add(l);
            l.BringToFront();
            return l;
        }

        void MakeDraggable(Control c)
        {
            // A left press releases mouse capture and sends WM_NCLBUTTONDOWN (0xA1) with HTCAPTION
            // (2) to the form, so Windows moves the borderless window as if its caption had been
            // dragged.
            c.MouseDown += delegate(object sn, MouseEventArgs me)
            {
                if (me.Button != MouseButtons.Left) return;
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, 0);
            };
        }

        /// <summary>
        /// Calls from a worker thread are queued with BeginInvoke and return at once, so updates
        /// from Work apply later in the order they were sent. Once the form is disposed, updates
        /// are dropped.
        /// </summary>
        void Ui(Action a) { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(a); else a(); }

        /// <summary>
        /// A negative pct leaves the bar where it is. A null color resets the text to the default
        /// grey-blue.
        /// </summary>
        void SetStatus(int pct, string msg, Color? color)
        {
            Ui(delegate
            {
                if (pct >= 0) _bar.Value = pct;
                _status.Text = msg;
                _status.ForeColor = color != null ? color.Value : Tint.A(169, 188, 208);
            });
        }

        void SetSpeed(string s) { Ui(delegate { _speed.Text = s ?? ""; }); }

        // 받는 중에는 취소 버튼으로, 평소엔 파일 검사 버튼으로
        void ShowCancel(bool on)
        {
            // The text is reset to "취소" every time because the click handler replaces it with a
            // "stopping" message.
            Ui(delegate
            {
                _verify.Visible = !on;
                _cancel.Visible = on;
                _cancel.Enabled = on;
                _cancel.Text = "취소";
            });
        }

        // 받기 속도/남은 시간은 과장하지 않는다 — 패처가 재 준 실측값
        static string HumanSize(double bps)
        {
            // Uses 1024-based thresholds. For example, 3,500,000 B/s shows as "3.3 MB/s", 2048
            // shows as "2 KB/s" and 500 shows as "500 B/s".
            if (bps >= 1048576.0) return string.Format("{0:N1} MB/s", bps / 1048576.0);
            if (bps >= 1024.0) return string.Format("{0:N0} KB/s", bps / 1024.0);
            return string.Format("{0:N0} B/s", bps);
        }

        static string HumanEta(double sec)
        {
            // Returns an empty string for one second or less and for more than a day, so OnStats
            // leaves out the ETA part. For example, 3725 s gives 1 hour 2 minutes and 125 s gives
            // 2 minutes 5 seconds.
            if (sec <= 1.0 || sec > 86400.0) return "";
            int s = (int)sec;
            if (s >= 3600) return string.Format("{0}시간 {1}분 남음", s / 3600, (s % 3600) / 60);
            if (s >= 60) return string.Format("{0}분 {1}초 남음", s / 60, s % 60);
            return string.Format("{0}초 남음", s);
        }

        // ---------------- 흐름 ----------------
        void StartWork(bool force)
        {
            // _busy is set before the thread starts so a second click is refused at once. The
            // thread is a background thread, so it does not keep the process alive after the
            // window closes.
            _busy = true;
            Ui(delegate { _play.Enabled = false; _verify.Enabled = false; });
            Thread t = new Thread(delegate() { Work(force); });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the worker thread and always ends in Done or Fail, or in a process exit after a
        /// self-update. Its finally block then starts any requested dev action on the UI thread.
        /// </summary>
        void Work(bool force)
        {
            try
            {
                // Config is reloaded on every run, so changes to the config file take effect on
                // the next verify without a restart.
                Logger.Prune();
                Logger.Section("런처 시작");
                _cfg = Config.Load();
                Logger.Write("설정 : " + Config.ConfigPath());
                Logger.Write("클라 : " + _cfg.ResolveClientDir());
                Logger.Write("매니페스트 : " + _cfg.ManifestUrl);

                // A missing client folder fails before any network access.
                if (!Directory.Exists(_cfg.ResolveClientDir()))
                {
                    Logger.Write("[오류] 클라이언트 폴더 없음");
                    Fail("게임 폴더를 찾을 수 없습니다");
                    return;
                }

                SetStatus(3, "서버에 연결하는 중...", null);
                // Returns null when either the download or the JSON parse fails; both cases are
                // logged inside FetchManifest.
                _manifest = FetchManifest(_cfg.ManifestUrl);
                if (_manifest == null)
                {
                    Fail("서버에 연결할 수 없습니다");
                    return;
                }

                // A manifest without a files list is only logged as 0 files here.
                int n = _manifest.files == null ? 0 : _manifest.files.Count;
                Logger.Write(string.Format("매니페스트 v{0} · 파일 {1}개 · 생성 {2}", _manifest.version, n, _manifest.generated));
                Ui(delegate { ApplyManifestToUi(); });

                // 런처 자신을 먼저 갱신한다
                // 사진 맞추기(--shot) 모드에서는 건너뛴다 — 외부에 영향 주는 경로는 타지 않게
                if (string.IsNullOrEmpty(ShotPath) && SelfUpdate.NeedsUpdate(_manifest.launcher))
                {
                    // -1 keeps the progress bar at its current value.
                    SetStatus(-1, "런처를 갱신하는 중...", null);
                    bool launched = SelfUpdate.DownloadAndSwap(_manifest.launcher,
                        new Action<string>(Logger.Write));
                    // When the swap reports true, this instance exits with _exiting set so no
                    // prompt appears. The return still runs the finally block, which clears _busy.
                    if (launched)
                    {
                        Ui(delegate { _exiting = true; Application.Exit(); });
                        return;
                    }
                    Logger.Write("[런처갱신] 건너뛰고 계속 진행한다");
                }

                // Blocks this worker thread for up to 2.5 seconds while the TCP connection is
                // tried.
                ProbeServer();
                StopPing();

                // 검사 전에 고른 UI 색상을 파일 목록에 반영한다
                bool colorOn = ApplyUiColor(_manifest);
                // Both flags are cleared right after they are read, so a color change forces
                // exactly one check, even when verify_on_start is off.
                bool colorReq = _colorChanged || ColorChangedAtStart;
                _colorChanged = false; ColorChangedAtStart = false;

                // The skip path leaves the manifest's ui.pak entry swapped and goes straight to
                // Done, which enables play.
                if (!_cfg.VerifyOnStart && !force && !colorReq)
                {
                    Logger.Write("검사 건너뜀 (verify_on_start=0)");
                    Done("바로 시작할 수 있습니다");
                    return;
                }

                Patcher patcher = new Patcher(_cfg.ResolveClientDir());
                _patcher = patcher;
                patcher.Log = new Action<string>(Logger.Write);
                // One cache instance is shared by all later runs and by the fallback patcher
                // below.
                if (_cache == null) { _cache = new VerifyCache(VerifyCache.DefaultPath()); _cache.Load(); }
                patcher.Cache = _cache;
                // Only the verify button forces a full check; the Load run and color-change runs
                // leave it off.
                patcher.ForceFullVerify = force;
                // Both callbacks run on the worker thread; SetStatus and SetSpeed marshal to the
                // UI thread themselves.
                patcher.Progress = delegate(int pct, string msg)
                {
                    SetStatus(pct, msg, null);
                };
                // Produces text such as "12.3 / 456.7 MB · 1.2 MB/s · 3분 5초 남음", leaving out the
                // last part when HumanEta returns an empty string.
                patcher.OnStats = delegate(PatchStats s)
                {
                    string eta = HumanEta(s.EtaSeconds);
                    SetSpeed(string.Format("{0:N1} / {1:N1} MB  ·  {2}{3}",
                        s.DoneBytes / 1048576.0, s.TotalBytes / 1048576.0, HumanSize(s.BytesPerSec),
                        eta.Length > 0 ? "  ·  " + eta : ""));
                };

                SetStatus(5, "게임 파일을 확인하는 중...", null);
                PatchPlan plan = patcher.BuildPlan(_manifest);
                Logger.Write(string.Format("검사 결과 : 누락 {0} · 변경 {1} · 삭제 {2} · {3:N1} MB",
                    plan.Missing.Count, plan.Changed.Count, plan.Obsolete.Count, plan.TotalBytes / 1048576.0));
                Logger.Write(string.Format("검사 캐시 : 적중 {0} · 계산 {1}", _cache.Hits, _cache.Misses));
                // Saved right after the plan is built, so the hashes computed during the check
                // persist even if the download later fails.
                _cache.Save();

                // The client is already up to date only when nothing is missing, nothing has
                // changed and nothing is obsolete.
                if (plan.Count == 0 && plan.Obsolete.Count == 0)
                {
                    Done("최신 상태입니다");
                    return;
                }

                SetStatus(0, string.Format("업데이트 {0}개 · {1:N1} MB",
                    plan.Count, plan.TotalBytes / 1048576.0), null);
                // The finally block restores the verify button, clears the speed text and releases
                // _patcher even when Apply throws.
                ShowCancel(true);
                bool ok;
                try { ok = patcher.Apply(_manifest, plan); }
                finally { ShowCancel(false); SetSpeed(""); _patcher = null; }
                _cache.Save();
                // 고른 색의 파일을 받지 못하면 기본 색으로 되돌려 다시 맞춘다
                if (!ok && !patcher.IsCancelled)
                {
                    // RevertUiColor returns false when no entry was swapped, so a failure with the
                    // default color falls straight through to the final messages.
                    if (colorOn && RevertUiColor())
                    {
                        Logger.Write("[UI 색상] 고른 색의 파일을 받지 못했다 — 기본 색 판으로 되돌려 다시 맞춘다");
                        // The second patcher shares the cache and callbacks but not
                        // ForceFullVerify. Its plan now targets the original ui.pak values.
                        Patcher p2 = new Patcher(_cfg.ResolveClientDir());
                        p2.Log = new Action<string>(Logger.Write);
                        p2.Cache = _cache;
                        p2.Progress = patcher.Progress;
                        p2.OnStats = patcher.OnStats;
                        _patcher = p2;
                        PatchPlan plan2 = p2.BuildPlan(_manifest);
                        bool ok2 = true;
                        // When the reverted plan is empty, ok2 stays true and the run ends as a
                        // success with the default color.
                        if (plan2.Count > 0 || plan2.Obsolete.Count > 0)
                        {
                            ShowCancel(true);
                            try { ok2 = p2.Apply(_manifest, plan2); }
                            finally { ShowCancel(false); SetSpeed(""); _patcher = null; }
                        }
                        else _patcher = null;
                        _cache.Save();
                        if (ok2)
                        {
                            Logger.Write("[UI 색상] 기본 색으로 진행한다");
                            Done("색상 파일 오류 · 기본 색으로 진행합니다");
                            return;
                        }
                        // When the fallback fails without being cancelled, control falls through
                        // to the final branches, where ok is false and the first patcher was not
                        // cancelled, so the generic partial-failure message is shown.
                        if (p2.IsCancelled) { Fail("업데이트를 취소했습니다  ·  다시 시작하면 이어서 받습니다"); return; }
                    }
                }

                if (ok) Done("업데이트 완료");
                else if (patcher.IsCancelled) Fail("업데이트를 취소했습니다  ·  다시 시작하면 이어서 받습니다");
                else Fail("일부 파일을 받지 못했습니다");
            }
            catch (Exception e)
            {
                // Any exception is logged in full, and only a generic message reaches the status
                // line.
                Logger.Write("[예외] " + e.ToString());
                Fail("오류가 발생했습니다");
            }
            finally
            {
                // Cleared on every path, including the early returns and the self-update exit.
                _busy = false;
                // Only one dev action runs, with this priority: screenshot, then preview capture,
                // then auto-pick. PreviewShot runs while TestPick is still set, so it can
                // preselect that number.
                if (!string.IsNullOrEmpty(ShotPath))
                    Ui(delegate { CaptureAndExit(); });
                else if (!string.IsNullOrEmpty(PreviewShotPath))
                    Ui(delegate { PreviewShot(); });
                else if (TestPick >= 0)
                {
                    // 검증용: 지정한 번호의 색상을 바로 고른다
                    int pk = TestPick; TestPick = -1;
                    Ui(delegate
                    {
                        // Number 0 means the default color and is accepted without a list entry,
                        // using hue 0 and saturation 100. Any other number must be in UsableColors
                        // or it is ignored.
                        int hue = 0, sat = 100; bool ok2 = pk == 0;
                        foreach (UiColorInfo x in UsableColors(_manifest))
                            if (x.id == pk) { hue = x.hue; sat = x.sat; ok2 = true; }
                        Logger.Write("[개발] --pick " + pk + (ok2 ? "" : " — 목록에 없는 번호라 무시"));
                        if (ok2) PickColor(pk, hue, sat);
                    });
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The brand sets both the title label and the window text; a
        /// missing brand.title falls back to the name followed by " 런처".
        /// </summary>
        void ApplyManifestToUi()
        {
            if (_manifest.brand != null && !string.IsNullOrEmpty(_manifest.brand.name))
            {
                _title.Text = _manifest.brand.name;
                Text = string.IsNullOrEmpty(_manifest.brand.title) ? _manifest.brand.name + " 런처" : _manifest.brand.title;
            }
            _verLabel.Text = "v" + _manifest.version;
            // An empty notice is replaced by a fixed "no notices" message.
            _notice.Text = string.IsNullOrEmpty(_manifest.notice) ? "안내 사항이 없습니다." : _manifest.notice;

            // 디스코드 버튼은 서버가 링크를 보낼 때만 보인다
            LinksInfo lk = _manifest.links;
            // A missing link hides the button again, which matters when a later run receives a
            // manifest without one.
            if (lk != null && !string.IsNullOrEmpty(lk.discord))
            {
                _discord.Tag = lk.discord;
                _discord.Visible = true;
            }
            else _discord.Visible = false;

            // UI 색상 버튼
            RefreshColorPick();
            StatsInfo st = _manifest.stats;
            if (st != null)
            {
                // Each value replaces the "--" placeholder only when it is non-empty, so missing
                // stats keep the previous text.
                if (!string.IsNullOrEmpty(st.players)) _playersVal.Text = st.players;
                if (!string.IsNullOrEmpty(st.exp)) _expVal.Text = st.exp;
                if (!string.IsNullOrEmpty(st.drop)) _dropVal.Text = st.drop;
            }
        }

        // 32자리 16진수(md5) 인지
        static bool IsHex32(string s)
        {
            // Accepts upper-case and lower-case hex digits; null or any length other than 32 is
            // rejected.
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        // 매니페스트의 ui_colors 중 쓸 수 있는 항목 (번호 1~99, 이름·md5·크기·경로 검증, 번호 중복 제외)
        static List<UiColorInfo> UsableColors(Manifest m)
        {
            // Never returns null. The first entry with a given id wins: for example, two entries
            // with id 3 leave only the first, and id 0 or 100 is dropped.
            List<UiColorInfo> list = new List<UiColorInfo>();
            if (m == null || m.ui_colors == null) return list;
            foreach (UiColorInfo e in m.ui_colors)
            {
                if (e == null || e.id < 1 || e.id > 99 || string.IsNullOrEmpty(e.name)) continue;
                if (!IsHex32(e.md5) || e.size <= 0 || !Patcher.IsSafeRelPath(e.url)) continue;
                bool dup = false;
                foreach (UiColorInfo l in list) if (l.id == e.id) dup = true;
                if (!dup) list.Add(e);
            }
            return list;
        }

        // 고른 색이 있으면 파일 목록의 UI 묶음 항목을 그 색의 파일로 잠깐 바꾼다 (원본값은 기억해 둔다)
        bool ApplyUiColor(Manifest m)
        {
            // Cleared first so that RevertUiColor after a run without a swap reports false instead
            // of restoring stale values.
            _uiEntry = null;
            // 0 means the default color, so nothing is swapped.
            int want = UserPrefs.LoadUiColor();
            if (want == 0 || m == null || m.files == null) return false;
            UiColorInfo c = null;
            foreach (UiColorInfo e in UsableColors(m)) if (e.id == want) c = e;
            if (c == null)
            {
                Logger.Write("[UI 색상] 고른 번호 " + want + " 가 서버 목록에 없다 — 기본 색으로 진행");
                return false;
            }
            foreach (FileEntry e in m.files)
            {
                if (e == null || e.path == null) continue;
                // Only the first entry whose normalized path equals UiPakPath is swapped; the loop
                // returns right after it.
                if (e.path.Replace('\\', '/').ToLowerInvariant() != UiPakPath) continue;
                _uiEntry = e;
                // The original md5, size and url are kept only in these fields, so RevertUiColor
                // can restore them during this run.
                _uiOrigMd5 = e.md5; _uiOrigSize = e.size; _uiOrigUrl = e.url;
                e.md5 = c.md5; e.size = c.size; e.url = c.url;
                Logger.Write("[UI 색상] " + c.id + " " + c.name + " 적용");
                return true;
            }
            Logger.Write("[UI 색상] 파일 목록에 창 그림 묶음 항목이 없다 — 기본 색으로 진행");
            return false;
        }

        /// <summary>
        /// Works once per swap: it restores the saved values and clears _uiEntry, so a second call
        /// returns false.
        /// </summary>
        bool RevertUiColor()
        {
            if (_uiEntry == null) return false;
            _uiEntry.md5 = _uiOrigMd5; _uiEntry.size = _uiOrigSize; _uiEntry.url = _uiOrigUrl;
            _uiEntry = null;
            return true;
        }

        // ---------------- UI 색상 ----------------
        void RefreshColorPick()
        {
            // The button stays hidden when the server offers no usable colors. A saved number that
            // is not in the list shows as "기본" with the default swatch.
            List<UiColorInfo> list = UsableColors(_manifest);
            if (list.Count == 0)
            {
                _colorPick.Visible = false;
                return;
            }
            int cur = UserPrefs.LoadUiColor();
            string sub = "기본";
            Color dot = Tint.Swatch(PreviewForm.NO_TINT, 100);
            foreach (UiColorInfo c in list)
            {
                if (c.id != cur) continue;
                sub = c.name;
                dot = Tint.Swatch(c.hue, c.sat);
            }
            _colorPick.Sub = sub;
            _colorPick.Dot = dot;
            _colorPick.Visible = true;
            _colorPick.Invalidate();
        }

        // --previewshot : 색 고르기 창을 띄워 그림이 준비되면 캡처하고 종료
        void PreviewShot()
        {
            // The path is cleared first so the capture happens only once.
            string path = PreviewShotPath;
            PreviewShotPath = null;
            List<UiColorInfo> usable = UsableColors(_manifest);
            PreviewForm pf = new PreviewForm(_manifest, usable, UserPrefs.LoadUiColor());
            pf.StartPosition = FormStartPosition.CenterScreen;
            pf.Show(this);
            if (TestPick >= 0) pf.Select(TestPick);     // --pick=N 과 함께면 그 번호를 고른 상태로
            // 그림이 준비될 때까지 (최대 약 10초) 기다렸다가 캡처
            int tries = 0;
            // A WinForms timer ticks on the UI thread every 200 ms; 50 ticks caps the wait at
            // about 10 seconds, after which it captures even if the image is not ready.
            System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
            tm.Interval = 200;
            tm.Tick += delegate
            {
                tries++;
                if (!pf.ImageReady && tries < 50) return;
                tm.Stop();
                try
                {
                    using (Bitmap bmp = new Bitmap(pf.Width, pf.Height))
                    {
                        // Renders the form into a bitmap through DrawToBitmap, unlike
                        // CaptureAndExit, which copies pixels from the screen.
                        pf.DrawToBitmap(bmp, new Rectangle(0, 0, pf.Width, pf.Height));
                        bmp.Save(path, ImageFormat.Png);
                    }
                    Logger.Write("[개발] 미리보기 캡처 " + path + " ready=" + pf.ImageReady);
                }
                catch (Exception e) { Logger.Write("[개발] 미리보기 캡처 실패 — " + e.Message); }
                _exiting = true;
                Application.Exit();
            };
            tm.Start();
        }

        // 색 고르기 창을 띄운다 (검사 중이거나 게임 실행 중엔 막는다)
        void ShowColorMenu()
        {
            // Color changes are refused while a check runs or any client is running, because the
            // choice rewrites ui.pak.
            if (_manifest == null) return;
            if (_busy) { _status.Text = "파일 확인이 끝난 뒤에 색상을 바꿀 수 있습니다"; return; }
            if (_games > 0) { _status.Text = "게임을 모두 끈 뒤에 색상을 바꿀 수 있습니다"; return; }
            List<UiColorInfo> usable = UsableColors(_manifest);
            if (usable.Count == 0) return;
            int cur = UserPrefs.LoadUiColor();
            bool found = false;
            foreach (UiColorInfo c in usable) if (c.id == cur) found = true;
            // A saved number the server no longer offers becomes -1, while 0 (the default) is
            // passed on unchanged.
            if (!found) cur = cur != 0 ? -1 : 0;
            using (PreviewForm pf = new PreviewForm(_manifest, usable, cur))
            {
                // A cancelled dialog or a negative PickedId leaves the preference unchanged.
                if (pf.ShowDialog(this) != DialogResult.OK || pf.PickedId < 0) return;
                PickColor(pf.PickedId, pf.PickedHue, pf.PickedSat);
            }
        }

        // 고른 색을 저장하고 런처를 다시 띄운다 (못 띄우면 이 자리에서 다시 검사)
        void PickColor(int id, int hue, int sat)
        {
            // The guards are repeated here because Work's TestPick path calls this directly
            // without going through ShowColorMenu. Picking the number already saved does nothing.
            if (_busy || _games > 0) return;
            if (id == UserPrefs.LoadUiColor()) return;
            // A hue outside 0–359 is replaced by 0 before saving.
            if (hue < 0 || hue > 359) hue = 0;
            if (!UserPrefs.SaveUiColor(id, hue, sat))
            {
                _status.Text = "색상 선택을 저장하지 못했습니다";
                return;
            }
            Logger.Write("[UI 색상] 유저 선택 " + id + " — 런처를 그 색으로 다시 띄운다");
            // When a new launcher process starts with --colorchanged, this one exits with _exiting
            // set so no close prompt appears.
            if (Program.RestartWith("--colorchanged"))
            {
                _exiting = true;
                Application.Exit();
                return;
            }
            // If the restart cannot be started, the check reruns in this process instead, with
            // _colorChanged forcing verification.
            RefreshColorPick();
            _colorChanged = true;
            StartWork(false);
        }

        // 이전 핑 측정을 멈춘다
        void StopPing()
        {
            if (_ping != null) { _ping.Stop(); _ping = null; }
        }

        /// <summary>
        /// A negative Ms shows as "--". Good, fair and poor grades map to green, amber and orange;
        /// any other grade is muted.
        /// </summary>
        void ShowPing(PingSample s)
        {
            if (_pingVal == null || _pingVal.IsDisposed) return;
            _pingVal.Text = s.Ms < 0 ? "--" : s.Ms.ToString();
            _pingVal.ForeColor = s.Grade == PingGrade.Good ? Sk.Ok
                : s.Grade == PingGrade.Fair ? Sk.Warn
                : s.Grade == PingGrade.Poor ? Tint.A(240, 120, 63) : Sk.Muted;
        }

        // 서버 상태: TCP 접속만 시험한다
        void ProbeServer()
        {
            // Runs on the worker thread. A missing host or a non-positive port skips the probe and
            // shows "서버 정보 없음".
            string host = _manifest.server != null ? _manifest.server.host : null;
            int port = _manifest.server != null ? _manifest.server.port : 0;

            if (string.IsNullOrEmpty(host) || port <= 0)
            {
                Ui(delegate { SetServerState("서버 정보 없음", Sk.Muted); });
                return;
            }

            bool up = false;
            try
            {
                using (TcpClient cli = new TcpClient())
                {
                    // The connection is given 2500 ms; on timeout up stays false. Disposing the
                    // TcpClient closes the socket either way.
                    IAsyncResult ar = cli.BeginConnect(host, port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(2500))
                    {
                        cli.EndConnect(ar);
                        up = true;
                    }
                }
            }
            catch (Exception e) { Logger.Write("[상태] 프로브 실패 : " + (e.Message ?? "")); }

            Logger.Write("[상태] " + (up ? "온라인" : "응답 없음"));
            // Both a timeout and a connection error show the same "server maintenance" state in
            // red.
            Ui(delegate { SetServerState(up ? "서버 정상" : "서버 점검 중", up ? Sk.Ok : Tint.A(232, 92, 84)); });
        }

        void SetServerState(string text, Color c)
        {
            // Checks for disposal because this runs through a queued BeginInvoke that may land
            // after the form has closed.
            if (_srvText == null || _srvText.IsDisposed) return;
            _srvText.Text = text;
            _srvDot.BackColor = c;
        }

        /// <summary>
        /// Success enables both play and verify.
        /// </summary>
        void Done(string msg)
        {
            SetStatus(100, msg, Sk.Ok);
            Ui(delegate { _play.Enabled = true; _verify.Enabled = true; });
        }

        void Fail(string msg)
        {
            // After a failure only verify is re-enabled, so play stays off until a later run ends
            // in Done.
            SetStatus(-1, msg + "  ·  자세한 내용은 logs 폴더", Tint.A(232, 92, 84));
            Ui(delegate { _verify.Enabled = true; });
        }

        // -------------------------------------------------------------
        // 매니페스트 수신 — JSON 을 바로 C# 객체로 푼다 (기본 길이 제한은 풀어 둔다)
        // -------------------------------------------------------------
        Manifest FetchManifest(string url)
        {
            // Turns on TLS 1.0 through 1.2 for WebClient. The catch covers runtimes that reject
            // one of these values.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { }

            string json;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "AionLauncher/1.0");
                    json = wc.DownloadString(new Uri(url));
                }
            }
            catch (Exception e)
            {
                Logger.Write("[오류] 매니페스트 수신 실패 : " + e.Message);
                return null;
            }

            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // JavaScriptSerializer refuses long JSON by default, so the limit is raised to
                // int.MaxValue.
                ser.MaxJsonLength = int.MaxValue;       // 큰 매니페스트 대비
                // JSON keys must match the Manifest member names, which is why those members use
                // lower-case, snake-style names.
                return ser.Deserialize<Manifest>(json);
            }
            catch (Exception e)
            {
                Logger.Write("[오류] 매니페스트 해석 실패 : " + e.Message);
                return null;
            }
        }

        // 게임 시작: ① 릴레이(PROXY) 기동 → ② 프로세스 실행 (마지막)
        // ----------------------------------------------------------------
        void OnPlay(object sender, EventArgs e)
        {
            // 직전 실행 직후의 재클릭은 무시
            if (_games > 0 && unchecked((uint)(Environment.TickCount - _playDoneTick)) < 1500u)
            {
                // Reached when a client is already running and less than 1500 ms have passed since
                // the previous OnPlay. The unsigned difference survives TickCount wrapping: a
                // previous tick of int.MaxValue-100 and a current tick of int.MinValue+400 give
                // 501, so the click is ignored.
                Logger.Write("[게임] 직전 실행 직후 클릭 — 무시");
                SetStatus(-1, "게임 실행 중 (" + _games + "개)  ·  잠시 후 다시 눌러 주세요", Sk.Ok);
                return;
            }

            // Blocks a fourth client; nothing else changes.
            if (_games >= MaxGames)   // 이미 상한만큼 실행됨 — 추가 실행 안 함
            {
                Logger.Write("[게임] 동시 실행 상한 " + MaxGames + "개 — 추가 실행 안 함");
                SetStatus(-1, "동시 실행은 최대 " + MaxGames + "개까지입니다", Sk.Ok);
                return;
            }

            try
            {
                _play.Enabled = false; _verify.Enabled = false;
                Logger.Section("게임 시작");

                string host = _manifest.server != null ? _manifest.server.host : "127.0.0.1";
                int port = _manifest.server != null ? _manifest.server.port : 2110;
                string connIp = host;
                int connPort = port;

                if (_manifest.relay != null && _manifest.relay.enabled)
                {
                    List<Relay.Map> maps = BuildRelayMaps(_manifest, host, port);

                    // 클라 여러 개 동시 실행: 이미 가동 중인 릴레이를 재사용한다
                    if (_relay != null && _games > 0)
                    {
                        // Later clients reuse the relay that is already running, so they connect
                        // through the same local ports and token.
                        Logger.Write("[릴레이] 가동 중인 릴레이 재사용 — 실행 중 클라 " + _games + "개");
                    }
                    else
                    {
                        // A relay left over with no running clients is stopped and replaced.
                        if (_relay != null) { _relay.Stop(); _relay = null; }
                        _relay = new Relay();
                        _relay.Log = delegate(string m) { Logger.Write(m); };

                        // 접속 토큰을 받아 릴레이에 넘긴다
                        if (_manifest.token != null && _manifest.token.enabled && !string.IsNullOrEmpty(_manifest.token.url))
                        {
                            // The token is fetched synchronously on the UI thread, so the window
                            // does not respond until the request returns or fails.
                            SetStatus(-1, "접속 인증 중...", null);
                            try
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Headers.Add("User-Agent", "AionLauncher/1.0");
                                    // The response is trimmed and handed to the relay before
                                    // Start.
                                    string tk = wc.DownloadString(new Uri(_manifest.token.url)).Trim();
                                    _relay.SetToken(tk);
                                    Logger.Write("[토큰] 발급 완료 (" + tk.Length + "자)");
                                }
                            }
                            catch (Exception te)
                            {
                                Logger.Write("[토큰] 발급 실패 — " + te.Message);
                                SetStatus(-1, "접속 인증에 실패했습니다  ·  잠시 후 다시 시도해 주세요", Tint.A(232, 92, 84));
                                // The relay has not been started yet, so it is dropped without
                                // Stop, and both buttons are restored for a retry.
                                _relay = null;                       // 아직 기동 전인 릴레이는 버린다
                                _play.Enabled = true; _verify.Enabled = true;
                                return;
                            }
                        }
                        _relay.Start(maps);
                    }
                    // With the relay on, the client connects to loopback on the first mapping's
                    // listen port instead of the real server.
                    connIp = "127.0.0.1";
                    connPort = maps.Count > 0 ? maps[0].Listen : port;
                }
                else Logger.Write("[릴레이] 사용 안 함 — 직결");

                // A null process leaves _games unchanged, so no exit handler is attached.
                GameRunner runner = new GameRunner(_cfg.ResolveClientDir());
                runner.Log = delegate(string m) { Logger.Write(m); };
                Process gp = runner.Start(_manifest, connIp, connPort);
                if (gp != null)
                {
                    int pid = gp.Id;
                    // The pid is captured before the handler is attached. EnableRaisingEvents is
                    // set after subscribing so Exited fires when the process ends; OnGameExited
                    // marshals back to the UI thread itself.
                    gp.Exited += delegate(object s2, EventArgs e2) { OnGameExited(pid); };
                    gp.EnableRaisingEvents = true;
                    _games++;
                    Logger.Write(string.Format("[게임] 실행 (pid {0}) — 실행 중 클라 {1}개", pid, _games));
                }

                // With no tracked client, the status still reports a launch and both buttons come
                // back.
                if (_games > 0) ShowGameCount();
                else
                {
                    SetStatus(100, "게임을 실행했습니다  ·  이 창은 켜 두세요", Sk.Ok);
                    _play.Enabled = true; _verify.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("[실행 실패] " + ex.ToString());
                SetStatus(-1, "게임을 실행하지 못했습니다  ·  자세한 내용은 logs 폴더", Tint.A(232, 92, 84));
                // The relay is stopped only when no other running client depends on it.
                if (_games == 0 && _relay != null) { _relay.Stop(); _relay = null; }
                // Verify stays disabled while any client is running.
                _play.Enabled = true; _verify.Enabled = _games == 0;
            }
            finally { _playDoneTick = Environment.TickCount; }
        }

        // 실행 중인 클라 수 표시
        void ShowGameCount()
        {
            // The play button changes to "추가 실행" and stays enabled so more clients can be started
            // up to MaxGames.
            _play.Text = "추가 실행";
            _play.Enabled = true;
            _verify.Enabled = false;       // 게임 실행 중엔 검사하지 않는다
            _bar.Value = 100;
            _status.Text = "게임 실행 중 (" + _games + "개)  ·  이 창은 켜 두세요";
            _status.ForeColor = Sk.Ok;
        }

        // 게임 종료: 마지막 클라가 끝나면 릴레이를 정리하고 다시 시작할 수 있게 한다
        void OnGameExited(int pid)
        {
            // Runs the update through Ui so _games changes only on the UI thread. The catch covers
            // a failed BeginInvoke when the window handle is already gone during shutdown.
            try { Ui(delegate
            {
                // The counter never goes below zero, even if more exits are reported than
                // launches.
                if (_games > 0) _games--;
                if (_games > 0)
                {
                    Logger.Write(string.Format("[게임] 종료 감지 (pid {0}) — 남은 클라 {1}개 · 릴레이 유지", pid, _games));
                    ShowGameCount();
                    return;
                }
                Logger.Write(string.Format("[게임] 종료 감지 (pid {0}) — 마지막 클라 · 릴레이 정리 후 재실행 가능 상태로 복구", pid));
                // The last exit stops the shared relay and restores the initial button text and
                // state.
                if (_relay != null) { _relay.Stop(); _relay = null; }
                _play.Text = "게임 시작";
                _play.Enabled = true; _verify.Enabled = true;
                _bar.Value = 100;
                _status.Text = "게임이 종료되었습니다  ·  다시 시작할 수 있습니다";
                _status.ForeColor = Tint.A(169, 188, 208);
            }); }
            catch (Exception ex) { Logger.Write("[게임] 종료 처리 생략 — " + ex.Message); }
        }

        // 릴레이 포트 매핑 (매니페스트의 maps, 없으면 단일 로그인 포트)
        static List<Relay.Map> BuildRelayMaps(Manifest m, string host, int loginPort)
        {
            // The caller guarantees m.relay is non-null, and the list always gets at least one
            // mapping. For example, {listen 7777, target_port 0} maps 7777 to host:7777, and a
            // legacy listen_port of 0 maps the login port to itself.
            List<Relay.Map> maps = new List<Relay.Map>();
            if (m.relay.maps != null && m.relay.maps.Count > 0)
            {
                foreach (RelayMap rm in m.relay.maps)
                {
                    Relay.Map map = new Relay.Map();
                    map.Listen = rm.listen;
                    map.TargetHost = host;
                    map.TargetPort = rm.target_port > 0 ? rm.target_port : rm.listen;
                    maps.Add(map);
                }
            }
            else
            {
                // 예전 매니페스트: 단일 포트
                Relay.Map map = new Relay.Map();
                map.Listen = m.relay.listen_port > 0 ? m.relay.listen_port : loginPort;
                map.TargetHost = host;
                map.TargetPort = loginPort;
                maps.Add(map);
            }
            return maps;
        }

        // --shot: 창을 앞으로 올려 화면을 캡처하고 종료
        void CaptureAndExit()
        {
            // Raises the window to topmost and foreground, pumps messages, waits 700 ms and pumps
            // again so the window is painted before CopyFromScreen reads the actual screen pixels.
            try
            {
                TopMost = true;
                Activate(); BringToFront();
                SetForegroundWindow(Handle);
                Application.DoEvents();
                Thread.Sleep(700);
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(Width, Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(Left, Top, 0, 0, new Size(Width, Height));
                    bmp.Save(ShotPath, ImageFormat.Png);
                }
            }
            catch (Exception e) { Logger.Write("[스샷 실패] " + e.Message); }
            // Exits even when the capture fails. Application.Exit closes with ApplicationExitCall,
            // so the FormClosing prompt does not appear.
            Application.Exit();
        }
    }
}
