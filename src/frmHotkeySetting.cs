/*
 * Lets the user choose a keyboard shortcut by pressing it. ProcessCmdKey takes every key press
 * except Esc, and a press that includes a non-modifier key becomes a chord shown in a read-only
 * box. The edited chord is kept in one field shared by key capture, the reset button and OK, and
 * only OK copies it to ResultChord. Cancel or Esc closes without setting ResultChord, which then
 * stays null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// ショートカットキーの設定ダイアログ。押したキーの組み合わせを表示し、OK で確定する
    /// </summary>
    public class frmHotkeySetting : Form
    {
        /// <summary>
        /// Chord restored by the reset button; it is fixed when the dialog is built.
        /// </summary>
        private readonly HotkeyChord m_defaultChord;
        private readonly TextBox m_txtKey;
        /// <summary>
        /// Chord being edited and returned on OK; it may be null, which shows an empty box.
        /// </summary>
        private HotkeyChord m_chord;

        /// <summary>確定したキー（OK 時のみ有効）</summary>
        public HotkeyChord ResultChord { get; private set; }

        /// <summary>一時停止キーの設定</summary>
        public frmHotkeySetting(HotkeyChord current)
            : this(current, clsHotkey.PauseDefault(), "一時停止ショートカット",
                   "押している間はクリックを記録しないキーを設定します。")
        {
        }

        public frmHotkeySetting(HotkeyChord current, HotkeyChord defaultChord, string title, string description)
        {
            m_chord = current;
            m_defaultChord = defaultChord;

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
            ClientSize = new Size(420, 170);

            Label lblDescription = new Label
            {
                Text = description + "\n設定するキー（Ctrl / Alt / Shift と組み合わせ可）を押してください。",
                Location = new Point(12, 12),
                Size = new Size(396, 40),
            };

            m_txtKey = new TextBox
            {
                ReadOnly = true,
                TabStop = false,
                Location = new Point(12, 62),
                Width = 396,
                Font = new Font("Yu Gothic UI", 14f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
            };

            Button btnDefault = new Button
            {
                Text = "既定に戻す",
                Size = new Size(100, 30),
                Location = new Point(12, 124),
            };
            btnDefault.Click += (s, e) => SetChord(m_defaultChord);

            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                Location = new Point(220, 124),
            };
            // OK has no DialogResult of its own, so the handler can store the edited chord in
            // ResultChord before it sets the result and closes.
            btnOk.Click += (s, e) =>
            {
                ResultChord = m_chord;
                DialogResult = DialogResult.OK;
                Close();
            };

            Button btnCancel = new Button
            {
                Text = "キャンセル",
                Size = new Size(90, 30),
                Location = new Point(318, 124),
                DialogResult = DialogResult.Cancel,
            };

            Controls.Add(lblDescription);
            Controls.Add(m_txtKey);
            Controls.Add(btnDefault);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // No AcceptButton is set: ProcessCmdKey records Enter as a hotkey, and only Esc
            // reaches the Cancel button.
            CancelButton = btnCancel;
            Load += (s, e) => clsTheme.Apply(this);
            ResumeLayout(false);

            // Runs after the text box exists, so the starting chord is shown when the dialog
            // opens.
            SetChord(current);
        }

        private void SetChord(HotkeyChord chord)
        {
            m_chord = chord;
            // A null chord displays as an empty box instead of throwing.
            m_txtKey.Text = chord?.Display() ?? string.Empty;
        }

        /// <summary>
        /// Enter / Tab も含めて、押されたキーを設定候補として受け取る（Esc だけは取り消し）
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc goes to the base handler, which triggers the Cancel button; every other key is
            // consumed below.
            if (keyData == Keys.Escape)
                return base.ProcessCmdKey(ref msg, keyData);

            // keyData packs the key code with modifier flags; for example, Ctrl+Shift+F7 splits
            // into key F7 with ctrl true, alt false and shift true.
            Keys key = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) != 0;
            bool alt = (keyData & Keys.Alt) != 0;
            bool shift = (keyData & Keys.Shift) != 0;

            // Keys.Menu is the Alt key. A press of only modifiers or Win updates the text but
            // leaves m_chord unchanged, so OK in this state still returns the last full chord.
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu ||
                key == Keys.LWin || key == Keys.RWin || key == Keys.None)
            {
                // 修飾キーだけの間は、押している修飾キーを途中経過として表示する
                m_txtKey.Text = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + "…";
                return true;
            }

            // Any non-modifier key, Enter and Tab included, becomes the new chord, and returning
            // true stops the form from also acting on it.
            SetChord(new HotkeyChord(ctrl, alt, shift, key));
            return true;
        }
    }
}
