/*
 * Builds a one-line input dialog whose height follows the prompt. The prompt's wrapped height
 * places the text box, the text box places the buttons, and the buttons set the client height. OK
 * and Cancel set the result through their DialogResult, and InputValue reads the box's current
 * text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 1 行の文字列を入力するダイアログ（保存名の入力など）
    /// </summary>
    public class frmInputBox : Form
    {
        private readonly TextBox m_txtInput;

        /// <summary>入力された文字列（OK 時に読む）</summary>
        public string InputValue => m_txtInput.Text;

        public frmInputBox(string title, string prompt, string defaultValue)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Yu Gothic UI", 9f);
            Icon = clsTheme.LoadAppIcon();

            Label lblPrompt = new Label
            {
                Text = prompt ?? string.Empty,
                Location = new Point(12, 12),
                AutoSize = true,
                MaximumSize = new Size(416, 0),
            };
            // Measures the prompt wrapped to 416 px, so a long prompt pushes everything below it
            // down; for example, a 15 px prompt ends at y = 27 and puts the text box at y = 35, 8
            // px below it.
            int promptH = lblPrompt.GetPreferredSize(new Size(416, 0)).Height;

            m_txtInput = new TextBox
            {
                Text = defaultValue ?? string.Empty,
                Location = new Point(12, 20 + promptH),
                Width = 416,
            };

            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                Location = new Point(240, m_txtInput.Bottom + 14),
                DialogResult = DialogResult.OK,
            };
            Button btnCancel = new Button
            {
                Text = "キャンセル",
                Size = new Size(90, 30),
                Location = new Point(338, m_txtInput.Bottom + 14),
                DialogResult = DialogResult.Cancel,
            };

            Controls.Add(lblPrompt);
            Controls.Add(m_txtInput);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Set last because the height depends on the button positions computed above; 12 px of
            // margin stays below the buttons.
            ClientSize = new Size(440, btnOk.Bottom + 12);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Load += (s, e) => clsTheme.Apply(this);
            // Selecting the default text when the dialog first appears lets typing replace it at
            // once.
            Shown += (s, e) => m_txtInput.SelectAll();
            ResumeLayout(false);
        }
    }
}
