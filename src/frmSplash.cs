/*
 * Shows a progress window with a fixed message, a progress bar and an "n / total" label. The
 * window has no close box, and the theme is applied while it is built rather than on Load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 出力中に表示する進捗ウィンドウ
    /// </summary>
    public class frmSplash : Form
    {
        private readonly ProgressBar m_bar;
        private readonly Label m_lblCount;

        public frmSplash(string message)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "EbiEbi";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            ShowInTaskbar = false;
            Font = new Font("Yu Gothic UI", 10f);
            ClientSize = new Size(320, 100);

            Label lblMessage = new Label
            {
                Text = message,
                Location = new Point(16, 12),
                Size = new Size(288, 24),
            };
            m_bar = new ProgressBar
            {
                Location = new Point(16, 40),
                Size = new Size(288, 20),
                Style = ProgressBarStyle.Continuous,
            };
            m_lblCount = new Label
            {
                Location = new Point(16, 66),
                Size = new Size(288, 22),
                TextAlign = ContentAlignment.MiddleRight,
            };

            Controls.Add(lblMessage);
            Controls.Add(m_bar);
            Controls.Add(m_lblCount);
            clsTheme.Apply(this);
            ResumeLayout(false);
        }

        /// <summary>current 件目 / total 件 を表示する</summary>
        public void SetProgress(int current, int total)
        {
            // Maximum is set before Value so the clamp below uses the new range; a total of 0
            // still gives a range of 0 to 1.
            m_bar.Maximum = Math.Max(1, total);
            // Value is clamped into range because the bar rejects values outside it; for example,
            // current 5 with total 3 sets Value to 3 while the label still reads "5 / 3".
            m_bar.Value = Math.Max(0, Math.Min(current, m_bar.Maximum));
            m_lblCount.Text = current + " / " + total + " 件";
        }
    }
}
