/*
 * Shows a dialog listing the saved session folders named "EbiEbi_*" under a base directory, and
 * lets the user pick one to load or delete one. The constructor builds the layout and then calls
 * LoadSessions, which puts each folder's full path in its row's Tag. TryAccept copies that path
 * into SelectedSessionDir and closes with OK. TryDelete refuses the folder that IsSameDir matches
 * to the open session, asks for confirmation, deletes recursively and refills the list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 保存(履歴)呼出ダイアログ。保存済みセッション一覧から選択する。
    /// </summary>
    public class frmLoadGp : Form
    {
        private readonly ListView m_lst;
        private readonly Button m_btnLoad;
        private readonly Button m_btnCancel;
        private readonly Button m_btnDelete;
        private readonly Label m_lblBaseDir;
        private readonly string m_baseDir;
        /// <summary>
        /// May be null when built with the one-argument constructor; IsSameDir then returns false,
        /// so no row is protected from deletion.
        /// </summary>
        private readonly string m_currentSessionDir;

        /// <summary>選択されたセッションフォルダ（OK 時のみ有効）</summary>
        public string SelectedSessionDir { get; private set; }

        public frmLoadGp(string baseDir) : this(baseDir, null) { }

        public frmLoadGp(string baseDir, string currentSessionDir)
        {
            m_baseDir = baseDir;
            m_currentSessionDir = currentSessionDir;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "保存(履歴)呼出";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 420);
            Font = new Font("Yu Gothic UI", 9f);
            MinimumSize = new Size(480, 320);
            Icon = clsTheme.LoadAppIcon();

            m_lblBaseDir = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(8, 4, 8, 0),
                Text = "保存先: " + baseDir,
                ForeColor = Color.DimGray,
            };

            // 一覧（上：保存済みセッションの一覧表示）
            m_lst = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                GridLines = true,
                HideSelection = false,
            };
            m_lst.Columns.Add("保存名", 220);
            m_lst.Columns.Add("フォルダ名", 280);
            m_lst.Columns.Add("件数", 60);
            // Double-click goes through the same selection check as the Load button.
            m_lst.DoubleClick += (s, e) => TryAccept();

            // ボタンパネル（下）
            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 50 };
            // DialogResult None keeps a click (or Enter, through AcceptButton) from closing the
            // form before TryAccept has checked the selection and set OK.
            m_btnLoad = new Button
            {
                Text = "読込",
                Size = new Size(90, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.None,
            };
            m_btnLoad.Click += (s, e) => TryAccept();
            m_btnCancel = new Button
            {
                Text = "キャンセル",
                Size = new Size(90, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel,
            };
            m_btnDelete = new Button
            {
                Text = "削除",
                Size = new Size(90, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Location = new Point(12, 10),
                DialogResult = DialogResult.None,
            };
            m_btnDelete.Click += (s, e) => TryDelete();

            pnlBottom.Controls.Add(m_btnLoad);
            pnlBottom.Controls.Add(m_btnCancel);
            pnlBottom.Controls.Add(m_btnDelete);
            // The right-anchored buttons are placed by hand on each resize. For example, a 640 px
            // panel puts Cancel at x = 640 - 90 - 12 = 538 and Load at 538 - 90 - 8 = 440.
            pnlBottom.Resize += (s, e) =>
            {
                m_btnCancel.Location = new Point(pnlBottom.Width - m_btnCancel.Width - 12, 10);
                m_btnLoad.Location = new Point(m_btnCancel.Left - m_btnLoad.Width - 8, 10);
            };

            // The Fill list is added first, so the later-added bottom panel and top label take
            // their edges during docking and the list gets the remaining space.
            Controls.Add(m_lst);
            Controls.Add(pnlBottom);
            Controls.Add(m_lblBaseDir);
            AcceptButton = m_btnLoad;
            CancelButton = m_btnCancel;
            // The label colour is set after the theme is applied, so it ends up with the palette's
            // secondary text colour.
            Load += (s, e) => { clsTheme.Apply(this); m_lblBaseDir.ForeColor = clsTheme.Pal.TextSecondary; };
            ResumeLayout(false);
            PerformLayout();

            LoadSessions();
        }

        /// <summary>
        /// Clears the list and leaves it empty when the base folder is missing. Folders are sorted
        /// by full path in descending string order, so "EbiEbi_b" comes before "EbiEbi_a". The
        /// first row is preselected, so Load works without a click.
        /// </summary>
        private void LoadSessions()
        {
            m_lst.Items.Clear();
            if (!Directory.Exists(m_baseDir)) return;

            var dirs = Directory.GetDirectories(m_baseDir, "EbiEbi_*")
                                .OrderByDescending(d => d)
                                .ToList();

            foreach (string dir in dirs)
            {
                string saveName = ReadSaveName(dir);
                string folderName = Path.GetFileName(dir);
                int count = CountItems(dir);

                // Folders without a readable, non-blank save_name.txt get the placeholder label.
                var lvi = new ListViewItem(string.IsNullOrEmpty(saveName) ? "(名前無し)" : saveName);
                lvi.SubItems.Add(folderName);
                lvi.SubItems.Add(count.ToString());
                // The full folder path kept here is the value that TryAccept returns and TryDelete
                // removes.
                lvi.Tag = dir;
                m_lst.Items.Add(lvi);
            }

            if (m_lst.Items.Count > 0)
            {
                m_lst.Items[0].Selected = true;
                m_lst.Items[0].Focused = true;
            }
        }

        /// <summary>
        /// Returns the trimmed text of save_name.txt. A missing file or any read error gives an
        /// empty string.
        /// </summary>
        private static string ReadSaveName(string sessionDir)
        {
            try
            {
                string namePath = Path.Combine(sessionDir, "save_name.txt");
                if (File.Exists(namePath))
                    return File.ReadAllText(namePath).Trim();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// The count shown in the third column is the number of .png files directly in the
        /// "originals" subfolder. A missing folder or an I/O error gives 0.
        /// </summary>
        private static int CountItems(string sessionDir)
        {
            try
            {
                string orgDir = Path.Combine(sessionDir, "originals");
                if (Directory.Exists(orgDir))
                    return Directory.GetFiles(orgDir, "*.png").Length;
            }
            catch { }
            return 0;
        }

        private void TryAccept()
        {
            if (m_lst.SelectedItems.Count == 0)
            {
                MessageBox.Show("読み込むセッションを選択してください。", "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            SelectedSessionDir = (string)m_lst.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void TryDelete()
        {
            if (m_lst.SelectedItems.Count == 0)
            {
                MessageBox.Show("削除する保存を選択してください。", "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The confirmation text is read back from the row's own cells, with fallbacks if a
            // cell is absent.
            ListViewItem lvi = m_lst.SelectedItems[0];
            string dir = (string)lvi.Tag;
            string saveName = lvi.SubItems.Count > 0 ? lvi.SubItems[0].Text : string.Empty;
            string folderName = lvi.SubItems.Count > 1 ? lvi.SubItems[1].Text : string.Empty;
            string count = lvi.SubItems.Count > 2 ? lvi.SubItems[2].Text : "?";

            // The folder open in the main window must not be removed from under it.
            if (IsSameDir(dir, m_currentSessionDir))
            {
                MessageBox.Show("この保存は現在メイン画面で開いているため削除できません。\n別の保存を開くか「新規」で切り替えてから削除してください。",
                    "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            var confirm = MessageBox.Show(
                "次の保存を削除しますか？\n\n保存名     : " + saveName + "\nフォルダ名 : " + folderName + "\n件数       : " + count + "\n\n" +
                "※ オリジナル画像・session.json を含むフォルダごと完全に削除されます。\n" +
                "※ この操作は取り消せません。",
                "削除確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            // Deletes the whole folder tree. On failure the error is shown and the list is left as
            // it was.
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("削除に失敗しました:\n" + ex.Message, "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Refilling removes the deleted row and selects the new first row.
            LoadSessions();
        }

        /// <summary>
        /// Compares normalised paths. Empty input gives false, trailing separators are trimmed, and
        /// case is ignored, so "C:\s\EbiEbi_1\" equals "c:\s\ebiebi_1". Any exception from
        /// GetFullPath, such as an invalid path, also gives false.
        /// </summary>
        private static bool IsSameDir(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                string na = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
                string nb = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
