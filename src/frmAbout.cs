/*
 * Builds a fixed-size About dialog in code: a bold product name, the running assembly's version, a
 * one-line description and an OK button. Layout is suspended while the controls are added, and the
 * shared theme is applied on Load, once every control is in place.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// バージョン情報
    /// </summary>
    public class frmAbout : Form
    {
        public frmAbout()
        {
            SuspendLayout();
            // Sizes and positions below are written for 96 DPI, and Dpi scaling enlarges them on
            // higher-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "バージョン情報";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Yu Gothic UI", 9f);
            Icon = clsTheme.LoadAppIcon();
            ClientSize = new Size(420, 150);

            Label lblName = new Label
            {
                Text = "EbiEbi",
                Font = new Font("Yu Gothic UI", 16f, FontStyle.Bold),
                Location = new Point(16, 14),
                AutoSize = true,
            };
            Label lblVersion = new Label
            {
                Text = "バージョン " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                Location = new Point(18, 56),
                AutoSize = true,
            };
            Label lblDescription = new Label
            {
                Text = "画面操作エビデンス取得ツール（クリックした画面を自動で記録）",
                Location = new Point(18, 80),
                AutoSize = true,
            };
            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                Location = new Point(314, 108),
                DialogResult = DialogResult.OK,
            };

            Controls.Add(lblName);
            Controls.Add(lblVersion);
            Controls.Add(lblDescription);
            Controls.Add(btnOk);
            // Enter and Esc both map to the single OK button, so either key closes the dialog with
            // an OK result.
            AcceptButton = btnOk;
            CancelButton = btnOk;
            Load += (s, e) => clsTheme.Apply(this);
            ResumeLayout(false);
        }
    }
}
