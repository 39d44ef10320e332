/*
 * Shows a borderless, topmost window over the whole virtual screen, paints the supplied screenshot
 * on it and lets the user drag out a rectangle. The selection is kept in client coordinates. It is
 * shifted by the virtual screen's origin only when the form is built and in Accept. Releasing a
 * left drag of at least MIN_SIZE in both directions accepts the rectangle at once, Enter accepts
 * the current selection and Esc cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 範囲の選択画面。仮想画面全体を覆い、渡されたスクリーンショットの上でドラッグして範囲を選ぶ。
    /// 初期範囲があれば枠で表示し、Enter でその範囲に決定する。Esc で取り消し。
    /// </summary>
    public class frmRegionSelect : Form
    {
        // これより小さいドラッグはクリック扱いで範囲にしない(px)
        private const int MIN_SIZE = 4;

        /// <summary>
        /// Drawn at the client origin at its own size; nothing in this class disposes it.
        /// </summary>
        private readonly Bitmap m_background;
        private readonly Rectangle m_virtualRect;
        // 選択中の範囲（フォームのクライアント座標）
        private Rectangle? m_selection;
        private Point m_dragStart;
        private bool m_dragging;

        /// <summary>選ばれた範囲（仮想画面座標。OK 時のみ有効）</summary>
        public Rectangle? SelectedRegion { get; private set; }

        public frmRegionSelect(Bitmap background, Rectangle virtualRect, Rectangle? initial)
        {
            m_background = background;
            m_virtualRect = virtualRect;
            if (initial != null)
            {
                Rectangle r = initial.Value;
                // Converts screen coordinates to client coordinates; for example, with the virtual
                // screen at (-1920, 0), an initial rectangle at (100, 50) becomes (2020, 50).
                r.Offset(-virtualRect.X, -virtualRect.Y);
                m_selection = r;
            }

            Text = "範囲の選択";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = virtualRect;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Double buffering avoids flicker, because every mouse move during a drag repaints the
            // whole form.
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (m_background != null)
                g.DrawImage(m_background, 0, 0, m_background.Width, m_background.Height);

            // 選択範囲の外側を暗くする
            using (Region dim = new Region(ClientRectangle))
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(110, Color.Black)))
            {
                // With no selection, the whole screen is dimmed.
                if (m_selection != null)
                    dim.Exclude(m_selection.Value);
                g.FillRegion(shade, dim);
            }

            using (Font font = new Font("Yu Gothic UI", 11f, FontStyle.Bold))
            {
                string guide = "ドラッグで範囲を選択" + (m_selection != null && !m_dragging ? "／Enter でこの範囲に決定" : "") + "／Esc で取り消し";
                g.FillRectangle(Brushes.Black, 8, 8, g.MeasureString(guide, font).Width + 8, font.Height + 8);
                g.DrawString(guide, font, Brushes.White, 12, 12);

                if (m_selection != null)
                {
                    Rectangle sel = m_selection.Value;
                    using (Pen pen = new Pen(Color.Red, 2f))
                        g.DrawRectangle(pen, sel);
                    // The size label sits just above the frame and is clamped to y = 0 when the
                    // frame touches the top edge.
                    g.DrawString(sel.Width + "×" + sel.Height, font, Brushes.Red, sel.X, Math.Max(0, sel.Y - font.Height - 2));
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            m_dragStart = e.Location;
            m_dragging = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only a drag started with the left button updates the selection, whatever button is
            // held during the move.
            if (!m_dragging) return;

            m_selection = RectFrom(m_dragStart, e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!m_dragging || e.Button != MouseButtons.Left) return;

            m_dragging = false;
            Rectangle r = RectFrom(m_dragStart, e.Location);
            // A drag under 4 px in either direction also clears any initial selection instead of
            // keeping it.
            if (r.Width < MIN_SIZE || r.Height < MIN_SIZE)
            {
                // 小さすぎるドラッグは選び直し
                m_selection = null;
                Invalidate();
                return;
            }

            m_selection = r;
            Accept();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else if (e.KeyCode == Keys.Enter && m_selection != null && !m_dragging)
            {
                // Enter is ignored during a drag and when nothing is selected, so Accept always
                // has a value to read.
                Accept();
            }
        }

        private void Accept()
        {
            Rectangle r = m_selection.Value;
            // Adds back the virtual-screen origin, which reverses the offset applied in the
            // constructor.
            r.Offset(m_virtualRect.X, m_virtualRect.Y);
            SelectedRegion = r;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Rectangle RectFrom(Point a, Point b)
        {
            // Handles a drag in any direction; for example, a drag from (50, 80) to (10, 20) gives
            // X 10, Y 20, width 40 and height 60.
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
    }
}
