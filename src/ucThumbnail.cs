/*
 * Draws one captured evidence item as a fixed-size card with a header row (move-previous,
 * move-next, number, delete), the screenshot, a capture-time/click-type line and an editable memo.
 * The card does not reorder or delete anything itself; button clicks, picture clicks and memo
 * edits are raised as events for the owner, and a left-button drag on the picture starts a Move
 * drag-drop carrying the card itself. Memo edits are written straight into the shared
 * EvidenceItem, while SetMemoSilent changes the text without doing so. Every size is given in 96
 * dpi logical pixels and converted through one static DPI factor shared by all cards. The card
 * owns the image in its PictureBox and disposes each image it replaces.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// No表示 + クリック画像 + 操作情報テキストボックス の縦サムネイル
    /// </summary>
    internal class ucThumbnail : Panel
    {
        // 論理サイズ（96dpi を 1.0 とした基準。高DPIでは実行時に拡大する）
        public const int THUMB_W = 200;
        /// <summary>
        /// Of the 240 logical px height, the header (26), info line (18) and memo (60) leave about
        /// 136 px for the picture.
        /// </summary>
        public const int THUMB_H = 240;

        private const int HEADER_H = 26;   // 上段ラベルパネル
        private const int INFO_H   = 18;   // 下段ラベル（時分秒・クリック種別）
        private const int MEMO_H   = 60;   // メモ欄
        /// <summary>
        /// After scaling, these bounds are passed to the renderer. The Zoom-mode PictureBox then
        /// fits whatever it returns into the card.
        /// </summary>
        private const int IMG_MAX_W = 400;
        private const int IMG_MAX_H = 280;

        /// <summary>
        /// Stays 0 until the first DpiScale or SetDeviceDpi call. It is static, so one value serves
        /// every card.
        /// </summary>
        private static float s_dpiScale;

        private readonly Label m_lblNo;
        private readonly PictureBox m_pic;
        private readonly Label m_lblInfo;
        private readonly TextBox m_txtMemo;
        private readonly Button m_btnUp;
        private readonly Button m_btnDown;
        private readonly Button m_btnDel;
        private readonly TableLayoutPanel m_header;
        private readonly ToolTip m_toolTip = new ToolTip();
        /// <summary>
        /// Press position and armed flag for starting a drag. The flag is cleared on button
        /// release, when the drag starts, or when a move arrives without the left button held.
        /// </summary>
        private Point m_dragStart;
        private bool m_dragArmed;

        /// <summary>96dpi(100%)を 1.0 とする実DPI倍率（Form.Scale と同じ値）。</summary>
        internal static float DpiScale()
        {
            // Reads the desktop DPI once and caches it; for example, 144 dpi gives 1.5. A failure
            // or a non-positive reading falls back to 1.
            if (s_dpiScale <= 0)
            {
                try
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        s_dpiScale = g.DpiX / 96f;
                }
                catch { s_dpiScale = 1f; }
                if (s_dpiScale <= 0) s_dpiScale = 1f;
            }
            return s_dpiScale;
        }

        /// <summary>親フォームのデバイスDPIを後から反映する（モニタを跨いだ時の保険）。</summary>
        internal static void SetDeviceDpi(int dpi)
        {
            // Non-positive values are ignored. The new factor affects only sizes computed
            // afterwards, so cards that are already built keep their size.
            if (dpi > 0) s_dpiScale = dpi / 96f;
        }

        /// <summary>96dpi 基準の論理 px を現在の DPI に変換する。</summary>
        internal static int Scaled(int logicalPx)
            => (int)Math.Round(logicalPx * DpiScale());

        /// <summary>
        /// This is the caller's object, not a copy. Memo typing changes its Memo, and UpdateNo and
        /// UpdateInfo read its other fields.
        /// </summary>
        public EvidenceItem Item { get; private set; }

        public event EventHandler Selected;
        public event EventHandler MoveUpRequested;
        public event EventHandler MoveDownRequested;
        public event EventHandler DeleteRequested;
        public event EventHandler MemoEdited;

        /// <summary>
        /// The default path loads and renders the original PNG right away.
        /// </summary>
        public ucThumbnail(EvidenceItem item) : this(item, true) { }

        /// <summary>
        /// <paramref name="loadImageFromFile"/> が false の場合、原本PNGの読み込み・描画リサイズを
        /// 行わず <see cref="PictureBox"/> を空のまま作成する。画像は呼び出し側が描画して
        /// <see cref="SetThumbnailImage"/> で設定する。
        /// </summary>
        public ucThumbnail(EvidenceItem item, bool loadImageFromFile)
        {
            Item = item;
            // At 150% scaling this gives a 300 × 360 px card.
            Width = Scaled(THUMB_W);
            Height = Scaled(THUMB_H);
            Margin = new Padding(4);
            BorderStyle = BorderStyle.FixedSingle;

            // ── ヘッダーパネル（← No. ✕ → を横並び）──
            // 列幅を Absolute に固定し、No はその幅いっぱいに広げて中央寄せする。
            m_header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Scaled(HEADER_H),
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0),
            };
            // The three arrow/delete columns are fixed at 30 logical px, and the number takes the
            // rest, about 110 px on a 200 px card.
            m_header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scaled(30)));
            m_header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scaled(30)));
            m_header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            m_header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scaled(30)));
            m_header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The button text stays empty and the Tag starts empty, so BtnArrow_Paint draws
            // nothing until SetMoveArrows provides a symbol.
            m_btnUp   = MakeHeaderButton("", "前へ移動");
            m_btnUp.Tag = "";
            m_btnUp.Paint += BtnArrow_Paint;
            m_btnUp.Click += (s, e) => MoveUpRequested?.Invoke(this, EventArgs.Empty);
            m_btnDown = MakeHeaderButton("", "次へ移動");
            m_btnDown.Tag = "";
            m_btnDown.Paint += BtnArrow_Paint;
            m_btnDown.Click += (s, e) => MoveDownRequested?.Invoke(this, EventArgs.Empty);

            m_lblNo = new Label
            {
                Dock = DockStyle.Fill,
                Text = item.No.ToString(),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Yu Gothic UI", 10, FontStyle.Bold),
                Margin = new Padding(0),
            };

            // Unlike the move buttons, the delete button shows its glyph as ordinary button text.
            m_btnDel  = MakeHeaderButton("✕", "削除");
            m_btnDel.ForeColor = Color.Crimson;
            m_btnDel.Click += (s, e) => DeleteRequested?.Invoke(this, EventArgs.Empty);

            m_header.Controls.Add(m_btnUp,   0, 0);
            m_header.Controls.Add(m_btnDown, 1, 0);
            m_header.Controls.Add(m_lblNo,   2, 0);
            m_header.Controls.Add(m_btnDel,  3, 0);

            // ── スクリーンショット ──
            m_pic = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand,
            };
            m_pic.Click += (s, e) => Selected?.Invoke(this, EventArgs.Empty);
            // Only the left button arms a drag. A plain click still raises Selected.
            m_pic.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                m_dragStart = e.Location;
                m_dragArmed = true;
            };
            m_pic.MouseMove += (s, e) =>
            {
                if (!m_dragArmed) return;
                // MouseUp を取り逃した場合の保険（ボタン離しで解除）
                if ((e.Button & MouseButtons.Left) == 0) { m_dragArmed = false; return; }
                // The drag starts only once the pointer leaves the system drag rectangle around
                // the press point. With a 4×4 DragSize, a 3 px move in both directions still
                // counts as a click.
                Size ds = SystemInformation.DragSize;
                if (Math.Abs(e.X - m_dragStart.X) < ds.Width && Math.Abs(e.Y - m_dragStart.Y) < ds.Height)
                    return;
                // The flag is cleared before the drag starts, so one press produces at most one
                // drag.
                m_dragArmed = false;
                DoDragDrop(this, DragDropEffects.Move);
            };
            m_pic.MouseUp += (s, e) => m_dragArmed = false;

            // ── 操作情報（例: 10:23:45 / 左クリック）──
            m_lblInfo = new Label
            {
                Dock = DockStyle.Bottom,
                Height = Scaled(INFO_H),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold),
            };

            // ── メモ欄 ──
            m_txtMemo = new TextBox
            {
                Dock = DockStyle.Bottom,
                Multiline = true,
                Height = Scaled(MEMO_H),
                ScrollBars = ScrollBars.Vertical,
                Text = item.Memo ?? string.Empty,
            };
            m_txtMemo.TextChanged += TxtMemo_TextChanged;

            // Docking runs from the last-added control backwards. The memo therefore takes the
            // very bottom, the info line sits above it, the header takes the top, and the picture
            // fills what is left.
            Controls.Add(m_pic);
            Controls.Add(m_header);
            Controls.Add(m_lblInfo);
            Controls.Add(m_txtMemo);

            // 配色は暗/明テーマを反映する
            ApplyTheme();

            // When false, the picture stays blank until the owner calls SetThumbnailImage.
            if (loadImageFromFile)
                UpdateImage();
            UpdateInfo();
        }

        /// <summary>
        /// テーマを変えた時に配色を反映する。
        /// 左クリック=赤系 / 右クリック=青系 は暗背景でも読めるよう明るい色に差し替える。
        /// </summary>
        public void ApplyTheme()
        {
            // Also repaints the arrows, whose colour is read from the palette at paint time, and
            // recolours the info line through UpdateInfo.
            var pal = clsTheme.Pal;
            BackColor = pal.CardBack;
            m_header.BackColor = pal.SurfaceAlt;
            m_pic.BackColor = pal.CardBack;
            m_lblInfo.BackColor = pal.SurfaceAlt;
            m_lblNo.ForeColor = pal.TextPrimary;
            m_txtMemo.BackColor = pal.InputBack;
            m_txtMemo.ForeColor = pal.InputFore;
            ApplyHeaderButton(m_btnUp, pal);
            ApplyHeaderButton(m_btnDown, pal);
            ApplyHeaderButton(m_btnDel, pal);
            m_btnUp.Invalidate();
            m_btnDown.Invalidate();
            // The delete glyph uses the same colours as the left-click info text.
            m_btnDel.ForeColor = pal.IsDark ? Color.FromArgb(255, 110, 130) : Color.Crimson;
            UpdateInfo();
        }

        private static void ApplyHeaderButton(Button b, clsTheme.Palette pal)
        {
            b.BackColor = pal.SurfaceAlt;
            b.ForeColor = pal.TextPrimary;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = pal.Border;
        }

        private void UpdateInfo()
        {
            // Any click type other than Left is shown as a right click in blue. HH is the 24-hour
            // clock.
            bool isLeft = Item.Type == ClickType.Left;
            string typeText = isLeft ? "左クリック" : "右クリック";
            m_lblInfo.Text = Item.CapturedAt.ToString("HH:mm:ss") + " / " + typeText;
            bool dark = clsTheme.Pal.IsDark;
            if (isLeft)
                m_lblInfo.ForeColor = dark ? Color.FromArgb(255, 110, 130) : Color.Crimson;
            else
                m_lblInfo.ForeColor = dark ? Color.FromArgb(120, 180, 255) : Color.RoyalBlue;
        }

        /// <summary>ヘッダーの操作ボタン（矢印・削除）の共通スタイル。Margin/Padding を詰めて作る。</summary>
        private Button MakeHeaderButton(string text, string tooltip)
        {
            // Every header button shares the card's single ToolTip, which Dispose releases.
            Button b = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(1),
                Padding = new Padding(0),
                TabStop = false,
                Font = new Font("Yu Gothic UI", 9f),
            };
            m_toolTip.SetToolTip(b, tooltip);
            return b;
        }

        /// <summary>
        /// Runs on every keystroke, writing the text into the shared item and notifying the owner
        /// each time.
        /// </summary>
        private void TxtMemo_TextChanged(object sender, EventArgs e)
        {
            Item.Memo = m_txtMemo.Text;
            MemoEdited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Call this after the owner renumbers Item.No; the label is not refreshed on its own.
        /// </summary>
        public void UpdateNo()
        {
            m_lblNo.Text = Item.No.ToString();
        }

        /// <summary>
        /// 移動ボタンに描く矢印記号と有効/無効を設定する。
        /// </summary>
        /// <param name="prevText">前へ移動ボタンに描く矢印記号（空なら何も描かない）</param>
        /// <param name="nextText">次へ移動ボタンに描く矢印記号（空なら何も描かない）</param>
        /// <param name="prevEnabled">false なら前へ移動ボタンを無効化</param>
        /// <param name="nextEnabled">false なら次へ移動ボタンを無効化</param>
        public void SetMoveArrows(string prevText, string nextText,
            bool prevEnabled, bool nextEnabled)
        {
            // A null symbol counts as empty, so no arrow is drawn. Invalidate is needed because
            // the arrow is painted from Tag.
            m_btnUp.Tag = prevText ?? "";
            m_btnUp.Enabled = prevEnabled;
            m_btnUp.Invalidate();

            m_btnDown.Tag = nextText ?? "";
            m_btnDown.Enabled = nextEnabled;
            m_btnDown.Invalidate();
        }

        /// <summary>ボタン上に矢印記号（← → ↑ ↓）を Paint で描く。ラベル未指定なら何も描かない。</summary>
        private static void BtnArrow_Paint(object sender, PaintEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;

            // Symbols other than the four arrows, and an empty Tag, leave the button blank.
            string s = btn.Tag as string ?? "";
            if (s.Length == 0) return;

            Rectangle r = btn.ClientRectangle;
            int cx = r.Width / 2;
            int cy = r.Height / 2;
            // The triangle half-size is a quarter of the shorter side, with a minimum of 3. A
            // 30×24 button gives 6, so the arrow is 12 px across and centred.
            int size = Math.Max(3, Math.Min(r.Width, r.Height) / 4);
            Point[] tri;
            if (s == "←")
                tri = new[] { new Point(cx - size, cy), new Point(cx + size, cy - size), new Point(cx + size, cy + size) };
            else if (s == "→")
                tri = new[] { new Point(cx + size, cy), new Point(cx - size, cy - size), new Point(cx - size, cy + size) };
            else if (s == "↑")
                tri = new[] { new Point(cx, cy - size), new Point(cx - size, cy + size), new Point(cx + size, cy + size) };
            else if (s == "↓")
                tri = new[] { new Point(cx, cy + size), new Point(cx - size, cy - size), new Point(cx + size, cy - size) };
            else
                return;

            // Disabled buttons draw the arrow in the border colour so it appears greyed out.
            Color arrowColor = btn.Enabled ? clsTheme.Pal.TextPrimary : clsTheme.Pal.Border;
            var g = e.Graphics;
            // The previous smoothing mode is restored so the rest of the button's painting is
            // unaffected.
            var mode = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var br = new SolidBrush(arrowColor))
                g.FillPolygon(br, tri);
            g.SmoothingMode = mode;
        }

        /// <summary>原本画像に●を重ねて表示用サムネイルを描く（一覧の再描画用）</summary>
        public static Bitmap RenderThumbnailFor(Bitmap source, EvidenceItem item)
        {
            // Renders from a bitmap the caller already holds rather than from the file. The result
            // is meant to be handed to SetThumbnailImage.
            return clsCapture.RenderThumbnail(source, item.MarkerX, item.MarkerY, item.Type,
                Scaled(IMG_MAX_W), Scaled(IMG_MAX_H));
        }

        public void UpdateImage()
        {
            // If reading or rendering throws, the exception is swallowed and the current image
            // stays.
            try
            {
                SetThumbnailImage(
                    clsCapture.RenderThumbnailFromFile(
                        Item.OriginalPath,
                        Item.MarkerX,
                        Item.MarkerY,
                        Item.Type,
                        Scaled(IMG_MAX_W),
                        Scaled(IMG_MAX_H)));
            }
            catch { }
        }

        /// <summary>外部で描画したサムネイル画像を設定する（以後の Dispose はこのコントロールが行う）</summary>
        public void SetThumbnailImage(Image image)
        {
            // The control takes ownership of the image either way; if the picture is already
            // disposed, the incoming image is disposed at once.
            if (m_pic.IsDisposed)
            {
                image?.Dispose();
                return;
            }
            Image old = m_pic.Image;
            m_pic.Image = image;
            // 同じ画像を再設定した場合は破棄せず、差し替えで消えたものだけ解放する
            if (!ReferenceEquals(old, image))
                old?.Dispose();
        }

        /// <summary>メモ欄の文字列を変える場合（読込時など）に <see cref="MemoEdited"/> を発火させない内部同期</summary>
        public void SetMemoSilent(string text)
        {
            // Returns early when the text is unchanged. Otherwise the handler is detached during
            // the assignment, so neither Item.Memo nor MemoEdited is touched.
            if (m_txtMemo.Text == text) return;
            m_txtMemo.TextChanged -= TxtMemo_TextChanged;
            m_txtMemo.Text = text ?? string.Empty;
            m_txtMemo.TextChanged += TxtMemo_TextChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the tooltip and the current image, and clears the PictureBox reference
            // before the base class disposes the child controls.
            if (disposing && m_pic != null)
            {
                m_toolTip.Dispose();
                if (m_pic.Image != null)
                {
                    m_pic.Image.Dispose();
                    m_pic.Image = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
