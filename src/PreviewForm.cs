/*
 * Shows a borderless dialog where the user picks a UI color from a row of chips, with a preview
 * image for each color loaded in the background. The constructor builds one Entry per color behind
 * a leading untinted default, Build creates one Chip per Entry in the same order, and Select keeps
 * the chip highlight, caption, apply button and picture in step with the chosen id. ShowImage
 * serves images from a per-id cache or starts one background thread per id that reads or downloads
 * the file and hands the bitmap back to the UI thread through BeginInvoke. Pressing apply copies
 * the selection into the Picked fields and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AionLauncher
{
    /// <summary>UI 색상 미리보기 창. 위쪽은 색 칩(지금 쓰는 색에는 ● 표시), 아래는 큰 미리보기 그림(창 전체로
    /// 늘리지 않고 Zoom으로 비례 축소). "이 색으로 적용" 버튼으로 id+색 조정값을 넘겨주며 OK를 준다.</summary>
    public class PreviewForm : Form
    {
        /// <summary>
        /// One selectable color: the id reported back, the hue and saturation used for the chip
        /// swatch and returned on apply, the chip caption, and the image path that is joined to the
        /// manifest's base URL.
        /// </summary>
        class Entry { public int Id; public int Hue; public int Sat; public string Name; public string Preview; }

        /// <summary>
        /// Fixed client size plus the heights of the title strip, chip row and bottom bar; the
        /// picture frame gets what remains, e.g. its top is 40 + 54 + 10 = 104 and its height is
        /// 690 - 104 - 74 = 512.
        /// </summary>
        const int W = 1000, H = 690, TBAR = 34, CHIP_H = 54, BOT = 74;
        public const int NO_TINT = -1000;   // 색을 입히지 않는 기본 칩의 hue
        readonly List<Entry> _items = new List<Entry>();
        readonly List<Chip> _chips = new List<Chip>();
        /// <summary>
        /// Decoded preview bitmaps by entry id. The form owns them: they go onto the picture box as
        /// they are and are all disposed in Dispose.
        /// </summary>
        readonly Dictionary<int, Image> _cache = new Dictionary<int, Image>();
        /// <summary>
        /// Ids whose image is being fetched, so reselecting a chip during a download starts no
        /// second thread. It is read and changed only on the UI thread, in ShowImage and in the
        /// BeginInvoke callback.
        /// </summary>
        readonly Dictionary<int, bool> _loading = new Dictionary<int, bool>();
        readonly string _baseUrl;
        readonly int _currentId;

        /// <summary>
        /// Id of the selected entry; the constructor and Select only ever set it to an id that
        /// exists in _items.
        /// </summary>
        int _sel;
        PictureBox _pic;
        Label _msg, _name;
        FlatBtn _apply, _close;

        /// <summary>"이 색으로 적용"으로 고른 색의 id와 색 조정값.</summary>
        public int PickedId, PickedHue, PickedSat;
        /// <summary>선택한 색의 그림 표시가 끝났는지. 불러오는 중이면 false.</summary>
        public bool ImageReady;

        public PreviewForm(Manifest m, List<UiColorInfo> colors, int currentId)
        {
            // Stays -1 when the dialog closes any other way, because only the apply handler sets
            // the Picked fields.
            PickedId = -1;
            // Trailing slashes are trimmed so the later join with "/" does not double them; a
            // missing base URL becomes empty, which ShowImage treats as having no preview.
            _baseUrl = (m.base_url ?? "").TrimEnd('/');
            _currentId = currentId;
            _sel = currentId;
            // 첫 칩은 색을 입히지 않는 기본.
            _items.Add(new Entry { Id = 0, Hue = NO_TINT, Sat = 100,
                                   Name = "기본", Preview = m.ui_default_preview });
            foreach (UiColorInfo c in colors)
                _items.Add(new Entry { Id = c.id, Hue = c.hue, Sat = c.sat, Name = c.name, Preview = c.preview });

            // If the current id is not among the entries, the selection falls back to the default
            // entry (id 0).
            bool found = false;
            foreach (Entry e in _items) if (e.Id == _sel) found = true;
            if (!found) _sel = 0;

            Text = "UI 색상 미리보기";
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(W, H);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Sk.Abyss;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            KeyDown += OnEscapeKey;
            // Build must run before Select, which indexes the chips and sets the name label and
            // apply button. The image cannot load yet because the handle does not exist; OnShown
            // repeats that step.
            Build();
            Select(_sel);
        }

        void Build()
        {
            // ── 제목바 (Esc로도 닫는다) ──
            Label t = new Label();
            t.Text = "UI 색상 미리보기";
            t.Font = Sk.F(10f, FontStyle.Bold);
            t.ForeColor = Sk.Silver;
            t.Bounds = new Rectangle(16, 0, 400, TBAR);
            t.TextAlign = ContentAlignment.MiddleLeft;
            t.BackColor = Color.Transparent;
            Controls.Add(t);

            Label x = new Label();
            x.Text = "✕";
            x.Font = Sk.F(10f, FontStyle.Regular);
            x.ForeColor = Sk.Muted;
            x.Bounds = new Rectangle(W - 44, 0, 44, TBAR);
            x.TextAlign = ContentAlignment.MiddleCenter;
            x.Cursor = Cursors.Hand;
            // The ✕ label needs its own click handler because WndProc leaves its area as client
            // area.
            x.Click += delegate { Close(); };
            Controls.Add(x);

            // ── 색 칩들 ──
            int count = _items.Count, gap = 6, left = 16;
            int totalW = W - left * 2;
            // Chips split the width evenly with integer division. For example, 5 entries give (968
            // - 24) / 5 = 188, placed at x = 16, 210, 404 and so on, which leaves up to count - 1
            // pixels unused at the right.
            int cw = (totalW - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++)
            {
                Entry e = _items[i];
                Chip ch = new Chip();
                ch.Bounds = new Rectangle(left + i * (cw + gap), 40, cw, CHIP_H);
                ch.Label = e.Name;
                ch.Dot = Tint.Swatch(e.Hue, e.Sat);
                ch.Current = (e.Id == _currentId);
                // Copying the id into a local gives each click handler its own entry.
                int id = e.Id;
                ch.Click += delegate { Select(id); };
                _chips.Add(ch);
                Controls.Add(ch);
            }

            // ── 미리보기 (Zoom, 전체 늘리지 않음) ──
            int picTop = 40 + CHIP_H + 10;
            Panel frame = new Panel();
            frame.Bounds = new Rectangle(16, picTop, W - 32, H - picTop - BOT);
            frame.BackColor = Color.FromArgb(10, 10, 12);
            Controls.Add(frame);

            _pic = new PictureBox();
            _pic.Dock = DockStyle.Fill;
            _pic.SizeMode = PictureBoxSizeMode.Zoom;
            _pic.BackColor = Color.FromArgb(10, 10, 12);
            frame.Controls.Add(_pic);

            _msg = new Label();
            _msg.Dock = DockStyle.Fill;
            _msg.TextAlign = ContentAlignment.MiddleCenter;
            _msg.Font = Sk.F(10f, FontStyle.Regular);
            _msg.ForeColor = Sk.Muted;
            _msg.BackColor = Color.FromArgb(10, 10, 12);
            _msg.Text = "미리보기를 불러오는 중...";
            frame.Controls.Add(_msg);
            // The message label lies over the picture box in the same frame. ShowImage hides or
            // shows it instead of swapping controls.
            _msg.BringToFront();

            // ── 하단 ──
            _name = new Label();
            _name.Bounds = new Rectangle(18, H - 60, 520, 44);
            _name.Font = Sk.F(10f, FontStyle.Regular);
            _name.ForeColor = Sk.Silver;
            _name.TextAlign = ContentAlignment.MiddleLeft;
            _name.BackColor = Color.Transparent;
            Controls.Add(_name);

            _close = new FlatBtn();
            _close.Primary = false;
            _close.Bounds = new Rectangle(W - 316, H - 60, 100, 44);
            _close.Text = "닫기";
            _close.Font = Sk.F(9f, FontStyle.Regular);
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            _apply = new FlatBtn();
            _apply.Primary = true;
            _apply.C1 = Tint.A(90, 215, 248); _apply.C2 = Tint.A(37, 166, 212);
            _apply.Bounds = new Rectangle(W - 206, H - 60, 190, 44);
            _apply.Text = "이 색으로 적용";
            _apply.Font = Sk.F(10.5f, FontStyle.Bold);
            _apply.Click += delegate
            {
                Entry e = Find(_sel);
                if (e == null) return;
                PickedId = e.Id;
                // The NO_TINT marker of the default entry never leaves the form. Its hue is
                // reported as 0.
                PickedHue = (e.Hue == NO_TINT) ? 0 : e.Hue;
                PickedSat = e.Sat;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_apply);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no system border, the form draws its own 1-pixel outline and a line under the
            // title strip.
            using (Pen p = new Pen(Sk.Edge))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (Pen p = new Pen(Sk.Edge))
                e.Graphics.DrawLine(p, 0, TBAR, Width, TBAR);
        }

        /// <summary>
        /// Linear search that returns the first entry with the id, or null. A color whose id is 0
        /// would be shadowed by the default entry.
        /// </summary>
        Entry Find(int id)
        {
            foreach (Entry e in _items) if (e.Id == id) return e;
            return null;
        }

        /// <summary>id의 칩을 고르고 이름 줄, 적용 버튼, 미리보기 그림을 맞춘다.</summary>
        public void Select(int id)
        {
            Entry e = Find(id);
            if (e == null) return;
            _sel = id;
            // Relies on _chips[i] being the chip for _items[i], which Build guarantees by creating
            // them in the same order.
            for (int i = 0; i < _items.Count; i++)
            {
                _chips[i].Selected = (_items[i].Id == id);
                _chips[i].Invalidate();
            }
            _name.Text = e.Name + (id == _currentId ? "   ·   지금 쓰는 색" : "   ·   적용하면 런처가 이 색으로 다시 뜹니다");
            // Applying the color already in use is blocked, so OK is only returned for a change.
            _apply.Enabled = (id != _currentId);
            ShowImage(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Entry cur = Find(_sel);
            if (cur != null) ShowImage(cur);       // 핸들이 생긴 뒤라 이제 그림을 불러올 수 있다
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The picture box is detached first so it never paints a bitmap that was just
                    // disposed. Errors while releasing are swallowed so base.Dispose still runs.
                    if (_pic != null) _pic.Image = null;
                    foreach (Image im in _cache.Values) im.Dispose();
                    _cache.Clear();
                }
                catch { }
            }
            base.Dispose(disposing);
        }

        void ShowImage(Entry e)
        {
            // Reset on every call. The cached and no-preview paths set it back to true at once; a
            // download leaves it false until the callback finishes.
            ImageReady = false;
            if (!IsHandleCreated) return;           // 아직 띄워지지 않았으면 핸들이 없어 BeginInvoke가 못 간다
            Image cached;
            if (_cache.TryGetValue(e.Id, out cached))
            {
                _pic.Image = cached;
                _msg.Visible = false;
                ImageReady = true;
                return;
            }
            _pic.Image = null;
            _msg.Visible = true;
            // An empty path, a path rejected by Patcher.IsSafeRelPath, or an empty base URL all
            // end here without any request.
            if (string.IsNullOrEmpty(e.Preview) || !Patcher.IsSafeRelPath(e.Preview) || _baseUrl.Length == 0)
            {
                // 그림이 없어도 색은 적용할 수 있으니 준비된 것으로 둔다.
                _msg.Text = "이 색은 미리보기 그림이 없습니다";
                ImageReady = true;
                return;
            }
            _msg.Text = "미리보기를 불러오는 중...";

            // A fetch for this id is already running. Its callback shows the result if this id is
            // still selected then.
            if (_loading.ContainsKey(e.Id)) return;
            _loading[e.Id] = true;
            int id = e.Id;
            // Backslashes in the manifest path become URL separators, e.g. base B and "p\a.png"
            // give B + "/p/a.png".
            string url = _baseUrl + "/" + e.Preview.Replace('\\', '/');
            new Thread(delegate()
            {
                // Any failure leaves got null and is logged; the callback then shows the
                // could-not-load message and still sets ImageReady.
                Image got = null;
                try
                {
                    // A base URL that is a local path yields a file URI and is read from disk
                    // unless it is a network share; every other scheme must be https.
                    Uri u = new Uri(url);
                    byte[] bytes;
                    if (u.IsFile)
                    {
                        if (u.IsUnc) throw new InvalidOperationException("네트워크 공유 경로는 허용되지 않습니다");
                        bytes = File.ReadAllBytes(u.LocalPath);
                    }
                    else
                    {
                        if (u.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("https 만 허용");
                        // Sets the process-wide ServicePointManager protocols to TLS 1.0 through
                        // 1.2 before downloading. If that throws, the download goes ahead with the
                        // existing setting.
                        try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; }
                        catch { }
                        using (System.Net.WebClient wc = new System.Net.WebClient())
                        {
                            wc.Headers.Add("User-Agent", "AionLauncher/" + SelfUpdate.CurrentVersion);
                            bytes = wc.DownloadData(u);
                        }
                    }
                    // Images over 8 MiB are refused before decoding and end in the failure
                    // message.
                    if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("그림이 너무 큽니다");
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image img = Image.FromStream(ms))
                        got = new Bitmap(img);   // MemoryStream이 닫혀도 그림은 남는다
                }
                catch (Exception ex)
                {
                    Logger.Write("[UI 색상] 미리보기 그림 실패 (" + id + ") — " + ex.Message);
                }
                try
                {
                    // BeginInvoke throws once the form's handle is gone, for example after the
                    // user closes the dialog mid-download. The background thread then just ends
                    // and disposes the bitmap that the form will never cache.
                    this.BeginInvoke((Action)delegate
                    {
                        // Runs on the UI thread. A good bitmap is cached even if the user has
                        // moved on, so returning to that chip shows it without another download. A
                        // failed load is not cached, so the next selection tries again.
                        _loading.Remove(id);
                        if (got != null) _cache[id] = got;
                        if (_sel != id) return;       // 그 사이에 다른 색으로 바꿨으면 화면에는 띄우지 않는다
                        if (got != null) { _pic.Image = got; _msg.Visible = false; }
                        else _msg.Text = "미리보기 그림을 불러오지 못했습니다 (색은 적용할 수 있습니다)";
                        ImageReady = true;
                    });
                }
                catch { if (got != null) got.Dispose(); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>제목바를 손잡이로 만든다. 오른쪽 ✕ 자리는 누를 수 있게 뺀다.</summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After default handling, a point that the hit test reports as client area (1) inside
            // the title strip and left of the ✕ is reported as caption (2), so the borderless form
            // can be dragged there. LParam holds the screen x and y in its low and high 16 bits;
            // the short casts keep negative coordinates from monitors left of or above the primary
            // one.
            if (m.Msg == 0x84 && (int)m.Result == 1)
            {
                Point p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                if (p.Y < TBAR && p.X < W - 44) m.Result = (IntPtr)2;
            }
        }

        void OnEscapeKey(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
        }

        /// <summary>둥근 색 칩 하나. 눌러 고른다.</summary>
        class Chip : Control
        {
            /// <summary>
            /// Set by the form before painting: Dot is the swatch fill, Selected adds the highlight
            /// and bold caption, and Current adds the trailing ● mark.
            /// </summary>
            public Color Dot;
            public bool Selected, Current;
            bool _hover;
            public string Label = "";

            public Chip()
            {
                // Owner-drawn and double-buffered so repaints on hover and selection do not
                // flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Sk.Abyss);
                // Inset by one pixel and shrunk by three so the 2.2-pixel selected outline stays
                // inside the control.
                Rectangle rc = new Rectangle(1, 1, Width - 3, Height - 3);
                using (GraphicsPath gp = Theme.RoundRect(rc, 6))
                {
                    using (SolidBrush b = new SolidBrush(Selected || _hover ? Sk.Panel2 : Sk.Panel))
                        g.FillPath(b, gp);
                    using (Pen p = new Pen(Selected ? Theme.Cyan : Sk.Edge, Selected ? 2.2f : 1f))
                        g.DrawPath(p, gp);
                }
                // 색 점과 이름
                int d = 18;
                // An 18-pixel swatch centered horizontally near the top, ringed in translucent
                // white so it stands out from the panel fill.
                using (SolidBrush b = new SolidBrush(Dot))
                    g.FillEllipse(b, (Width - d) / 2, 8, d, d);
                using (Pen p = new Pen(Color.FromArgb(180, 255, 255, 255), 1.1f))
                    g.DrawEllipse(p, (Width - d) / 2, 8, d, d);

                // The caption sits at y 28 to 50 under the swatch and ends in an ellipsis when the
                // chip is too narrow.
                using (Font f = Theme.F(8.5f, Selected ? FontStyle.Bold : FontStyle.Regular))
                    TextRenderer.DrawText(g, Label + (Current ? " ●" : ""), f, new Rectangle(0, 28, Width, 22),
                        Selected ? Theme.Text : Sk.Silver,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
