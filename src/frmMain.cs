/*
 * Runs a click-driven capture session: a global mouse hook calls OnHookClick, which grabs the
 * clicked window or the chosen region, appends an EvidenceItem with its thumbnail control, and
 * leaves PNG writing and thumbnail rendering to a background task that reports back through
 * BeginInvoke to OnCaptureCompleted. A low-level keyboard hook either pauses capture while its key
 * is held or allows capture only while held, and a RegisterHotKey shortcut opens the region
 * picker. Every list change rewrites the session through clsSession.Save, while memo typing is
 * debounced by a 500 ms timer. Resetting or loading a session bumps m_sessionGeneration, so late
 * background results from the previous list are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EbiEbi
{
	public class frmMain : Form
	{
		/// <summary>
		/// Display order of the evidence. After Renumber each item's No equals its index plus one,
		/// and the thumbnail controls in flpThumbnails are kept in the same order.
		/// </summary>
		private readonly List<EvidenceItem> m_lstItems = new List<EvidenceItem>();
		/// <summary>
		/// Thumbnail control for each listed item. Every add, delete, load and reset updates this
		/// map together with m_lstItems, and lookups use TryGetValue so a missing control is
		/// skipped rather than thrown on.
		/// </summary>
		private readonly Dictionary<EvidenceItem, ucThumbnail> m_dictThumbs = new Dictionary<EvidenceItem, ucThumbnail>();
		// 画像の保存が終わっていないエビデンス
		private readonly HashSet<EvidenceItem> m_pendingSaves = new HashSet<EvidenceItem>();
		/// <summary>
		/// Empty means no name: SetSaveName then deletes save_name.txt instead of writing it, and
		/// the label shows the unset placeholder.
		/// </summary>
		private string m_strSaveName = string.Empty;
		// バックグラウンドで実行中の画像保存タスク
		private readonly List<Task> m_saveTasks = new List<Task>();
		// セッションフォルダ内の保存名ファイル名
		private const string SAVE_NAME_FILE = "save_name.txt";
		/// <summary>
		/// Its IsRunning state is what UpdateStatus treats as collecting. It also gates the New,
		/// Load, Rename and renumber actions.
		/// </summary>
		private clsMouseHook m_hook;
		private System.Windows.Forms.Timer m_blinkTimer;
		/// <summary>
		/// Current phase of the start-button blink, flipped every 500 ms by BlinkTimer_Tick while
		/// the mouse hook runs.
		/// </summary>
		private bool m_blinkOn;
		private CheckBox m_chkOptTime;
		private CheckBox m_chkOptAction;
		private CheckBox m_chkOptMarker;
		private ToolStripDropDownButton m_btnTheme;
		private ToolStripDropDownButton m_btnLayout;
		private LayoutSettings m_layoutSettings;
		/// <summary>
		/// Set while ApplyLayoutMode moves the splitter, so SplitMain_SplitterMoved does not store
		/// the programmatic distance as the user's choice.
		/// </summary>
		private bool m_applyingLayout;
		/// <summary>
		/// Re-entrancy guard: UpdateThumbnailArrows calls PerformLayout, which raises
		/// flpThumbnails.Layout, whose handler calls UpdateThumbnailArrows again.
		/// </summary>
		private bool m_updatingArrows;
		// 並び替え（移動）用ドラッグ中のドロップ位置インデックス（-1 = 無効）
		private int m_dropIndex = -1;
		// サムネ一覧エリアの既定サイズ。DPI に合わせて拡大する
		private const int DEFAULT_THUMB_AREA_H = 250; // 上下配置: サムネ一覧エリアの高さ (px)
		private const int DEFAULT_THUMB_AREA_W = 460; // 左右配置: サムネ一覧エリアの幅 (px)

		// セッション
		private string m_strSessionDir;
		/// <summary>
		/// Folder name of a new session (EbiEbi_ plus a yyyyMMdd_HHmmss stamp). It is also the base
		/// name of every export file.
		/// </summary>
		private string m_strSessionId;
		private DateTime m_dtSessionStart;
		/// <summary>
		/// Incremented with Interlocked in OnHookClick. It starts at 0 for a new session and at the
		/// highest number found in originals for a loaded one, so a new file never reuses an
		/// existing name.
		/// </summary>
		private int m_captureSeq;    // 撮影順の採番（添付ファイル名の No）
		/// <summary>
		/// Example: a capture started under generation 3 that completes after New has raised the
		/// value to 4 has its thumbnail disposed in OnCaptureCompleted instead of being attached.
		/// </summary>
		private int m_sessionGeneration; // 新規保存や保存(履歴)呼出のたびに加算し、遅れて完了した保存を振り分ける

		// 現在のプレビュー対象
		private EvidenceItem m_currentItem;

		#region 一時停止キー（低レベルキーボードフック）

		// 低レベルキーボードフック。どのアプリが前面でもキーの押下を拾えるようにする
		private clsKeyboardHook m_keyHook;
		// 一時停止ショートカット
		private HotkeyChord m_pauseChord;

		#endregion

		#region 動作中だけキャプチャするキー（全アプリ対象・設定可）

		// 押している間だけ撮るキー
		private HotkeyChord m_holdChord;
		// true=押している間だけ撮る / false=押している間は止める（既定）
		private bool m_holdMode;
		// キーが押下中か
		private volatile bool m_keyHeld;

		private ToolStripMenuItem m_miKeyModePause;
		/// <summary>
		/// Radio-style pair: UpdateKeyModeMenu checks exactly one of them, based on m_holdMode.
		/// </summary>
		private ToolStripMenuItem m_miKeyModeHold;

		#endregion

		#region 範囲キャプチャ（ツールバー）

		// 撮影する範囲（仮想画面論理座標）。null = ウィンドウ全体をキャプチャ（通常動作）
		private Rectangle? m_captureRegion;

		// 前回選んだ範囲（仮想画面論理座標）
		private Rectangle? m_lastRegion;

		// 範囲キャプチャ操作ボタン
		private ToolStripButton m_btnRegionSelect;
		private ToolStripButton m_btnRegionLast;
		private ToolStripButton m_btnRegionClear;
		private ToolStripButton m_btnRegionHotkey;

		// 範囲選択のショートカットキー
		private HotkeyChord m_regionChord;
		/// <summary>
		/// True only after a successful RegisterHotKey. UnregisterRegionHotkey returns early when
		/// it is false, so repeated unregister calls do nothing.
		/// </summary>
		private bool m_regionHotkeyRegistered;

		// 範囲選択中フラグ（二重起動防止）
		private bool m_selectingRegion;

		// RegisterHotKey の WM_HOTKEY 受信用
		private const int WM_HOTKEY = 0x0312;
		private const int REGION_HOTKEY_ID = 1;
		/// <summary>
		/// These flags are combined in RegisterRegionHotkey. MOD_NOREPEAT stops a held key from
		/// sending repeated WM_HOTKEY messages, so one press opens the picker once.
		/// </summary>
		private const uint MOD_ALT = 0x0001;
		private const uint MOD_CONTROL = 0x0002;
		private const uint MOD_SHIFT = 0x0004;
		private const uint MOD_NOREPEAT = 0x4000;

		#endregion

		// メモ編集の保存を遅延させるタイマー
		private System.Windows.Forms.Timer m_memoSaveTimer;
		/// <summary>
		/// Font created by SetStatusFontStyle and owned by this form. The previous one is disposed
		/// each time the style changes.
		/// </summary>
		private Font m_statusFont;
		/// <summary>
		/// Win32 error codes, compared against the low 16 bits of an IOException HResult in
		/// IsFileLockException.
		/// </summary>
		private const int ERROR_SHARING_VIOLATION = 32; // 共有違反（ファイルが他アプリで開かれて使われている）
		private const int ERROR_LOCK_VIOLATION = 33;    // ロック違反（部分ロックされている）

		private static readonly string APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

		private IContainer components;
		private ToolStrip toolStrip;
		private ToolStrip toolStrip2;
		private ToolStrip toolStrip3;
		private ToolStripButton btnNew;
		private ToolStripLabel lblGpPrefix;
		private ToolStripLabel lblGpName;
		private ToolStripButton btnRenameGp;
		private ToolStripButton btnLoadGp;
		private ToolStripDropDownButton btnOpenFolder;
		private ToolStripMenuItem btnOpenFolderSession;
		private ToolStripMenuItem btnOpenFolderOutput;
		private ToolStripSeparator sep0;
		private ToolStripButton btnStart;
		private ToolStripButton btnStop;
		private ToolStripSeparator sepHotkey;
		private ToolStripDropDownButton btnHotkeySetting;
		private ToolStripSeparator sep1;
		private ToolStripButton btnRenumberFiles;
		private ToolStripSeparator sep2;
		private ToolStripButton btnExportExcel;
		private ToolStripButton btnExportHtml;
		private ToolStripButton btnExportWord;
		private ToolStripSeparator sep3;
		private ToolStripLabel lblOptPrefix;
		private StatusStrip statusStrip;
		private ToolStripStatusLabel lblStatus;
		private ToolStripStatusLabel lblSep;
		private ToolStripStatusLabel lblCount;
		private SplitContainer splitMain;
		private Panel pnlPreview;
		private PictureBox picPreview;
		private Panel pnlMemo;
		private TextBox txtMemo;
		private Label lblMemo;
		private FlowLayoutPanel flpThumbnails;

		/// <summary>
		/// RegisterHotKey makes the system post WM_HOTKEY to this form's window, with the
		/// registration id in wParam, whichever application has focus.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

		[DllImport("user32.dll")]
		private static extern bool UnregisterHotKey(nint hWnd, int id);

		/// <summary>
		/// Used by SelectCaptureRegion to hand focus back to the window that was active before the
		/// picker opened.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern nint GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(nint hWnd);

		/// <summary>
		/// A modal dialog disables its owner, so WndProc uses this to ignore the region shortcut
		/// while a dialog is open.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool IsWindowEnabled(nint hWnd);

		public frmMain()
		{
			// Controls must exist before the handlers below are attached and before the Build
			// methods insert items into the tool strips.
			InitializeComponent();

			// The hooks are only created here; they start from btnStart_Click.
			m_hook = new clsMouseHook();
			m_hook.Click += OnHookClick;

			txtMemo.TextChanged += TxtMemo_TextChanged;

			FormClosing += FrmMain_FormClosing;

			// Chords are loaded before BuildKeyModeMenu, whose menu text calls Display on them.
			m_pauseChord = clsHotkey.LoadPauseHotkey();

			// 「押している間だけ撮る」キーとモードを読み込む
			m_holdChord = clsHotkey.LoadHoldHotkey();
			m_holdMode = clsHotkey.LoadHoldMode();

			// The hook's Pressed and Released handlers post to the UI thread, since they update
			// m_keyHeld and the status bar.
			m_keyHook = new clsKeyboardHook();
			m_keyHook.Pressed += OnCaptureKeyPressed;
			m_keyHook.Released += OnCaptureKeyReleased;

			m_blinkTimer = new System.Windows.Forms.Timer();
			m_blinkTimer.Interval = 500;
			m_blinkTimer.Tick += BlinkTimer_Tick;

			m_memoSaveTimer = new System.Windows.Forms.Timer();
			m_memoSaveTimer.Interval = 500;
			// Each tick saves once: SaveSession stops this timer, so a burst of edits ends in a
			// single write 500 ms after the last one.
			m_memoSaveTimer.Tick += (s, e) => SaveSession();

			// The 8 px bar leaves room for the 3 px grip dots drawn in SplitMain_Paint.
			splitMain.SplitterWidth = 8;
			splitMain.Paint += SplitMain_Paint;

			// Wrapping changes when the panel resizes, so the move arrows are recomputed after
			// each layout pass.
			flpThumbnails.Layout += (s, e) => UpdateThumbnailArrows();

			// 並び替え（ドラッグ&ドロップ）: 一覧全体をドロップ先にする
			flpThumbnails.AllowDrop = true;
			flpThumbnails.DragEnter += FlpThumbnails_DragEnter;
			flpThumbnails.DragOver += FlpThumbnails_DragOver;
			flpThumbnails.DragLeave += FlpThumbnails_DragLeave;
			flpThumbnails.DragDrop += FlpThumbnails_DragDrop;
			flpThumbnails.Paint += FlpThumbnails_Paint;

			// レイアウト設定を読込
			m_layoutSettings = clsLayout.Load();

			// 前回ウィンドウサイズ・位置を復元
			clsWindow.Apply(this);

			// メニュー/ツールバーはデザイナー外で構築
			BuildOutputOptionCheckboxes();
			BuildKeyModeMenu();
			BuildRegionButtons();
			// Right-aligned buttons are added to the top strip in this order: layout, theme, help.
			// ApplyThemeToAll then colours everything, including these added items.
			BuildLayoutMenu();
			BuildThemeMenu();
			BuildHelpMenu();
			ApplyThemeToAll();
			// Unsubscribed in FrmMain_FormClosing.
			clsTheme.Changed += OnThemeChanged;

			// 表示後にレイアウトを本適用
			Shown += FrmMain_Shown_ApplyLayout;

			// First status pass: with no session yet, Start and the exports are disabled and the
			// memo bar is hidden.
			UpdateStatus();
		}

		/// <summary>
		/// 上下/左右ペインの区切り移動を記録
		/// </summary>
		private void SplitMain_SplitterMoved(object sender, SplitterEventArgs e)
		{
			if (m_applyingLayout)
			{
				return; // 適用中のプログラム的な移動は保存しない
			}

			// Each mode keeps its own distance. FrmMain_FormClosing saves them, and
			// ApplyLayoutMode reuses a stored value when it is above 0.
			switch (m_layoutSettings.Mode)
			{
				case LayoutMode.TopBottom:
					m_layoutSettings.SplitTopBottom = splitMain.SplitterDistance;
					break;
				case LayoutMode.LeftRight:
					m_layoutSettings.SplitLeftRight = splitMain.SplitterDistance;
					break;
				default:
					break; // HistoryOnly は固定のため記録しない
			}
		}

		/// <summary>
		/// 分割線の見た目を描画。
		/// 色はテーマに追従（背景は SurfaceAlt、点は Border）。
		/// </summary>
		private void SplitMain_Paint(object sender, PaintEventArgs e)
		{
			if (splitMain.IsSplitterFixed)
			{
				return; // HistoryOnly の固定バーは描かない
			}

			// A collapsed pane hides the bar, so there is nothing to paint.
			if (splitMain.Panel1Collapsed || splitMain.Panel2Collapsed)
			{
				return;
			}

			Rectangle barRect;
			// Horizontal orientation stacks the panes, so the bar is a full-width strip starting
			// at y = SplitterDistance. Vertical orientation gives a full-height strip at x =
			// SplitterDistance.
			if (splitMain.Orientation == Orientation.Horizontal)
			{
				barRect = new Rectangle(0, splitMain.SplitterDistance,
					splitMain.Width, splitMain.SplitterWidth);
			}
			else
			{
				barRect = new Rectangle(splitMain.SplitterDistance, 0,
					splitMain.SplitterWidth, splitMain.Height);
			}

			using (SolidBrush bg = new SolidBrush(clsTheme.Pal.SurfaceAlt))
			{
				e.Graphics.FillRectangle(bg, barRect);
			}

			// 中央付近に点（5点）をグリップとして重ねて描く
			int cx = barRect.X + barRect.Width / 2;
			int cy = barRect.Y + barRect.Height / 2;

			using (SolidBrush dot = new SolidBrush(clsTheme.Pal.Border))
			{
				// Five dots 6 px apart along the bar. With cx = 500 in a horizontal bar, dx runs
				// 487, 493, 499, 505, 511, each a 3 px circle centred on its offset.
				for (int i = -2; i <= 2; i++)
				{
					// バーの中央へ（3px 点は 1px 中央寄せ）
					int dx, dy;
					if (splitMain.Orientation == Orientation.Horizontal)
					{
						dx = cx + i * 6 - 1; dy = cy - 1;
					}
					else
					{
						dx = cx - 1; dy = cy + i * 6 - 1;
					}
					e.Graphics.FillEllipse(dot, dx, dy, 3, 3);
				}
			}
		}

		/// <summary>
		/// 表示後にレイアウトモードを適用
		/// </summary>
		private void FrmMain_Shown_ApplyLayout(object sender, EventArgs e)
		{
			// Unsubscribed first so the handler runs only for the first Shown event.
			Shown -= FrmMain_Shown_ApplyLayout;

			// サムネイル関連のサイズを、実際に配置されたモニタの DPI に合わせる
			try
			{
				DeviceDpiFollower.Follow(this);
			}
			catch (Exception ex) when (ex is MissingMethodException || ex is TypeLoadException)
			{
				// Mono の WinForms には DeviceDpi / DpiChanged が無い。起動時の DPI のまま使う
			}

			// Sizes used by ResetSplitter are read here, after the form has been shown and laid
			// out.
			ApplyLayoutMode();
			// Attached only after the first layout is applied, so the initial programmatic
			// splitter placement is never recorded.
			splitMain.SplitterMoved += SplitMain_SplitterMoved;
		}

		/// <summary>
		/// DeviceDpi / DpiChanged を使う部分。無い環境（Mono）でも frmMain の他のラムダを巻き込まないよう別クラスに置く
		/// </summary>
		private static class DeviceDpiFollower
		{
			public static void Follow(Form form)
			{
				// Sets the current monitor DPI at once and updates it on every DpiChanged, for
				// example after the window is dragged to a monitor with another scale.
				ucThumbnail.SetDeviceDpi(form.DeviceDpi);
				form.DpiChanged += (s, ev) => ucThumbnail.SetDeviceDpi(ev.DeviceDpiNew);
			}
		}

		/// <summary>
		/// 「出力にキャプチャ日時 / クリック種別 / マーカーを含める」のチェックボックスをツールバーに追加
		/// </summary>
		private void BuildOutputOptionCheckboxes()
		{
			// All three start checked. GetExportOptions reads them when an export begins, and
			// UpdateStatus enables them only when a session with items exists.
			m_chkOptTime = CreateOptCheckBox("時間", "出力にキャプチャ日時を含める");
			m_chkOptAction = CreateOptCheckBox("アクション", "出力に左/右クリック種別を含める");
			m_chkOptMarker = CreateOptCheckBox("マーク", "出力にクリック位置の○マーカーを含める");

			foreach (CheckBox chk in new[] { m_chkOptTime, m_chkOptAction, m_chkOptMarker })
			{
				// A plain CheckBox can only sit in a ToolStrip through a ToolStripControlHost. The
				// tooltip text comes from the AccessibleDescription set in CreateOptCheckBox.
				ToolStripControlHost host = new ToolStripControlHost(chk)
				{
					ToolTipText = chk.AccessibleDescription,
				};
				toolStrip2.Items.Add(host); // 「出力項目:」ラベルの後（末尾）に並ぶ
			}
		}

		#region キー操作メニュー

		/// <summary>
		/// 「キー操作」ドロップダウンを構築（キーを押している間の動作 2択 + キーの設定）
		/// </summary>
		private void BuildKeyModeMenu()
		{
			m_miKeyModePause = new ToolStripMenuItem();
			// Texts for the two mode items are filled in by UpdateKeyModeMenu at the end of this
			// method.
			m_miKeyModePause.Click += delegate { SetHoldMode(false); };

			m_miKeyModeHold = new ToolStripMenuItem();
			m_miKeyModeHold.Click += delegate { SetHoldMode(true); };

			ToolStripMenuItem miSetup = new ToolStripMenuItem("キーの設定...");
			miSetup.Click += btnHotkeySetting_Click;

			btnHotkeySetting.DropDownItems.Add(m_miKeyModePause);
			btnHotkeySetting.DropDownItems.Add(m_miKeyModeHold);
			btnHotkeySetting.DropDownItems.Add(new ToolStripSeparator());
			btnHotkeySetting.DropDownItems.Add(miSetup);

			UpdateKeyModeMenu();
		}

		/// <summary>
		/// メニューの表記（現在のキー + ラジオ選択）を更新
		/// </summary>
		private void UpdateKeyModeMenu()
		{
			// Returns early when the menu items do not exist yet.
			if (m_miKeyModePause == null)
			{
				return;
			}

			m_miKeyModePause.Text = "押している間は止める（" + m_pauseChord.Display() + "）";
			m_miKeyModeHold.Text = "押している間だけ撮る（" + m_holdChord.Display() + "）";
			m_miKeyModePause.Checked = !m_holdMode;
			m_miKeyModeHold.Checked = m_holdMode;
		}

		/// <summary>
		/// 現在のモードが扱うキー
		/// </summary>
		private HotkeyChord CurrentKeyChord => m_holdMode ? m_holdChord : m_pauseChord;

		/// <summary>
		/// モードを切り替える
		/// </summary>
		private void SetHoldMode(bool hold)
		{
			// Selecting the mode already active does nothing, so the setting is not saved again.
			if (m_holdMode == hold)
			{
				return;
			}

			m_holdMode = hold;
			clsHotkey.SaveHoldMode(hold);

			// A running hook is switched to the other chord immediately. A stopped one picks up
			// CurrentKeyChord when StartKeyHook runs.
			if (m_keyHook != null && m_keyHook.IsRunning)
			{
				m_keyHook.SetChord(CurrentKeyChord);
			}

			// The held flag belonged to the previous mode's key, so it is cleared to avoid
			// starting the new mode paused or capturing.
			m_keyHeld = false;
			UpdateKeyModeMenu();
			UpdateStatus();
		}

		#endregion

		#region 範囲キャプチャ（ツールバー操作領域）

		/// <summary>
		/// ツールバーの操作領域末尾（[キー操作] の後）に範囲キャプチャのボタンを追加
		/// </summary>
		private void BuildRegionButtons()
		{
			// May be null; UpdateStatus then disables the previous-region button.
			m_lastRegion = clsRegion.LoadLast();

			// OnHandleCreated may already have loaded the chord, depending on whether the handle
			// exists before this runs.
			if (m_regionChord == null)
			{
				m_regionChord = clsHotkey.LoadRegionHotkey();
			}

			m_btnRegionSelect = new ToolStripButton("範囲指定...")
			{
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "ドラッグで範囲を選び、以降のクリックではその範囲だけを撮ります（範囲の外のクリックは撮りません）",
			};
			m_btnRegionSelect.Click += delegate { SelectCaptureRegion(null); };

			m_btnRegionLast = new ToolStripButton("前回の範囲...")
			{
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "前回選んだ範囲を枠で表示します。Enter でその範囲に決定",
			};
			m_btnRegionLast.Click += delegate { SelectCaptureRegion(m_lastRegion); };

			m_btnRegionClear = new ToolStripButton("範囲解除")
			{
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "範囲キャプチャをやめ、クリックしたウィンドウ全体を撮る状態に戻します",
			};
			m_btnRegionClear.Click += delegate
			{
				m_captureRegion = null;
				UpdateStatus();
			};

			m_btnRegionHotkey = new ToolStripButton("範囲キー...")
			{
				DisplayStyle = ToolStripItemDisplayStyle.Text,
			};
			m_btnRegionHotkey.Click += btnRegionHotkey_Click;

			UpdateRegionHotkeyTooltip();

			// 操作領域の末尾（[キー操作] の後）に配置する
			int insertIndex = toolStrip3.Items.IndexOf(btnHotkeySetting) + 1;
			// The designer items are start, stop, separator, key menu, separator, renumber, so the
			// key menu is at index 3. The new separator and four buttons go to indexes 4 to 8, and
			// the last separator and renumber button move after them.
			toolStrip3.Items.Insert(insertIndex++, new ToolStripSeparator());
			toolStrip3.Items.Insert(insertIndex++, m_btnRegionSelect);
			toolStrip3.Items.Insert(insertIndex++, m_btnRegionLast);
			toolStrip3.Items.Insert(insertIndex++, m_btnRegionClear);
			toolStrip3.Items.Insert(insertIndex, m_btnRegionHotkey);
		}

		/// <summary>
		/// 範囲選択ボタンのツールチップにショートカットキー（と登録失敗の案内）を反映
		/// </summary>
		private void UpdateRegionHotkeyTooltip()
		{
			if (m_btnRegionHotkey == null)
			{
				return;
			}

			// Empty when registered. Otherwise the tooltip tells the user the key could not be
			// taken.
			string failMark = m_regionHotkeyRegistered
				? "" : "／今は使えません: 他のアプリが使用中の可能性";

			m_btnRegionHotkey.ToolTipText =
				"範囲の選択画面を開くショートカットキーを設定（現在: " + m_regionChord.Display() + failMark + "）\n" +
				"どのアプリを操作中でも押せます。前回の範囲が枠で出るので、Enter でそのまま決定、ドラッグで選び直し";

			m_btnRegionSelect.ToolTipText =
				"ドラッグで範囲を選び、以降のクリックではその範囲だけを撮ります（範囲の外のクリックは撮りません）\n" +
				"ショートカット: " + m_regionChord.Display();
		}

		/// <summary>
		/// ウィンドウハンドル作成時に範囲選択ショートカットを RegisterHotKey で登録
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			// The base call comes first so Handle is valid for RegisterHotKey.
			base.OnHandleCreated(e);

			if (m_regionChord == null)
			{
				m_regionChord = clsHotkey.LoadRegionHotkey();
			}

			if (!RegisterRegionHotkey())
			{
				string chordText = m_regionChord.Display();
				// The warning is queued with BeginInvoke instead of shown inside handle creation,
				// so it appears once the form's message loop processes it.
				BeginInvoke(new Action(delegate
				{
					MessageBox.Show(
						"範囲選択のショートカット（" + chordText + "）を登録できませんでした。\n" +
						"他のアプリが同じキーを使っている可能性があります。「範囲キー...」から別のキーを設定してください。",
						"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}));
			}
		}

		/// <summary>
		/// ウィンドウハンドル破棄時に範囲選択ショートカットを解除
		/// </summary>
		protected override void OnHandleDestroyed(EventArgs e)
		{
			// Released before the base call, while the handle still exists, since the registration
			// is tied to this window.
			UnregisterRegionHotkey();
			base.OnHandleDestroyed(e);
		}

		/// <summary>
		/// WM_HOTKEY で範囲選択ショートカットを受け取り、範囲選択を開く
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			// Only the region shortcut id is handled here. Other WM_HOTKEY ids and all other
			// messages go to the base procedure.
			if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == REGION_HOTKEY_ID)
			{
				// 範囲選択の操作中や、モーダルダイアログ表示中（ウィンドウ無効）は無視
				if (!m_selectingRegion && IsWindowEnabled(Handle))
				{
					// 前回の範囲が画面内に残っていれば枠で表示するのでそのまま決定もできる
					SelectCaptureRegion(m_lastRegion);
				}
				// The message is consumed here and not passed to the base procedure.
				return;
			}

			base.WndProc(ref m);
		}

		/// <summary>
		/// 範囲選択ショートカットを RegisterHotKey で登録（既存があれば先に解除）
		/// </summary>
		private bool RegisterRegionHotkey()
		{
			// Unregistering first frees the id so it can be registered again with the new key.
			UnregisterRegionHotkey();

			// Example: Ctrl+Shift gives 0x4000 | 0x0002 | 0x0004 = 0x4006 as fsModifiers.
			uint modifiers = MOD_NOREPEAT;
			if (m_regionChord.Ctrl)
			{
				modifiers |= MOD_CONTROL;
			}
			if (m_regionChord.Alt)
			{
				modifiers |= MOD_ALT;
			}
			if (m_regionChord.Shift)
			{
				modifiers |= MOD_SHIFT;
			}

			// The result is kept so UpdateRegionHotkeyTooltip and UnregisterRegionHotkey know
			// whether this window currently holds the key.
			m_regionHotkeyRegistered = RegisterHotKey(Handle, REGION_HOTKEY_ID, modifiers, (uint)m_regionChord.MainKey);

			UpdateRegionHotkeyTooltip();
			return m_regionHotkeyRegistered;
		}

		/// <summary>
		/// 範囲選択ショートカットの登録を解除
		/// </summary>
		private void UnregisterRegionHotkey()
		{
			if (!m_regionHotkeyRegistered)
			{
				return;
			}

			UnregisterHotKey(Handle, REGION_HOTKEY_ID);
			m_regionHotkeyRegistered = false;
		}

		/// <summary>
		/// 修飾キーなしでも他のアプリの入力を妨げにくいキーか（F1～F24 / Pause / ScrollLock）
		/// </summary>
		private static bool IsSafeWithoutModifier(Keys key)
		{
			// Keys.F1 to Keys.F24 are consecutive enum values, so one range check covers all 24
			// function keys.
			if (key >= Keys.F1 && key <= Keys.F24)
			{
				return true;
			}

			return key == Keys.Pause || key == Keys.Scroll;
		}

		/// <summary>
		/// [範囲キー...] : 範囲選択のショートカットキーを設定ダイアログで変更
		/// </summary>
		private void btnRegionHotkey_Click(object sender, EventArgs e)
		{
			// Flow: unregister, ask for a chord, and reject clashes or bare keys that are not
			// allowed. Then register the result, falling back to the old chord if that fails. The
			// chord is saved only when the new one registered.
			HotkeyChord chosen = null;

			// ダイアログでのキー入力がショートカットとして拾われないよう先に解除する
			UnregisterRegionHotkey();

			using (frmHotkeySetting dlg = new frmHotkeySetting(m_regionChord, clsHotkey.RegionDefault(),
				"範囲選択ショートカット", "押すと範囲キャプチャの範囲を選ぶ画面を開くキーを設定します。"))
			{
				if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultChord != null)
				{
					chosen = dlg.ResultChord;
				}
			}

			if (chosen != null)
			{
				// Without a modifier, only keys allowed by IsSafeWithoutModifier pass, because a
				// registered bare key could no longer be typed in other applications.
				bool hasModifier = chosen.Ctrl || chosen.Alt || chosen.Shift;

				// 他のキーと同じキーは拒否
				if (chosen.SameAs(m_pauseChord))
				{
					MessageBox.Show("一時停止キーと同じキーは使えません。", "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					chosen = null;
				}
				else if (chosen.SameAs(m_holdChord))
				{
					MessageBox.Show("押している間だけ撮るキーと同じキーは使えません。", "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					chosen = null;
				}
				else if (!hasModifier && !IsSafeWithoutModifier(chosen.MainKey))
				{
					MessageBox.Show(
						"このキーは Ctrl / Alt / Shift と組み合わせてください。\n" +
						"（単独だと、他のアプリでそのキーが打てなくなります）",
						"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					chosen = null;
				}
			}

			// Kept so a failed registration of the new key can restore the previous one.
			HotkeyChord prevChord = m_regionChord;
			if (chosen != null)
			{
				m_regionChord = chosen;
			}

			// Runs even when the dialog was cancelled or the key rejected, because the shortcut
			// was unregistered before the dialog opened.
			if (!RegisterRegionHotkey())
			{
				MessageBox.Show(
					"ショートカット（" + m_regionChord.Display() + "）を登録できませんでした。\n" +
					"他のアプリが同じキーを使っている可能性があります。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);

				// 新しいキーで登録できなかった場合は、変更前のキーで登録し直す
				if (chosen != null)
				{
					m_regionChord = prevChord;
					RegisterRegionHotkey();
					chosen = null;
				}
			}

			// chosen is still non-null only when the new key was accepted and registered.
			if (chosen != null)
			{
				clsHotkey.SaveRegionHotkey(m_regionChord);
			}
		}

		/// <summary>
		/// 範囲の選択画面を開く（仮想画面の全モニタスクリーンショットに範囲選択オーバーレイを重ねる）
		/// </summary>
		/// <param name="initial">選択画面を開いた時点で表示する範囲（null なら最初は選択なしで開く）</param>
		private void SelectCaptureRegion(Rectangle? initial)
		{
			// 初期範囲がモニタ構成の変更で画面外になった場合: 枠を出せないので案内して終了
			if (initial != null)
			{
				// Normalize yields null when the saved rectangle no longer fits the current
				// monitor layout.
				initial = clsRegion.Normalize(initial.Value);
				if (initial == null)
				{
					MessageBox.Show("前回の範囲が今の画面の外にあります。「範囲指定...」で選び直してください。",
						"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
			}

			// Bounds of all monitors combined. X and Y can be negative when a monitor sits left of
			// or above the primary one.
			Rectangle virtualRect = SystemInformation.VirtualScreen;
			Bitmap background = null;
			Rectangle? selected = null;

			// Remembered before hiding so focus can go back to the application the user was
			// working in.
			nint prevForeground = GetForegroundWindow();

			// Blocks WndProc from opening a second picker while this one is open.
			m_selectingRegion = true;
			Hide();
			try
			{
				// メイン画面がスクリーンショットへ写り込まないよう Hide の反映を待つ
				Thread.Sleep(250);

				// The bounds output is discarded; virtualRect gives the overlay its placement.
				background = clsCapture.CaptureVirtualScreen(out _);

				using (frmRegionSelect dlg = new frmRegionSelect(background, virtualRect, initial))
				{
					// Shown without an owner because this form is hidden while the picker is up.
					if (dlg.ShowDialog() == DialogResult.OK)
					{
						selected = dlg.SelectedRegion;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("範囲の選択に失敗しました:\n" + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// 選択の成否に関わらず元に戻す
				background?.Dispose();
				Show();
				// If the shortcut was pressed while another application was in front, focus
				// returns to it. If this form was in front, it is activated instead.
				if (prevForeground != IntPtr.Zero && prevForeground != Handle)
				{
					SetForegroundWindow(prevForeground);
				}
				else
				{
					Activate();
				}
				m_selectingRegion = false;
			}

			// On cancel or failure, the active region and the saved last region stay unchanged.
			if (selected != null)
			{
				m_captureRegion = selected;
				m_lastRegion = selected;
				clsRegion.SaveLast(selected.Value);
			}

			UpdateStatus();
		}

		#endregion

		private static CheckBox CreateOptCheckBox(string text, string tooltip)
		{
			// Each checkbox gets its own Font instance.
			return new CheckBox
			{
				Text = text,
				Checked = true,
				AutoSize = true,
				BackColor = Color.Transparent,
				Margin = new Padding(6, 4, 6, 4),
				Padding = new Padding(0),
				Font = new Font("Yu Gothic UI", 12f),
				AccessibleDescription = tooltip,
			};
		}

		private void BlinkTimer_Tick(object sender, EventArgs e)
		{
			// Alternates between the blink colours and the normal toolbar colours of the current
			// palette.
			m_blinkOn = !m_blinkOn;

			if (m_blinkOn)
			{
				btnStart.BackColor = clsTheme.Pal.BlinkBack;
				btnStart.ForeColor = clsTheme.Pal.BlinkFore;
			}
			else
			{
				btnStart.BackColor = clsTheme.Pal.ToolStripBack;
				btnStart.ForeColor = clsTheme.Pal.TextPrimary;
			}
		}

		private void StopBlinking()
		{
			if (m_blinkTimer != null && m_blinkTimer.Enabled)
			{
				m_blinkTimer.Stop();
			}

			m_blinkOn = false;
			// Color.Empty clears the explicit colours, so the button falls back to the colours it
			// inherits.
			btnStart.BackColor = Color.Empty;
			btnStart.ForeColor = Color.Empty;
		}

		private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			// 遅延中のメモ保存があれば先に書く
			if (m_memoSaveTimer != null && m_memoSaveTimer.Enabled)
			{
				// Flushes a memo edit that is still waiting for the debounce timer.
				SaveSession();
			}

			m_memoSaveTimer?.Dispose();
			m_memoSaveTimer = null;

			clsWindow.Save(this);
			clsLayout.Save(m_layoutSettings);
			clsTheme.Changed -= OnThemeChanged;

			// The hooks stop before waiting on saves, so no new capture can be queued meanwhile.
			m_hook?.Stop();
			m_hook?.Dispose();

			m_keyHook?.Stop();
			m_keyHook?.Dispose();

			// 画像の保存中なら少し待つ
			WaitPendingSaves();

			m_blinkTimer?.Stop();
			m_blinkTimer?.Dispose();
		}

		/// <summary>
		/// 実行中の画像保存タスクの完了を待つ（最大 5 秒）
		/// </summary>
		private void WaitPendingSaves()
		{
			// The snapshot is taken under the same lock OnHookClick uses when adding tasks, since
			// captures can add to the list from another thread.
			Task[] pending;
			lock (m_saveTasks)
			{
				pending = m_saveTasks.Where(t => !t.IsCompleted).ToArray();
			}

			if (pending.Length == 0)
			{
				return;
			}

			try
			{
				// Returns after at most 5 s even if some saves are still running; the form then
				// closes without them.
				Task.WaitAll(pending, 5000);
			}
			catch
			{
				// 終了時の保存失敗で終了を妨げない
			}
		}

		/// <summary>
		/// レイアウトメニュー（上段、右端寄せ）を構築
		/// </summary>
		private void BuildLayoutMenu()
		{
			m_btnLayout = new ToolStripDropDownButton
			{
				Text = "表示 ▼",
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "画面レイアウトを切り替え（上下ペイン / 左右ペイン / 履歴だけ）",
				Alignment = ToolStripItemAlignment.Right,
				ShowDropDownArrow = false,
			};

			foreach (LayoutMode mode in LAYOUT_MENU_ITEMS)
			{
				ToolStripMenuItem item = new ToolStripMenuItem(clsLayout.Display(mode))
				{
					Tag = mode,
					Checked = (mode == m_layoutSettings.Mode),
				};
				// Each foreach iteration has its own mode variable, so every item's handler
				// selects its own layout.
				item.Click += delegate { SetLayoutMode(mode); };
				m_btnLayout.DropDownItems.Add(item);
			}

			toolStrip.Items.Add(m_btnLayout);
		}

		/// <summary>
		/// レイアウトメニューの並び
		/// </summary>
		private static readonly LayoutMode[] LAYOUT_MENU_ITEMS =
		{
			LayoutMode.TopBottom,
			LayoutMode.LeftRight,
			LayoutMode.HistoryOnly,
		};

		/// <summary>
		/// テーマメニューの並び（null = 区切り線）
		/// </summary>
		private static readonly object[] THEME_MENU_LAYOUT =
		{
			AppTheme.System, null,
			AppTheme.Light, AppTheme.Dark, null,
			AppTheme.Sakura, AppTheme.Wakaba, AppTheme.Umi, null,
			AppTheme.SolarizedLight, AppTheme.SolarizedDark, null,
			AppTheme.Sepia, AppTheme.HighContrast,
		};

		/// <summary>
		/// レイアウトモードを切り替えて保存
		/// </summary>
		private void SetLayoutMode(LayoutMode mode)
		{
			// Saved immediately, not only at closing.
			m_layoutSettings.Mode = mode;
			clsLayout.Save(m_layoutSettings);
			ApplyLayoutMode();
		}

		/// <summary>
		/// 現在のレイアウトモードを画面に適用
		/// </summary>
		/// <remarks>
		/// HistoryOnly: プレビューを隠し、メモバーの高さまで上側を畳んで分割線を固定する。
		/// TopBottom : プレビュー領域が上 / 一覧が下
		/// LeftRight : プレビュー領域が左 / 一覧が右
		/// </remarks>
		private void ApplyLayoutMode()
		{
			if (splitMain == null)
			{
				return;
			}

			// The flag is cleared in finally, so a throwing layout change cannot leave splitter
			// recording disabled.
			m_applyingLayout = true;
			splitMain.SuspendLayout();
			try
			{
				switch (m_layoutSettings.Mode)
				{
					case LayoutMode.TopBottom:
						splitMain.Orientation = Orientation.Horizontal;
						splitMain.Panel1Collapsed = false;
						splitMain.IsSplitterFixed = false;
						splitMain.FixedPanel = FixedPanel.Panel2; // 一覧側（下）の高さを維持
						pnlPreview.Visible = true;
						// A stored distance wins when it is above 0. Otherwise the bottom list
						// gets the default height. Example: with Scaled returning 250 and a 582 px
						// tall container, the splitter goes to 332.
						ResetSplitter(m_layoutSettings.SplitTopBottom > 0
							? m_layoutSettings.SplitTopBottom
							: splitMain.Height - ucThumbnail.Scaled(DEFAULT_THUMB_AREA_H));
						break;

					case LayoutMode.LeftRight:
						splitMain.Orientation = Orientation.Vertical;
						splitMain.Panel1Collapsed = false;
						splitMain.IsSplitterFixed = false;
						splitMain.FixedPanel = FixedPanel.Panel2; // 一覧側（右）の幅を維持
						pnlPreview.Visible = true;
						// The same rule applies across the width. A 1000 px wide container and a
						// scaled default of 460 put the splitter at 540.
						ResetSplitter(m_layoutSettings.SplitLeftRight > 0
							? m_layoutSettings.SplitLeftRight
							: splitMain.Width - ucThumbnail.Scaled(DEFAULT_THUMB_AREA_W));
						break;

					case LayoutMode.HistoryOnly:
						splitMain.Orientation = Orientation.Horizontal;
						splitMain.Panel1Collapsed = false;
						splitMain.IsSplitterFixed = true; // 分割線を固定
						splitMain.FixedPanel = FixedPanel.Panel1; // プレビュー側（上）の高さを維持
						pnlPreview.Visible = false;
						// プレビュー側（上）をメモバー高さまで畳む
						ResetSplitter(pnlMemo.Height);
						break;
				}
			}
			finally
			{
				splitMain.ResumeLayout();
				m_applyingLayout = false;
			}

			// メニューのチェック状態を現在のモードに同期
			if (m_btnLayout != null)
			{
				// Keeps the check marks right when the mode changes by means other than the menu,
				// such as at startup.
				foreach (ToolStripItem item in m_btnLayout.DropDownItems)
				{
					if (item is ToolStripMenuItem mi && mi.Tag is LayoutMode mode)
					{
						mi.Checked = (mode == m_layoutSettings.Mode);
					}
				}
			}
		}

		/// <summary>
		/// 分割位置をペインの最小サイズに収まる安全な値へ設定（例外は出さない）
		/// </summary>
		private void ResetSplitter(int desired)
		{
			if (splitMain == null)
			{
				return;
			}

			// Horizontal orientation splits along the height, vertical along the width.
			int total = (splitMain.Orientation == Orientation.Horizontal)
				? splitMain.Height
				: splitMain.Width;

			int minP1 = Math.Max(0, splitMain.Panel1MinSize);
			int maxP1 = Math.Max(minP1, total - splitMain.Panel2MinSize);
			// Clamps into [Panel1MinSize, total - Panel2MinSize]. Example: total 582 with both
			// minimums at 25 gives 25..557, so 600 becomes 557 and -10 becomes 25.
			int safe = Math.Max(minP1, Math.Min(maxP1, desired));

			// The setter can still throw while the container is not yet sized; the distance is
			// then left as it was.
			try
			{
				splitMain.SplitterDistance = safe;
			}
			catch
			{
				// 分割領域が確定前で値が無効な場合はスキップ
			}
		}

		/// <summary>
		/// テーマメニュー（上段、右端寄せ）を構築
		/// </summary>
		private void BuildThemeMenu()
		{
			m_btnTheme = new ToolStripDropDownButton
			{
				Text = "テーマ ▼",
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "テーマを切り替え（システム / ライト / ダーク / 季節モチーフ / Solarized / 和紙 / High Contrast）",
				Alignment = ToolStripItemAlignment.Right,
				ShowDropDownArrow = false,
			};

			foreach (object entry in THEME_MENU_LAYOUT)
			{
				// null entries in THEME_MENU_LAYOUT become separators.
				if (entry == null)
				{
					m_btnTheme.DropDownItems.Add(new ToolStripSeparator());
					continue;
				}

				// Copied into a local so each menu item's handler keeps its own theme.
				AppTheme captured = (AppTheme)entry;
				ToolStripMenuItem item = new ToolStripMenuItem(clsTheme.Display(captured))
				{
					Tag = captured,
					Checked = (captured == clsTheme.Current),
				};
				// The check marks are updated by ApplyThemeToAll through the Changed handler, not
				// here.
				item.Click += delegate { clsTheme.SetTheme(captured); };
				m_btnTheme.DropDownItems.Add(item);
			}

			toolStrip.Items.Add(m_btnTheme);
		}

		/// <summary>
		/// ヘルプメニュー（上段、右端寄せ。テーマメニューの左）を構築
		/// </summary>
		private void BuildHelpMenu()
		{
			ToolStripDropDownButton btnHelp = new ToolStripDropDownButton
			{
				Text = "ヘルプ ▼",
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				ToolTipText = "ヘルプ・バージョン情報",
				Alignment = ToolStripItemAlignment.Right,
				ShowDropDownArrow = false,
			};

			ToolStripMenuItem miAbout = new ToolStripMenuItem("バージョン情報...");
			miAbout.Click += delegate
			{
				using (frmAbout dlg = new frmAbout())
				{
					dlg.ShowDialog(this);
				}
			};

			btnHelp.DropDownItems.Add(miAbout);
			toolStrip.Items.Add(btnHelp);
		}

		private void OnThemeChanged(object sender, EventArgs e)
		{
			ApplyThemeToAll();
		}

		/// <summary>
		/// 全ツールバー・メニュー・ボタンの色を現在テーマで再設定
		/// </summary>
		private void ApplyThemeToAll()
		{
			// clsTheme.Apply handles the form's controls in general. The steps below cover items
			// whose colours this form sets itself.
			clsTheme.Apply(this);

			// テーマメニューの選択されているテーマにチェック
			if (m_btnTheme != null)
			{
				foreach (ToolStripItem item in m_btnTheme.DropDownItems)
				{
					if (item is ToolStripMenuItem mi && mi.Tag is AppTheme theme)
					{
						mi.Checked = (theme == clsTheme.Current);
					}
				}
			}

			// 各エビデンスのサムネイル
			foreach (ucThumbnail uc in m_dictThumbs.Values)
			{
				// Thumbnail controls draw theme colours themselves, so each is told to reapply.
				uc.ApplyTheme();
			}

			// The name label and status colours come from the palette, so both are set again.
			UpdateSaveNameDisplay(); // 保存名の表記色を再適用
			lblGpPrefix.ForeColor = clsTheme.Pal.TextSecondary;
			lblOptPrefix.ForeColor = clsTheme.Pal.TextSecondary;
			UpdateStatus(); // ステータス表示の色を再適用
		}

		#region ツールバー / セッション操作

		private void btnNew_Click(object sender, EventArgs e)
		{
			// Capture is stopped first so no click is recorded into the session that is about to
			// be replaced.
			if (m_hook != null && m_hook.IsRunning)
			{
				m_hook.Stop();
				m_keyHook?.Stop();
				m_keyHeld = false;
			}

			if (m_lstItems.Count > 0)
			{
				if (MessageBox.Show("現在の保存 (件数: " + m_lstItems.Count + ") は保存されています。\n新しい保存を開始しますか？",
					"新規保存", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				{
					UpdateStatus();
					return;
				}

				// Writes the current list once more before switching, since the debounce timer may
				// still hold unsaved memo edits.
				SaveSession();
			}

			// null means cancel. An empty string is accepted and leaves the new session unnamed.
			string name = AskSaveName("新しい保存名を入力してください。\n空のまま OK で名前無し（フォルダ名 = 保存名）として扱います。", string.Empty);
			if (name == null)
			{
				UpdateStatus();
				return;
			}

			try
			{
				// The folder is created before ResetSessionUI, so a failure leaves the current
				// list on screen.
				CreateSessionDir();
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"保存フォルダの作成に失敗しました:\n" + ex.Message + "\n\n" +
					"書き込み可能な場所（ドキュメント配下や任意のローカルフォルダ等）に EbiEbi.exe を配置してください。",
					"EbiEbi",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				UpdateStatus();
				return;
			}

			// ResetSessionUI clears m_strSaveName, so SetSaveName has to follow it.
			ResetSessionUI();
			SetSaveName(name);
			SaveSession();
			UpdateStatus();
			MessageBox.Show("新規保存を作成しました。\n「キャプチャ開始」を押してエビデンス収集を開始してください。",
				"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void btnRenameGp_Click(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(m_strSessionDir))
			{
				MessageBox.Show("先に「新規保存」で保存を作成してください。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// An empty result is passed on and removes the stored name.
			string result = AskSaveName("保存名を入力（空にすると未設定に戻ります）", m_strSaveName ?? string.Empty);

			if (result == null)
			{
				return;
			}

			SetSaveName(result);
		}

		private void btnLoadGp_Click(object sender, EventArgs e)
		{
			if (m_hook != null && m_hook.IsRunning)
			{
				m_hook.Stop();
				m_keyHook?.Stop();
				m_keyHeld = false;
			}

			if (m_lstItems.Count > 0)
			{
				if (MessageBox.Show("現在の保存 (件数: " + m_lstItems.Count + ") は保存されています。\n別の保存履歴を読み込みますか？",
					"保存(履歴)呼出", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				{
					UpdateStatus();
					return;
				}

				SaveSession();
			}

			// The dialog gets the capture root and the current session folder.
			using (frmLoadGp dlg = new frmLoadGp(Path.Combine(Application.StartupPath, "capture"), m_strSessionDir))
			{
				if (dlg.ShowDialog(this) != DialogResult.OK)
				{
					UpdateStatus();
					return;
				}

				LoadSession(dlg.SelectedSessionDir);
			}
		}

		/// <summary>
		/// 保存名入力ダイアログを表示。キャンセル時は null、それ以外は前後の空白を除いた入力値
		/// </summary>
		private string AskSaveName(string prompt, string defaultValue)
		{
			using (frmInputBox dlg = new frmInputBox("保存名", prompt, defaultValue))
			{
				if (dlg.ShowDialog(this) != DialogResult.OK)
				{
					return null;
				}

				// Trimmed so whitespace-only input counts as empty.
				return (dlg.InputValue ?? string.Empty).Trim();
			}
		}

		/// <summary>
		/// 保存名を更新して save_name.txt に保存し、表示を更新。
		/// 空の場合は save_name.txt を削除する。セッションフォルダが未確定なら何もしない
		/// </summary>
		private void SetSaveName(string name)
		{
			// Without a session folder there is nowhere to store the name, so m_strSaveName is
			// left untouched too.
			if (string.IsNullOrEmpty(m_strSessionDir))
			{
				return;
			}

			m_strSaveName = (name ?? string.Empty).Trim();
			string path = Path.Combine(m_strSessionDir, SAVE_NAME_FILE);

			try
			{
				if (string.IsNullOrEmpty(m_strSaveName))
				{
					if (File.Exists(path))
					{
						File.Delete(path);
					}
				}
				else
				{
					// Written as UTF-8 without a byte order mark.
					File.WriteAllText(path, m_strSaveName, new UTF8Encoding(false));
				}
			}
			catch (Exception ex)
			{
				// The in-memory name and the label are still updated when writing the file fails.
				MessageBox.Show("保存名の保存に失敗しました: " + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			UpdateSaveNameDisplay();
		}

		#endregion

		#region ユーティリティ

		private void UpdateSaveNameDisplay()
		{
			string displayName = string.IsNullOrEmpty(m_strSaveName) ? "(未設定)" : m_strSaveName;
			lblGpName.Text = displayName;
			lblGpName.ForeColor = clsTheme.Pal.SaveNameAccent;
		}

		#endregion

		#region 出力ボタン

		/// <summary>
		/// 出力ボタン共通の開始前チェック（件数・保存中の待たせ案内）
		/// </summary>
		private bool CanStartExport()
		{
			if (m_lstItems.Count == 0)
			{
				MessageBox.Show("出力するエビデンスがありません。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;
			}

			// Pending items have no PNG on disk yet, so an export now would miss their images.
			if (m_pendingSaves.Count > 0)
			{
				MessageBox.Show("キャプチャを保存中です。少し待ってから、もう一度出力してください。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;
			}

			return true;
		}

		/// <summary>
		/// 出力項目をチェックボックスから収集
		/// </summary>
		private clsExportOptions GetExportOptions()
		{
			return new clsExportOptions
			{
				IncludeTime = m_chkOptTime.Checked,
				IncludeAction = m_chkOptAction.Checked,
				IncludeMarker = m_chkOptMarker.Checked,
			};
		}

		#endregion

		#region セッション管理

		/// <summary>
		/// 保存履歴をディスクから読み込んで一覧に再表示
		/// </summary>
		private void LoadSession(string sessionDir)
		{
			// Steps that can fail on bad input (session file, name file, folder scan) run before
			// ResetSessionUI, so such a failure keeps the current session intact. sessionReset
			// tells the catch whether the screen was already cleared.
			bool sessionReset = false; // 画面を初期化した後に失敗したら、セッション情報も初期状態へ戻す
			try
			{
				SessionLoadResult result = clsSession.Load(sessionDir);

				string saveNamePath = Path.Combine(sessionDir, SAVE_NAME_FILE);
				string saveName = File.Exists(saveNamePath)
					? (File.ReadAllText(saveNamePath) ?? string.Empty).Trim()
					: string.Empty;

				// 次の撮影番号が既存ファイルと重ならないよう、originals 内の最大番号から続ける
				int maxNo = ScanMaxOriginalNumber(Path.Combine(sessionDir, "originals"));

				// Clears the old list and bumps the generation, so pending saves from the previous
				// session are dropped.
				ResetSessionUI();
				sessionReset = true;

				m_strSessionDir = sessionDir;
				// Falls back to the folder name when the session file has no id.
				m_strSessionId = string.IsNullOrEmpty(result.SessionId) ? Path.GetFileName(sessionDir) : result.SessionId;
				m_dtSessionStart = result.StartedAt;
				m_strSaveName = saveName;
				// Example: originals holding 000001.png, 000003.png and _tmp_000007.png gives
				// maxNo 7, so the next capture is saved as 000008.png.
				m_captureSeq = maxNo;

				foreach (EvidenceItem item in result.Items)
				{
					m_lstItems.Add(item);
					// true because the images already exist on disk, so the thumbnail loads from
					// the file instead of waiting for a render.
					ucThumbnail thumb = CreateThumbnail(item, true);
					m_dictThumbs[item] = thumb;
					flpThumbnails.Controls.Add(thumb);
				}

				UpdateThumbnailArrows();

				if (m_lstItems.Count > 0)
				{
					// Opens the first item in the preview and the memo box.
					SelectItem(m_lstItems[0]);
				}

				UpdateSaveNameDisplay();
				UpdateStatus();
			}
			catch (Exception ex)
			{
				if (sessionReset)
				{
					ResetSessionUI();
					// Returns to the no-session state, which disables capture and exports in
					// UpdateStatus.
					m_strSessionDir = null;
					m_strSessionId = null;
					m_dtSessionStart = DateTime.MinValue;
				}

				UpdateStatus();
				MessageBox.Show("保存の読込に失敗しました:\n" + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// [キャプチャ開始] : マウスフックとキーボードフックを開始
		/// </summary>
		private void btnStart_Click(object sender, EventArgs e)
		{
			if (m_hook.IsRunning)
			{
				return;
			}

			// A session folder is required because every capture is written under it.
			if (string.IsNullOrEmpty(m_strSessionDir))
			{
				MessageBox.Show("先に「新規」でセッションを作成してください。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			try
			{
				m_hook.Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show("マウスフック開始失敗: " + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// A keyboard hook failure only warns; mouse capture keeps running without the key
			// gating.
			StartKeyHook();
			UpdateStatus();
		}

		/// <summary>
		/// [キャプチャ終了] : フックを止める
		/// </summary>
		private void btnStop_Click(object sender, EventArgs e)
		{
			m_hook.Stop();
			m_keyHook.Stop();
			// Cleared so the next start does not begin in the paused or capturing state left by
			// the last key event.
			m_keyHeld = false;
			UpdateStatus();
		}

		/// <summary>
		/// 一覧・プレビュー・保存名を空にする（世代を進め、遅れて完了した保存を破棄させる）
		/// </summary>
		private void ResetSessionUI()
		{
			// Bumped first: any background save already running carries the old value, and
			// OnCaptureCompleted discards its result.
			m_sessionGeneration++;

			// Iterates a copy of the values while each control is removed and disposed; the map is
			// cleared afterwards.
			foreach (ucThumbnail thumb in m_dictThumbs.Values.ToList())
			{
				flpThumbnails.Controls.Remove(thumb);
				thumb.Dispose();
			}

			m_dictThumbs.Clear();
			m_lstItems.Clear();
			m_currentItem = null;
			m_strSaveName = string.Empty;
			ClearPreview();
			UpdateSaveNameDisplay();
		}

		#endregion

		#region ファイル名揃え

		/// <summary>
		/// [ファイル名揃え] ボタン: 現在の表示順に保存履歴画像のファイル名を揃える
		/// </summary>
		private void btnRenumberFiles_Click(object sender, EventArgs e)
		{
			if (m_lstItems.Count == 0)
			{
				MessageBox.Show("揃え対象のエビデンスがありません。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// 収集中はファイル名を変更しない
			if (m_hook != null && m_hook.IsRunning)
			{
				MessageBox.Show("収集中はファイル名を変更できません。先に「終了」を押してください。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			if (MessageBox.Show(
				"ファイル名を表示順に揃えます。\n" +
				m_lstItems.Count + " 件のファイルがリネーム対象です。\nよろしいですか？",
				"ファイル名揃え", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			{
				return;
			}

			try
			{
				// On success, SaveSession writes the new paths. On failure, the paths have already
				// been reconciled to the files that exist, so saving and reloading the thumbnails
				// shows the restored state.
				int renamed = RenumberFilesOnDisk();
				SaveSession();
				MessageBox.Show("完了しました。\n" + renamed + " 件をリネームしました。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				SaveSession();
				RefreshAllThumbnails();
				MessageBox.Show("ファイル名揃えに失敗したため、元の状態に戻しました:\n" + ex.Message +
					"\n\n画像が表示されない場合は originals フォルダ内に _tmp_ で始まるファイルが\n残っていないか確認してください。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			UpdateStatus();
		}

		/// <summary>
		/// 原本ファイルを表示順の番号名へ変更する（一時名経由）。失敗時は元に戻して例外を投げる
		/// </summary>
		/// <returns>リネームした件数</returns>
		private int RenumberFilesOnDisk()
		{
			// Without a session or originals folder, nothing is renamed and 0 is returned.
			if (string.IsNullOrEmpty(m_strSessionDir))
			{
				return 0;
			}

			string originalsDir = Path.Combine(m_strSessionDir, "originals");
			if (!Directory.Exists(originalsDir))
			{
				return 0;
			}

			// (項目, 現在のパス, 一時パス, 最終パス)
			List<(EvidenceItem Item, string Current, string Temp, string Final)> plan =
				new List<(EvidenceItem Item, string Current, string Temp, string Final)>();

			// Plan entry for display position i. For example, the third item goes from its current
			// name to _tmp_000003.png and then to 000003.png.
			for (int i = 0; i < m_lstItems.Count; i++)
			{
				EvidenceItem item = m_lstItems[i];
				int no = i + 1;
				string finalName = no.ToString("D6") + ".png";
				string tempName = "_tmp_" + no.ToString("D6") + ".png";
				string finalPath = Path.Combine(originalsDir, finalName);
				string tempPath = Path.Combine(originalsDir, tempName);
				plan.Add((item, item.OriginalPath, tempPath, finalPath));
			}

			// 一覧に無いファイルを上書きしないよう、先に確認する
			HashSet<string> ownPaths = new HashSet<string>(
				plan.Where(p => !string.IsNullOrEmpty(p.Current)).Select(p => Path.GetFullPath(p.Current)),
				StringComparer.OrdinalIgnoreCase);

			// A temporary or final name already taken by a file that no listed item points to
			// stops the whole run before anything moves. A name held by a listed item's own file
			// is allowed, because that file is moved away in the first stage.
			foreach (var entry in plan)
			{
				foreach (string path in new[] { entry.Temp, entry.Final })
				{
					if (File.Exists(path) && !ownPaths.Contains(Path.GetFullPath(path)))
					{
						throw new IOException("一覧に無いファイル " + Path.GetFileName(path) +
							" が originals フォルダにあるため、ファイル名を揃えられません。\n" +
							"このファイルを別の場所へ移すか削除してから、もう一度お試しください。");
					}
				}
			}

			// 1段目: 現在の名前 → 一時名
			List<(string From, string To)> firstMoves = new List<(string From, string To)>();
			// Two stages make swaps work: moving a file straight to 000001.png would collide while
			// another item still uses that name.
			try
			{
				foreach (var entry in plan)
				{
					// Items whose file is missing are skipped and get no temporary file.
					if (!string.IsNullOrEmpty(entry.Current) && File.Exists(entry.Current))
					{
						File.Move(entry.Current, entry.Temp);
						firstMoves.Add((entry.Current, entry.Temp));
					}
				}
			}
			catch
			{
				// Undoes the first-stage moves, points each item at whichever file exists now, and
				// rethrows to the caller.
				RollbackMoves(firstMoves);
				ReconcilePaths(plan);
				throw;
			}

			// 2段目: 一時名 → 最終名
			int renamed = 0;
			List<(string From, string To)> secondMoves = new List<(string From, string To)>();
			try
			{
				foreach (var entry in plan)
				{
					// No temporary file means the item had no file; it is still given the final
					// name as its path.
					if (!File.Exists(entry.Temp))
					{
						entry.Item.OriginalPath = entry.Final;
					}
					else
					{
						File.Move(entry.Temp, entry.Final);
						secondMoves.Add((entry.Temp, entry.Final));
						entry.Item.OriginalPath = entry.Final;
						renamed++;
					}
				}
			}
			catch
			{
				// Second-stage moves are undone before first-stage ones, so each file goes back
				// through its temporary name to where it started.
				RollbackMoves(secondMoves);
				RollbackMoves(firstMoves);
				ReconcilePaths(plan);
				throw;
			}

			// Keeps the next capture number above the renamed files. Example: with m_captureSeq at
			// 2 and 5 items now named 000001 to 000005, it becomes 5 and the next capture is
			// 000006.png.
			m_captureSeq = Math.Max(m_captureSeq, m_lstItems.Count);
			return renamed;
		}

		/// <summary>
		/// 行ったファイル移動を元に戻す（失敗は無視）
		/// </summary>
		private static void RollbackMoves(List<(string From, string To)> moves)
		{
			// Moves each destination back to its source when the destination still exists. Entries
			// that cannot be moved are left for ReconcilePaths.
			foreach (var move in moves)
			{
				try
				{
					if (File.Exists(move.To))
					{
						File.Move(move.To, move.From);
					}
				}
				catch
				{
					// 戻せないファイルは ReconcilePaths で実在する方を拾う
				}
			}
		}

		/// <summary>
		/// ロールバック後、各項目の OriginalPath を実在するファイルに合わせる（同じファイルを二重に割り当てない）
		/// </summary>
		private static void ReconcilePaths(List<(EvidenceItem Item, string Current, string Temp, string Final)> plan)
		{
			// Works in two passes. First, each item whose original file still exists keeps it, and
			// the first item naming a path wins. Then the rest take their final name, else their
			// temporary name, if that file exists and is unclaimed; otherwise they keep their old
			// path.
			HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			bool[] keepsCurrent = new bool[plan.Count];

			for (int i = 0; i < plan.Count; i++)
			{
				string current = plan[i].Current;
				// A path already claimed by an earlier item sends this one to look for its file
				// under the other names.
				if (string.IsNullOrEmpty(current) || claimed.Contains(current))
				{
					continue;
				}

				try
				{
					if (!File.Exists(current))
					{
						continue;
					}
				}
				catch
				{
					continue;
				}

				claimed.Add(current);
				keepsCurrent[i] = true;
			}

			for (int i = 0; i < plan.Count; i++)
			{
				var entry = plan[i];
				if (keepsCurrent[i])
				{
					entry.Item.OriginalPath = entry.Current;
					continue;
				}

				string found = null;
				foreach (string candidate in new[] { entry.Final, entry.Temp })
				{
					if (string.IsNullOrEmpty(candidate) || claimed.Contains(candidate))
					{
						continue;
					}

					try
					{
						if (!File.Exists(candidate))
						{
							continue;
						}
					}
					catch
					{
						continue;
					}

					found = candidate;
					break;
				}

				if (found != null)
				{
					claimed.Add(found);
				}

				// When nothing is found, the old path is kept even though that file is gone.
				entry.Item.OriginalPath = found ?? entry.Current;
			}
		}

		/// <summary>
		/// originals フォルダ内の番号付き PNG の最大番号を返す（_tmp_ 付きも含む）
		/// </summary>
		private static int ScanMaxOriginalNumber(string originalsDir)
		{
			// Returns 0 when the folder is missing or holds no numeric names.
			int max = 0;
			if (string.IsNullOrEmpty(originalsDir) || !Directory.Exists(originalsDir))
			{
				return max;
			}

			foreach (string file in Directory.GetFiles(originalsDir, "*.png"))
			{
				string name = Path.GetFileNameWithoutExtension(file);
				if (name.StartsWith("_tmp_", StringComparison.OrdinalIgnoreCase))
				{
					// Drops the five-character _tmp_ prefix so leftovers from an interrupted
					// renumber still count.
					name = name.Substring(5);
				}

				// Names that are not integers are ignored.
				if (int.TryParse(name, out int no) && no > max)
				{
					max = no;
				}
			}

			return max;
		}

		#endregion

		#region 出力

		private async void btnExportExcel_Click(object sender, EventArgs e)
		{
			// Same flow for all three formats: check, build the path, refuse a locked file, export
			// on a worker behind the splash, then offer to open the result.
			if (!CanStartExport())
			{
				return;
			}

			string outputPath = BuildOutputPath(".xlsx");
			// Checked up front so the user gets the lock message before waiting on an export that
			// would fail at the write.
			if (IsFileLocked(outputPath))
			{
				ShowOutputFileLockedMessage("Excel", outputPath);
				return;
			}

			try
			{
				// The list and options are copied on the UI thread, so edits made during the
				// export do not reach the worker.
				List<EvidenceItem> items = new List<EvidenceItem>(m_lstItems);
				clsExportOptions opts = GetExportOptions();
				await RunExportWithSplash("Excel を出力中...", progress =>
				{
					// Runs on the worker thread. A session without a start time uses the current
					// time.
					DateTime started = m_dtSessionStart == DateTime.MinValue ? DateTime.Now : m_dtSessionStart;
					string title = Path.GetFileNameWithoutExtension(outputPath);
					clsExcelExport.Export(outputPath, title, started, items, opts, progress);
					return outputPath;
				});
			}
			catch (Exception ex) when (IsFileLockException(ex))
			{
				// The file can also become locked between the check and the write; that case
				// surfaces here.
				ShowOutputFileLockedMessage("Excel", outputPath);
				return;
			}
			catch (Exception ex)
			{
				MessageBox.Show("Excel 出力失敗: " + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			if (MessageBox.Show("Excel 出力完了:\n" + outputPath + "\n\n開きますか？",
				"EbiEbi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
			{
				TryOpenOutput(outputPath);
			}
		}

		private async void btnExportHtml_Click(object sender, EventArgs e)
		{
			if (!CanStartExport())
			{
				return;
			}

			string outputPath = BuildOutputPath(".html");
			if (IsFileLocked(outputPath))
			{
				ShowOutputFileLockedMessage("HTML", outputPath);
				return;
			}

			try
			{
				List<EvidenceItem> items = new List<EvidenceItem>(m_lstItems);
				clsExportOptions opts = GetExportOptions();
				await RunExportWithSplash("HTML を出力中...", progress =>
				{
					DateTime started = m_dtSessionStart == DateTime.MinValue ? DateTime.Now : m_dtSessionStart;
					string title = Path.GetFileNameWithoutExtension(outputPath);
					clsHtmlExport.Export(outputPath, title, started, items, opts, progress);
					return outputPath;
				});
			}
			catch (Exception ex) when (IsFileLockException(ex))
			{
				ShowOutputFileLockedMessage("HTML", outputPath);
				return;
			}
			catch (Exception ex)
			{
				MessageBox.Show("HTML 出力失敗: " + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Opening goes through the shell association, so the file opens in the default
			// browser.
			if (MessageBox.Show("HTML 出力完了:\n" + outputPath + "\n\nブラウザで開きますか？",
				"EbiEbi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
			{
				TryOpenOutput(outputPath);
			}
		}

		/// <summary>
		/// Same steps as the other export handlers, with the .docx extension.
		/// </summary>
		private async void btnExportWord_Click(object sender, EventArgs e)
		{
			if (!CanStartExport())
			{
				return;
			}

			string outputPath = BuildOutputPath(".docx");
			if (IsFileLocked(outputPath))
			{
				ShowOutputFileLockedMessage("Word", outputPath);
				return;
			}

			try
			{
				List<EvidenceItem> items = new List<EvidenceItem>(m_lstItems);
				clsExportOptions opts = GetExportOptions();
				await RunExportWithSplash("Word を出力中...", progress =>
				{
					DateTime started = m_dtSessionStart == DateTime.MinValue ? DateTime.Now : m_dtSessionStart;
					string title = Path.GetFileNameWithoutExtension(outputPath);
					clsWordExport.Export(outputPath, title, started, items, opts, progress);
					return outputPath;
				});
			}
			catch (Exception ex) when (IsFileLockException(ex))
			{
				ShowOutputFileLockedMessage("Word", outputPath);
				return;
			}
			catch (Exception ex)
			{
				MessageBox.Show("Word 出力失敗: " + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			if (MessageBox.Show("Word 出力完了:\n" + outputPath + "\n\n開きますか？",
				"EbiEbi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
			{
				TryOpenOutput(outputPath);
			}
		}

		private void btnOpenFolderSession_Click(object sender, EventArgs e)
		{
			// A folder deleted outside the app counts as missing.
			if (string.IsNullOrEmpty(m_strSessionDir) || !Directory.Exists(m_strSessionDir))
			{
				MessageBox.Show("開けるセッションフォルダがありません。",
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			TryOpenFolder(m_strSessionDir);
		}

		private void btnOpenFolderOutput_Click(object sender, EventArgs e)
		{
			string outputDir = Path.Combine(Application.StartupPath, "output");
			try
			{
				// Created on demand so the menu item works before the first export.
				Directory.CreateDirectory(outputDir);
			}
			catch (Exception ex)
			{
				MessageBox.Show("出力フォルダを作成できませんでした:\n" + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			TryOpenFolder(outputDir);
		}

		private void TryOpenFolder(string path)
		{
			try
			{
				// The path is quoted so explorer receives a path containing spaces as one
				// argument.
				Process.Start("explorer.exe", "\"" + path + "\"");
			}
			catch (Exception ex)
			{
				MessageBox.Show("フォルダを開けませんでした:\n" + ex.Message + "\n\n" + path,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// 出力処理を進捗スプラッシュ付きでバックグラウンド実行する（実行中はメイン画面を無効化）
		/// </summary>
		private async Task<string> RunExportWithSplash(string message, Func<IProgress<ExportProgress>, string> work)
		{
			using (frmSplash splash = new frmSplash(message))
			{
				splash.StartPosition = FormStartPosition.Manual;
				// Centres the splash over this form's client area, in screen coordinates.
				Point center = PointToScreen(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
				splash.Location = new Point(center.X - splash.Width / 2, center.Y - splash.Height / 2);

				// Disabling the form blocks further toolbar clicks while the worker runs.
				Enabled = false;
				splash.Show(this);
				splash.Refresh();

				// Created on the UI thread, so Progress<T> posts each report back to it and
				// SetProgress can touch the splash.
				Progress<ExportProgress> progress = new Progress<ExportProgress>(p => splash.SetProgress(p.Current, p.Total));

				try
				{
					// Any exception from work is rethrown here to the calling export handler.
					return await Task.Run(() => work(progress));
				}
				finally
				{
					// Re-enabled in finally, before the splash is disposed, whether the export
					// succeeded or failed.
					Enabled = true;
					Activate();
				}
			}
		}

		private void TryOpenOutput(string path)
		{
			try
			{
				// 関連付けられたアプリで開く（.NET Core 以降は既定が false なので明示する）
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				MessageBox.Show("ファイルを開けませんでした:\n" + ex.Message + "\n\n出力自体は完了しています:\n" + path,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// 出力ファイルのパス（output フォルダ / セッションID + 拡張子）
		/// </summary>
		private string BuildOutputPath(string extension)
		{
			string outputDir = Path.Combine(Application.StartupPath, "output");
			Directory.CreateDirectory(outputDir);

			// Every export of one session uses the same base name, for example
			// output/EbiEbi_yyyyMMdd_HHmmss.xlsx. Without a session id, a timestamp name is used.
			string baseName = string.IsNullOrEmpty(m_strSessionId)
				? "EbiEbi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
				: m_strSessionId;

			return Path.Combine(outputDir, baseName + extension);
		}

		/// <summary>
		/// 出力先ファイルが他のアプリで開かれている（排他で開けない）か
		/// </summary>
		private static bool IsFileLocked(string path)
		{
			if (!File.Exists(path))
			{
				return false;
			}

			try
			{
				// Opening with FileShare.None fails while any other process has the file open, so
				// an exception here means it is in use.
				using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
					return false;
				}
			}
			catch (IOException)
			{
				return true;
			}
			catch (UnauthorizedAccessException)
			{
				return true;
			}
		}

		/// <summary>
		/// 例外（内部例外を含む）がファイルの共有違反・ロック違反・アクセス拒否によるものか
		/// </summary>
		private static bool IsFileLockException(Exception ex)
		{
			for (Exception cur = ex; cur != null; cur = cur.InnerException)
			{
				if (cur is IOException)
				{
					// The low 16 bits of an HRESULT built from a Win32 error hold that error:
					// 0x80070020 gives 0x20 = 32, a sharing violation.
					int code = cur.HResult & 0xFFFF;
					if (code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION)
					{
						return true;
					}
				}

				// Access denied counts as locked as well.
				if (cur is UnauthorizedAccessException)
				{
					return true;
				}
			}

			return false;
		}

		private void ShowOutputFileLockedMessage(string formatLabel, string path)
		{
			MessageBox.Show(formatLabel + " ファイルが他のアプリで開かれているため、出力できません。\n\n対象ファイル:\n" + path +
				"\n\nファイルを閉じてから再度お試しください。",
				"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		#endregion

		#region キー操作

		/// <summary>
		/// [キーの設定...] : 現在のモードのキーを設定ダイアログで変更
		/// </summary>
		private void btnHotkeySetting_Click(object sender, EventArgs e)
		{
			// The hook is stopped while the dialog is up so keys pressed there do not pause or
			// start capture. It is restarted with the chosen chord afterwards.
			bool wasRunning = m_keyHook != null && m_keyHook.IsRunning;
			if (wasRunning)
			{
				m_keyHook.Stop();
			}
			m_keyHeld = false;

			HotkeyChord chosen = null;
			// The dialog edits the chord of the current mode only. The pause dialog uses its
			// default texts.
			using (frmHotkeySetting dlg = m_holdMode
				? new frmHotkeySetting(m_holdChord, clsHotkey.HoldDefault(),
					"押している間だけ撮るショートカット", "押している間だけクリックを記録するキーを設定します。")
				: new frmHotkeySetting(m_pauseChord))
			{
				if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultChord != null)
				{
					chosen = dlg.ResultChord;
				}
			}

			// Only the region shortcut is checked for a clash here.
			if (chosen != null && chosen.SameAs(m_regionChord))
			{
				MessageBox.Show("範囲選択キーと同じキーは使えません。", "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				chosen = null;
			}

			if (chosen != null)
			{
				if (m_holdMode)
				{
					m_holdChord = chosen;
					clsHotkey.SaveHoldHotkey(m_holdChord);
				}
				else
				{
					m_pauseChord = chosen;
					clsHotkey.SavePauseHotkey(m_pauseChord);
				}

				UpdateKeyModeMenu();
			}

			if (wasRunning)
			{
				StartKeyHook();
			}

			UpdateStatus();
		}

		private void StartKeyHook()
		{
			try
			{
				// Starts with the chord of the current mode. A failure message names the shortcut
				// that could not be enabled.
				m_keyHook.Start(CurrentKeyChord);
			}
			catch (Exception ex)
			{
				MessageBox.Show((m_holdMode ? "押している間だけ撮るショートカット" : "一時停止ショートカット") +
					"の有効化に失敗しました:\n" + ex.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void OnCaptureKeyPressed(object sender, EventArgs e)
		{
			// BeginInvoke needs a window handle, so events arriving before it exists are dropped.
			if (!IsHandleCreated)
			{
				return;
			}

			// The hook can raise this off the UI thread, so the status update is posted to it.
			BeginInvoke(new Action(() =>
			{
				m_keyHeld = true;
				UpdateStatus();
			}));
		}

		private void OnCaptureKeyReleased(object sender, EventArgs e)
		{
			if (!IsHandleCreated)
			{
				return;
			}

			BeginInvoke(new Action(() =>
			{
				m_keyHeld = false;
				UpdateStatus();
			}));
		}

		#endregion

		#region キャプチャ

		/// <summary>
		/// 新しいセッションフォルダ（capture/EbiEbi_日時/originals）を作成
		/// </summary>
		private void CreateSessionDir()
		{
			// CreateDirectory builds capture, the session folder and originals in one call, and
			// succeeds if they already exist.
			DateTime now = DateTime.Now;
			string sessionId = "EbiEbi_" + now.ToString("yyyyMMdd_HHmmss");
			string sessionDir = Path.Combine(Path.Combine(Application.StartupPath, "capture"), sessionId);

			Directory.CreateDirectory(Path.Combine(sessionDir, "originals"));

			// Session fields are set only after the folders exist, so a failed creation leaves the
			// previous session values.
			m_dtSessionStart = now;
			m_strSessionId = sessionId;
			m_strSessionDir = sessionDir;
			m_captureSeq = 0;
		}

		/// <summary>
		/// クリックを受けて画面をキャプチャし、一覧に追加。PNG 保存とサムネイル作成はバックグラウンドで行う
		/// </summary>
		private void OnHookClick(object sender, ClickEventArgs e)
		{
			// Gate on the key. Hold mode captures only while the hook reports the key down. Pause
			// mode skips while either flag says the key is down, since m_keyHeld is set through
			// BeginInvoke and can lag behind the hook.
			bool hookHeld = m_keyHook != null && m_keyHook.IsHeld;
			if (m_holdMode)
			{
				if (!hookHeld)
				{
					return;
				}
			}
			else if (m_keyHeld || hookHeld)
			{
				return;
			}

			// No window under the click means there is nothing to capture.
			if (e.Hwnd == IntPtr.Zero)
			{
				return;
			}

			// Read once into a local so the path stays fixed for this capture even if the session
			// changes meanwhile.
			string sessionDir = m_strSessionDir;
			if (string.IsNullOrEmpty(sessionDir))
			{
				return;
			}

			Rectangle? region = m_captureRegion;
			// Click and region use the same virtual-screen coordinates. Example: a region at x 100
			// with width 400 covers x 100..499, so a click at x 600 is skipped.
			if (region.HasValue && !region.Value.Contains(e.X, e.Y))
			{
				return; // 範囲の外のクリックは撮らない
			}

			Bitmap original;
			Rectangle bounds;
			try
			{
				// bounds returns the captured rectangle in the same coordinates; it is used below
				// for the marker offset.
				original = region.HasValue
					? clsCapture.CaptureRegion(region.Value, out bounds)
					: clsCapture.CaptureWindow(e.Hwnd, out bounds);
			}
			catch (Exception ex)
			{
				PostCaptureError("キャプチャ失敗: " + ex.Message);
				return;
			}

			// Interlocked because the hook may call this off the UI thread. seq fixes the file
			// name; the displayed No is set from the list position in AddItemToUI.
			int seq = Interlocked.Increment(ref m_captureSeq);
			string originalPath = Path.Combine(sessionDir, "originals", seq.ToString("D6") + ".png");

			// MarkerX/Y are the click relative to the captured image. A click at (350, 220) in
			// bounds starting at (300, 200) gives a marker at (50, 20).
			EvidenceItem item = new EvidenceItem
			{
				No = seq,
				OriginalPath = originalPath,
				Type = e.Type,
				ClickX = e.X,
				ClickY = e.Y,
				MarkerX = e.X - bounds.X,
				MarkerY = e.Y - bounds.Y,
				CaptureBounds = bounds,
				CapturedAt = DateTime.Now,
				Memo = "",
			};

			// The list and controls may only be touched on the UI thread. This call is queued
			// before the save task starts, so it runs before that item's OnCaptureCompleted.
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => AddItemToUI(item)));
			}
			else
			{
				AddItemToUI(item);
			}

			// Captured before the task starts, so the result can be matched to the list it was
			// taken for.
			int generation = m_sessionGeneration;
			Task saveTask = Task.Run(() =>
			{
				Bitmap thumb = null;
				Exception error = null;
				try
				{
					// The task owns original and disposes it after both the PNG and the thumbnail
					// have been made from it.
					clsCapture.SavePng(original, originalPath);
					thumb = ucThumbnail.RenderThumbnailFor(original, item);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					original.Dispose();
				}

				try
				{
					if (IsHandleCreated)
					{
						// Ownership of the thumbnail passes to OnCaptureCompleted once it is
						// posted. If posting throws, thumb is still set and the finally disposes
						// it.
						Bitmap posted = thumb;
						BeginInvoke(new Action(() => OnCaptureCompleted(generation, item, posted, error)));
						thumb = null; // 受け渡し後の破棄は受け取り側が行う
					}
				}
				catch
				{
					// 終了中などで通知できない場合は無視
				}
				finally
				{
					thumb?.Dispose();
				}
			});

			// Finished tasks are pruned on each capture, so the list holds only saves that
			// WaitPendingSaves may need.
			lock (m_saveTasks)
			{
				m_saveTasks.RemoveAll(t => t.IsCompleted);
				m_saveTasks.Add(saveTask);
			}
		}

		private void PostCaptureError(string message)
		{
			// Errors are shown on the UI thread; without a handle they are dropped.
			if (!IsHandleCreated)
			{
				return;
			}

			try
			{
				BeginInvoke(new Action(() =>
				{
					MessageBox.Show(message, "EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}));
			}
			catch
			{
				// 終了中などで通知できない場合は無視
			}
		}

		/// <summary>
		/// バックグラウンド保存の完了をUIに反映（別世代の結果は破棄）
		/// </summary>
		private void OnCaptureCompleted(int generation, EvidenceItem item, Bitmap thumbImage, Exception error)
		{
			// Removed before the generation check, so a stale save can never keep exports blocked
			// in CanStartExport.
			m_pendingSaves.Remove(item);

			if (generation != m_sessionGeneration)
			{
				thumbImage?.Dispose();
				return;
			}

			// A failed save leaves no usable file, so the item is taken out of the list without
			// asking.
			if (error != null)
			{
				thumbImage?.Dispose();
				RemoveItemSilently(item);
				MessageBox.Show("キャプチャの保存に失敗しました:\n" + error.Message,
					"EbiEbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// 保存中に削除された項目の画像は残さない
			if (!m_lstItems.Contains(item))
			{
				// The user deleted the item before the PNG existed, so DeleteItem found no file.
				// The file written afterwards is removed now.
				thumbImage?.Dispose();
				DeleteOrphanOriginal(item);
				return;
			}

			if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
			{
				// The thumbnail control takes the bitmap. It is disposed here only when no control
				// exists for the item.
				thumb.SetThumbnailImage(thumbImage);
			}
			else
			{
				thumbImage?.Dispose();
			}

			if (m_currentItem == item)
			{
				// The earlier preview attempt failed because the file did not exist yet, so it is
				// loaded again now.
				LoadPreviewImage(item);
			}
		}

		/// <summary>
		/// 一覧から消えた項目の原本ファイルを削除（他の項目が同じパスを使っていれば残す）
		/// </summary>
		private void DeleteOrphanOriginal(EvidenceItem item)
		{
			// If another listed item points to the same path, the file is kept.
			string path = item.OriginalPath;
			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			if (m_lstItems.Any(x => string.Equals(x.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}

			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch
			{
				// 削除できなくても続行
			}
		}

		/// <summary>
		/// 確認なしで項目を一覧から外す
		/// </summary>
		private void RemoveItemSilently(EvidenceItem item)
		{
			// Same clean-up as DeleteItem, without the confirmation and without touching the file.
			if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
			{
				flpThumbnails.Controls.Remove(thumb);
				thumb.Dispose();
				m_dictThumbs.Remove(item);
			}

			m_lstItems.Remove(item);

			if (m_currentItem == item)
			{
				m_currentItem = null;
				ClearPreview();
			}

			Renumber();
			UpdateThumbnailArrows();
			SaveSession();
			UpdateStatus();
		}

		private void AddItemToUI(EvidenceItem item)
		{
			m_lstItems.Add(item);
			// Stays in m_pendingSaves until OnCaptureCompleted runs, which blocks exports
			// meanwhile.
			m_pendingSaves.Add(item);
			// No follows the list position, so after deletions it can differ from the number in
			// the file name.
			item.No = m_lstItems.Count;

			ucThumbnail thumb = CreateThumbnail(item, false);
			m_dictThumbs[item] = thumb;
			flpThumbnails.Controls.Add(thumb);
			// Scrolls the new capture into view and selects it, so the preview follows the latest
			// click.
			flpThumbnails.ScrollControlIntoView(thumb);

			UpdateThumbnailArrows();
			SelectItem(item);
			SaveSession();
			UpdateStatus();
		}

		private ucThumbnail CreateThumbnail(EvidenceItem item, bool loadImageFromFile)
		{
			// The handlers capture the item, not its index, so they still act on the right entry
			// after reordering.
			ucThumbnail thumb = new ucThumbnail(item, loadImageFromFile);
			thumb.Selected += (s, e) => SelectItem(item);
			thumb.MoveUpRequested += (s, e) => MoveItem(item, -1);
			thumb.MoveDownRequested += (s, e) => MoveItem(item, 1);
			thumb.DeleteRequested += (s, e) => DeleteItem(item);
			thumb.MemoEdited += (s, e) => OnThumbnailMemoEdited(item);
			return thumb;
		}

		#endregion

		#region 一覧操作

		private void MoveItem(EvidenceItem item, int delta)
		{
			// delta is -1 or +1 from the thumbnail's move buttons. Moving past either end is
			// ignored.
			int index = m_lstItems.IndexOf(item);
			if (index < 0)
			{
				return;
			}

			int newIndex = index + delta;
			if (newIndex < 0 || newIndex >= m_lstItems.Count)
			{
				return;
			}

			m_lstItems.RemoveAt(index);
			m_lstItems.Insert(newIndex, item);

			if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
			{
				// Keeps the control order in flpThumbnails identical to the list order.
				flpThumbnails.Controls.SetChildIndex(thumb, newIndex);
			}

			Renumber();
			UpdateThumbnailArrows();
			SaveSession();
			UpdateStatus();
		}

		/// <summary>
		/// 各サムネイルの移動矢印を、前後のサムネイルとの位置関係（同じ行か別の行か）に合わせて更新
		/// </summary>
		private void UpdateThumbnailArrows()
		{
			if (m_updatingArrows)
			{
				return;
			}

			if (m_lstItems.Count == 0)
			{
				return;
			}

			m_updatingArrows = true;
			try
			{
				// Forces layout first so Location reflects the current wrapping.
				flpThumbnails.PerformLayout();

				for (int i = 0; i < m_lstItems.Count; i++)
				{
					if (!m_dictThumbs.TryGetValue(m_lstItems[i], out ucThumbnail thumb))
					{
						continue;
					}

					bool canPrev = i > 0;
					bool canNext = i < m_lstItems.Count - 1;
					string prevArrow = "";
					string nextArrow = "";

					if (canPrev && m_dictThumbs.TryGetValue(m_lstItems[i - 1], out ucThumbnail prev))
					{
						// A previous item on a higher row means moving back goes up a row, so the
						// arrow is ↑; on the same row it is ←.
						prevArrow = thumb.Location.Y > prev.Location.Y ? "↑" : "←";
					}

					if (canNext && m_dictThumbs.TryGetValue(m_lstItems[i + 1], out ucThumbnail next))
					{
						nextArrow = thumb.Location.Y < next.Location.Y ? "↓" : "→";
					}

					thumb.SetMoveArrows(prevArrow, nextArrow, canPrev, canNext);
				}
			}
			finally
			{
				m_updatingArrows = false;
			}
		}

		private void FlpThumbnails_DragEnter(object sender, DragEventArgs e)
		{
			// Only thumbnail drags are accepted, as a move.
			e.Effect = e.Data.GetDataPresent(typeof(ucThumbnail)) ? DragDropEffects.Move : DragDropEffects.None;
		}

		private void FlpThumbnails_DragOver(object sender, DragEventArgs e)
		{
			if (!e.Data.GetDataPresent(typeof(ucThumbnail)))
			{
				e.Effect = DragDropEffects.None;
				return;
			}

			e.Effect = DragDropEffects.Move;

			// DragEventArgs carries screen coordinates, which are converted to the panel's client
			// space.
			Point client = flpThumbnails.PointToClient(new Point(e.X, e.Y));
			int index = ComputeDropIndex(client);
			// Repaints only when the insertion point changes, not on every mouse move.
			if (index != m_dropIndex)
			{
				m_dropIndex = index;
				flpThumbnails.Invalidate();
			}
		}

		private void FlpThumbnails_DragLeave(object sender, EventArgs e)
		{
			if (m_dropIndex < 0)
			{
				return;
			}

			m_dropIndex = -1;
			flpThumbnails.Invalidate();
		}

		private void FlpThumbnails_DragDrop(object sender, DragEventArgs e)
		{
			// The marker is cleared before any early return so no stale line stays on screen.
			int dropIndex = m_dropIndex;
			m_dropIndex = -1;
			flpThumbnails.Invalidate();

			if (!e.Data.GetDataPresent(typeof(ucThumbnail)))
			{
				return;
			}

			ucThumbnail thumb = e.Data.GetData(typeof(ucThumbnail)) as ucThumbnail;
			if (thumb == null || dropIndex < 0)
			{
				return;
			}

			int from = m_lstItems.IndexOf(thumb.Item);
			if (from < 0)
			{
				return;
			}

			// 元の位置の前後に落とした場合は移動しない
			if (dropIndex == from || dropIndex == from + 1)
			{
				SelectItem(thumb.Item);
				return;
			}

			// Removing the item first shifts later indexes down by one. Example: an item at index
			// 1 dropped at 4 lands at 3; an item at index 4 dropped at 1 lands at 1.
			int to = dropIndex > from ? dropIndex - 1 : dropIndex;
			m_lstItems.RemoveAt(from);
			m_lstItems.Insert(to, thumb.Item);
			flpThumbnails.Controls.SetChildIndex(thumb, to);

			Renumber();
			UpdateThumbnailArrows();
			SaveSession();
			UpdateStatus();
		}

		/// <summary>
		/// ドラッグ中のドロップ位置に縦線を描く
		/// </summary>
		private void FlpThumbnails_Paint(object sender, PaintEventArgs e)
		{
			if (m_dropIndex < 0 || m_lstItems.Count == 0)
			{
				return;
			}

			int index = m_dropIndex;
			int x, y, height;

			// An index past the end draws the marker just right of the last thumbnail.
			if (index >= m_lstItems.Count)
			{
				if (!m_dictThumbs.TryGetValue(m_lstItems[m_lstItems.Count - 1], out ucThumbnail last))
				{
					return;
				}

				x = last.Right + 2;
				y = last.Top;
				height = last.Height;
			}
			else
			{
				if (!m_dictThumbs.TryGetValue(m_lstItems[index], out ucThumbnail target))
				{
					return;
				}

				// Otherwise the 3 px line sits just left of the thumbnail that would follow the
				// dropped item.
				x = target.Left - 5;
				y = target.Top;
				height = target.Height;
			}

			using (SolidBrush brush = new SolidBrush(clsTheme.Pal.SaveNameAccent))
			{
				e.Graphics.FillRectangle(brush, x, y, 3, height);
			}
		}

		/// <summary>
		/// マウス位置から挿入位置を求める（最も近い行の中で、サムネイル中央より左ならその前）
		/// </summary>
		private int ComputeDropIndex(Point client)
		{
			// First finds the row nearest the pointer by vertical distance (0 inside a thumbnail).
			// Within that row, it returns the first item whose centre lies right of the pointer,
			// or the slot after the row's last item.
			int count = m_lstItems.Count;
			if (count == 0)
			{
				return 0;
			}

			int rowTop = 0;
			int bestDistance = int.MaxValue;
			for (int i = 0; i < count; i++)
			{
				if (!m_dictThumbs.TryGetValue(m_lstItems[i], out ucThumbnail thumb))
				{
					continue;
				}

				int distance;
				if (client.Y < thumb.Top)
				{
					distance = thumb.Top - client.Y;
				}
				else if (client.Y > thumb.Bottom)
				{
					distance = client.Y - thumb.Bottom;
				}
				else
				{
					distance = 0;
				}

				// Strictly less, so among equal distances the earliest thumbnail's row wins.
				if (distance < bestDistance)
				{
					bestDistance = distance;
					rowTop = thumb.Top;
				}
			}

			int lastInRow = -1;
			for (int i = 0; i < count; i++)
			{
				if (m_dictThumbs.TryGetValue(m_lstItems[i], out ucThumbnail thumb) && thumb.Top == rowTop)
				{
					int centerX = thumb.Left + thumb.Width / 2;
					if (client.X < centerX)
					{
						return i;
					}

					lastInRow = i;
				}
			}

			if (lastInRow < 0)
			{
				return count;
			}

			// Example: a row holding indexes 3 to 5, with the pointer right of index 5's centre,
			// returns 6 and inserts after it.
			return lastInRow + 1;
		}

		/// <summary>
		/// 原本のファイル名が表示順（000001.png ～）と食い違っているか
		/// </summary>
		private bool NeedsRenumber()
		{
			if (m_lstItems.Count == 0)
			{
				return false;
			}

			for (int i = 0; i < m_lstItems.Count; i++)
			{
				// Example: the item at index 0 must be named 000001.png. Any other name, or a
				// missing path, makes renumbering available.
				string expected = (i + 1).ToString("D6") + ".png";
				if (!string.Equals(Path.GetFileName(m_lstItems[i].OriginalPath ?? string.Empty), expected, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		private void DeleteItem(EvidenceItem item)
		{
			// Asks first because the file is deleted right away. An item whose file cannot be
			// deleted still leaves the list.
			if (MessageBox.Show("No." + item.No + " を削除しますか？\n（オリジナル画像ファイルも削除されます）",
				"削除確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			{
				return;
			}

			try
			{
				if (!string.IsNullOrEmpty(item.OriginalPath) && File.Exists(item.OriginalPath))
				{
					File.Delete(item.OriginalPath);
				}
			}
			catch
			{
				// 削除できなくても一覧からは外す
			}

			if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
			{
				flpThumbnails.Controls.Remove(thumb);
				thumb.Dispose();
				m_dictThumbs.Remove(item);
			}

			m_lstItems.Remove(item);

			if (m_currentItem == item)
			{
				m_currentItem = null;
				ClearPreview();
			}

			// Renumbering shifts the No of every later item down by one, and the session file is
			// rewritten.
			Renumber();
			UpdateThumbnailArrows();
			SaveSession();
			UpdateStatus();
		}

		private void RefreshAllThumbnails()
		{
			// Used after a failed renumber to reload images from the reconciled paths.
			foreach (EvidenceItem item in m_lstItems)
			{
				if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
				{
					thumb.UpdateImage();
				}
			}

			if (m_currentItem != null)
			{
				LoadPreviewImage(m_currentItem);
			}
		}

		/// <summary>
		/// 表示順に No を振り直す
		/// </summary>
		private void Renumber()
		{
			for (int i = 0; i < m_lstItems.Count; i++)
			{
				EvidenceItem item = m_lstItems[i];
				item.No = i + 1;

				if (m_dictThumbs.TryGetValue(item, out ucThumbnail thumb))
				{
					// Each thumbnail refreshes the number it shows.
					thumb.UpdateNo();
				}
			}
		}

		#endregion

		#region プレビュー / メモ

		private void OnThumbnailMemoEdited(EvidenceItem item)
		{
			if (m_currentItem == item)
			{
				// The box is updated with the handler detached, so the change is not written back
				// to the item and thumbnail a second time.
				txtMemo.TextChanged -= TxtMemo_TextChanged;
				txtMemo.Text = item.Memo ?? string.Empty;
				txtMemo.TextChanged += TxtMemo_TextChanged;
			}

			ScheduleSaveSession();
		}

		private void SelectItem(EvidenceItem item)
		{
			// Preview and memo box switch to this item; the memo text is set without raising
			// TxtMemo_TextChanged.
			m_currentItem = item;
			LoadPreviewImage(item);

			txtMemo.TextChanged -= TxtMemo_TextChanged;
			txtMemo.Text = item.Memo ?? string.Empty;
			txtMemo.TextChanged += TxtMemo_TextChanged;
		}

		private void LoadPreviewImage(EvidenceItem item)
		{
			if (picPreview.Image != null)
			{
				// Detached before disposal so the PictureBox never paints a disposed image.
				Image old = picPreview.Image;
				picPreview.Image = null;
				old.Dispose();
			}

			try
			{
				// Fails while the PNG is still being written; OnCaptureCompleted reloads the
				// preview when the file lands.
				picPreview.Image = clsCapture.RenderMarkedFromFile(item.OriginalPath, item.MarkerX, item.MarkerY, item.Type);
			}
			catch
			{
				// 保存前などで読めない場合は表示しない
				picPreview.Image = null;
			}
		}

		private void ClearPreview()
		{
			if (picPreview.Image != null)
			{
				Image old = picPreview.Image;
				picPreview.Image = null;
				old.Dispose();
			}

			txtMemo.TextChanged -= TxtMemo_TextChanged;
			txtMemo.Text = string.Empty;
			txtMemo.TextChanged += TxtMemo_TextChanged;
		}

		private void TxtMemo_TextChanged(object sender, EventArgs e)
		{
			if (m_currentItem == null)
			{
				return;
			}

			// Typed text goes straight to the item. The thumbnail is updated silently so it does
			// not raise MemoEdited back.
			m_currentItem.Memo = txtMemo.Text;

			if (m_dictThumbs.TryGetValue(m_currentItem, out ucThumbnail thumb))
			{
				thumb.SetMemoSilent(txtMemo.Text);
			}

			ScheduleSaveSession();
		}

		/// <summary>
		/// 入力が落ち着いてから保存する（タイマーが無ければ即保存）
		/// </summary>
		private void ScheduleSaveSession()
		{
			if (m_memoSaveTimer == null)
			{
				SaveSession();
				return;
			}

			// Restarting on each change debounces saving: three keystrokes 200 ms apart lead to
			// one save 500 ms after the last.
			m_memoSaveTimer.Stop();
			m_memoSaveTimer.Start();
		}

		private void SaveSession()
		{
			// Stopping the timer here makes an immediate save cancel a pending debounced one.
			m_memoSaveTimer?.Stop();

			if (string.IsNullOrEmpty(m_strSessionDir))
			{
				return;
			}

			try
			{
				// Writes the id, start time and every item, with its order and memo, to the
				// session folder.
				clsSession.Save(m_strSessionDir, m_strSessionId, m_dtSessionStart, m_lstItems);
			}
			catch
			{
				// 保存失敗で操作を妨げない
			}
		}

		#endregion

		#region ステータス表示

		private void SetStatusFontStyle(FontStyle style)
		{
			// No new Font is created when the style is unchanged.
			if (lblStatus.Font.Style == style)
			{
				return;
			}

			Font oldFont = m_statusFont;
			m_statusFont = new Font(lblStatus.Font, style);
			lblStatus.Font = m_statusFont;

			// On the first change the old font is the designer's, and it is not disposed.
			if (oldFont == null)
			{
				return;
			}

			oldFont.Dispose();
		}

		private void UpdateStatus()
		{
			// Five states: stopped; collecting; paused (pause mode, key held); waiting (hold mode,
			// key up); capturing (hold mode, key held).
			bool running = m_hook != null && m_hook.IsRunning;
			bool paused = running && !m_holdMode && m_keyHeld;
			bool waiting = running && m_holdMode && !m_keyHeld;
			clsTheme.Palette pal = clsTheme.Pal;

			if (waiting)
			{
				lblStatus.Text = "○ 待機中（" + m_holdChord.Display() + " を押している間だけ撮る）";
				lblStatus.ForeColor = pal.StatusForeStopped;
				SetStatusFontStyle(FontStyle.Bold);
				statusStrip.BackColor = pal.StatusBackStopped;
				lblSep.ForeColor = pal.StatusForeStopped;
				lblCount.ForeColor = pal.StatusForeStopped;
				Text = "○ 待機中 - EbiEbi " + APP_VERSION;
			}
			else if (running && m_holdMode)
			{
				lblStatus.Text = "● 撮影中（" + m_holdChord.Display() + " を離すと待機）";
				lblStatus.ForeColor = pal.StatusForeRecording;
				SetStatusFontStyle(FontStyle.Bold);
				statusStrip.BackColor = pal.StatusBackRecording;
				lblSep.ForeColor = pal.StatusForeRecording;
				lblCount.ForeColor = pal.StatusForeRecording;
				Text = "● 撮影中 - EbiEbi " + APP_VERSION;
			}
			else if (paused)
			{
				lblStatus.Text = "❚❚ 一時停止中（" + m_pauseChord.Display() + " を離すと再開）";
				lblStatus.ForeColor = pal.StatusForeStopped;
				SetStatusFontStyle(FontStyle.Bold);
				statusStrip.BackColor = pal.StatusBackStopped;
				lblSep.ForeColor = pal.StatusForeStopped;
				lblCount.ForeColor = pal.StatusForeStopped;
				Text = "❚❚ 一時停止中 - EbiEbi " + APP_VERSION;
			}
			else if (running)
			{
				lblStatus.Text = "● 収集中…";
				lblStatus.ForeColor = pal.StatusForeRecording;
				SetStatusFontStyle(FontStyle.Bold);
				statusStrip.BackColor = pal.StatusBackRecording;
				lblSep.ForeColor = pal.StatusForeRecording;
				lblCount.ForeColor = pal.StatusForeRecording;
				Text = "● 収集中… - EbiEbi " + APP_VERSION;
			}
			else
			{
				lblStatus.Text = "停止中";
				lblStatus.ForeColor = pal.StatusForeStopped;
				SetStatusFontStyle(FontStyle.Regular);
				statusStrip.BackColor = pal.StatusBackStopped;
				lblSep.ForeColor = pal.StatusForeStopped;
				lblCount.ForeColor = pal.StatusForeStopped;
				Text = "EbiEbi " + APP_VERSION + " - 画面操作エビデンス取得ツール";
			}

			lblCount.Text = "件数：" + m_lstItems.Count;

			if (m_captureRegion.HasValue)
			{
				Rectangle r = m_captureRegion.Value;
				// Appends the region size after a full-width space, for example ［範囲キャプチャ 800×600］.
				lblStatus.Text += "\u3000［範囲キャプチャ " + r.Width + "×" + r.Height + "］";
			}

			if (m_btnRegionSelect != null)
			{
				m_btnRegionSelect.Checked = m_captureRegion.HasValue;
				m_btnRegionLast.Enabled = m_lastRegion.HasValue;
				m_btnRegionClear.Enabled = m_captureRegion.HasValue;
			}

			bool hasSession = !string.IsNullOrEmpty(m_strSessionDir);
			bool hasItems = m_lstItems.Count > 0;

			// Session-changing actions are disabled while capturing. Renumbering also requires
			// file names that differ from the display order.
			btnNew.Enabled = !running;
			btnRenameGp.Enabled = !running && hasSession;
			btnLoadGp.Enabled = !running;
			btnStart.Enabled = hasSession;
			btnStop.Enabled = running;
			btnRenumberFiles.Enabled = !running && NeedsRenumber();
			btnExportExcel.Enabled = hasSession && hasItems;
			btnExportHtml.Enabled = hasSession && hasItems;
			btnExportWord.Enabled = hasSession && hasItems;
			btnOpenFolderSession.Enabled = hasSession;
			btnOpenFolderOutput.Enabled = true;

			if (m_chkOptTime != null)
			{
				m_chkOptTime.Enabled = hasSession && hasItems;
			}
			if (m_chkOptAction != null)
			{
				m_chkOptAction.Enabled = hasSession && hasItems;
			}
			if (m_chkOptMarker != null)
			{
				m_chkOptMarker.Enabled = hasSession && hasItems;
			}

			pnlMemo.Visible = hasSession;

			// 収集中は開始ボタンを点滅させる
			if (running)
			{
				// Starts the blink on the first running pass only; later calls leave the running
				// timer alone.
				if (m_blinkTimer != null && !m_blinkTimer.Enabled)
				{
					m_blinkOn = true;
					btnStart.BackColor = clsTheme.Pal.BlinkBack;
					btnStart.ForeColor = clsTheme.Pal.BlinkFore;
					m_blinkTimer.Start();
				}
			}
			else
			{
				StopBlinking();
			}
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			// Disposes designer components when there are any. The hooks and timers are disposed
			// in FrmMain_FormClosing.
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the three tool strips stacked at y 0, 32 and 64, the status strip, and the split
		/// container with preview and memo on top and the thumbnail list below. The constructor
		/// adds the remaining toolbar items afterwards.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMain));
			toolStrip = new ToolStrip();
			btnNew = new ToolStripButton();
			btnLoadGp = new ToolStripButton();
			btnRenameGp = new ToolStripButton();
			btnOpenFolder = new ToolStripDropDownButton();
			btnOpenFolderSession = new ToolStripMenuItem();
			btnOpenFolderOutput = new ToolStripMenuItem();
			lblGpPrefix = new ToolStripLabel();
			lblGpName = new ToolStripLabel();
			toolStrip2 = new ToolStrip();
			btnExportExcel = new ToolStripButton();
			btnExportHtml = new ToolStripButton();
			btnExportWord = new ToolStripButton();
			sep2 = new ToolStripSeparator();
			lblOptPrefix = new ToolStripLabel();
			toolStrip3 = new ToolStrip();
			btnStart = new ToolStripButton();
			btnStop = new ToolStripButton();
			sepHotkey = new ToolStripSeparator();
			btnHotkeySetting = new ToolStripDropDownButton();
			sep1 = new ToolStripSeparator();
			btnRenumberFiles = new ToolStripButton();
			sep0 = new ToolStripSeparator();
			sep3 = new ToolStripSeparator();
			statusStrip = new StatusStrip();
			lblStatus = new ToolStripStatusLabel();
			lblSep = new ToolStripStatusLabel();
			lblCount = new ToolStripStatusLabel();
			splitMain = new SplitContainer();
			pnlPreview = new Panel();
			picPreview = new PictureBox();
			pnlMemo = new Panel();
			txtMemo = new TextBox();
			lblMemo = new Label();
			flpThumbnails = new FlowLayoutPanel();
			toolStrip.SuspendLayout();
			toolStrip2.SuspendLayout();
			toolStrip3.SuspendLayout();
			statusStrip.SuspendLayout();
			((ISupportInitialize)splitMain).BeginInit();
			splitMain.Panel1.SuspendLayout();
			splitMain.Panel2.SuspendLayout();
			splitMain.SuspendLayout();
			pnlPreview.SuspendLayout();
			((ISupportInitialize)picPreview).BeginInit();
			pnlMemo.SuspendLayout();
			SuspendLayout();
			// 
			// toolStrip
			// 
			toolStrip.Font = new Font("Yu Gothic UI", 12f);
			toolStrip.ImageScalingSize = new Size(20, 20);
			toolStrip.Items.AddRange(new ToolStripItem[] { btnNew, btnLoadGp, btnRenameGp, btnOpenFolder, lblGpPrefix, lblGpName });
			toolStrip.Location = new Point(0, 0);
			toolStrip.Name = "toolStrip";
			toolStrip.Padding = new Padding(2);
			toolStrip.Size = new Size(1000, 32);
			toolStrip.TabIndex = 0;
			// 
			// btnNew
			// 
			btnNew.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnNew.Name = "btnNew";
			btnNew.Size = new Size(78, 25);
			btnNew.Text = "新規保存";
			btnNew.ToolTipText = "新しい保存（セッションフォルダ）を作成。保存名の入力ダイアログが表示されます。";
			btnNew.Click += btnNew_Click;
			// 
			// btnLoadGp
			// 
			btnLoadGp.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnLoadGp.Name = "btnLoadGp";
			btnLoadGp.Size = new Size(120, 25);
			btnLoadGp.Text = "保存(履歴)呼出";
			btnLoadGp.ToolTipText = "過去の保存履歴を呼び出して編集再開";
			btnLoadGp.Click += btnLoadGp_Click;
			// 
			// btnRenameGp
			// 
			btnRenameGp.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnRenameGp.Name = "btnRenameGp";
			btnRenameGp.Size = new Size(94, 25);
			btnRenameGp.Text = "保存名変更";
			btnRenameGp.ToolTipText = "現在の保存名を変更（空にすると未設定に戻る）";
			btnRenameGp.Click += btnRenameGp_Click;
			// 
			// btnOpenFolder
			// 
			btnOpenFolder.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnOpenFolder.DropDownItems.AddRange(new ToolStripItem[] { btnOpenFolderSession, btnOpenFolderOutput });
			btnOpenFolder.Name = "btnOpenFolder";
			btnOpenFolder.Size = new Size(109, 25);
			btnOpenFolder.Text = "フォルダを開く";
			btnOpenFolder.ToolTipText = "保存フォルダ / 出力フォルダをエクスプローラで開く";
			// 
			// btnOpenFolderSession
			// 
			btnOpenFolderSession.Name = "btnOpenFolderSession";
			btnOpenFolderSession.Size = new Size(198, 26);
			btnOpenFolderSession.Text = "保存フォルダを開く";
			btnOpenFolderSession.ToolTipText = "現在のセッションフォルダ（originals/ と session.json）をエクスプローラで開く";
			btnOpenFolderSession.Click += btnOpenFolderSession_Click;
			// 
			// btnOpenFolderOutput
			// 
			btnOpenFolderOutput.Name = "btnOpenFolderOutput";
			btnOpenFolderOutput.Size = new Size(198, 26);
			btnOpenFolderOutput.Text = "出力フォルダを開く";
			btnOpenFolderOutput.ToolTipText = "Excel/HTML/Word 出力先フォルダをエクスプローラで開く";
			btnOpenFolderOutput.Click += btnOpenFolderOutput_Click;
			// 
			// lblGpPrefix
			// 
			lblGpPrefix.ForeColor = Color.DimGray;
			lblGpPrefix.Name = "lblGpPrefix";
			lblGpPrefix.Size = new Size(61, 25);
			lblGpPrefix.Text = "保存名:";
			// 
			// lblGpName
			// 
			lblGpName.Font = new Font("Yu Gothic UI", 12f, FontStyle.Bold);
			lblGpName.ForeColor = Color.SteelBlue;
			lblGpName.Name = "lblGpName";
			lblGpName.Size = new Size(68, 25);
			lblGpName.Text = "(未設定)";
			// 
			// toolStrip2
			// 
			toolStrip2.Font = new Font("Yu Gothic UI", 12f);
			toolStrip2.ImageScalingSize = new Size(20, 20);
			toolStrip2.Items.AddRange(new ToolStripItem[] { btnExportExcel, btnExportHtml, btnExportWord, sep2, lblOptPrefix });
			toolStrip2.Location = new Point(0, 64);
			toolStrip2.Name = "toolStrip2";
			toolStrip2.Padding = new Padding(2);
			toolStrip2.Size = new Size(1000, 32);
			toolStrip2.TabIndex = 3;
			// 
			// btnExportExcel
			// 
			btnExportExcel.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnExportExcel.Name = "btnExportExcel";
			btnExportExcel.Size = new Size(80, 25);
			btnExportExcel.Text = "Excel出力";
			btnExportExcel.Click += btnExportExcel_Click;
			// 
			// btnExportHtml
			// 
			btnExportHtml.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnExportHtml.Name = "btnExportHtml";
			btnExportHtml.Size = new Size(87, 25);
			btnExportHtml.Text = "HTML出力";
			btnExportHtml.Click += btnExportHtml_Click;
			// 
			// btnExportWord
			// 
			btnExportWord.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnExportWord.Name = "btnExportWord";
			btnExportWord.Size = new Size(84, 25);
			btnExportWord.Text = "Word出力";
			btnExportWord.Click += btnExportWord_Click;
			// 
			// sep2
			// 
			sep2.Name = "sep2";
			sep2.Size = new Size(6, 28);
			// 
			// lblOptPrefix
			// 
			lblOptPrefix.ForeColor = Color.DimGray;
			lblOptPrefix.Name = "lblOptPrefix";
			lblOptPrefix.Size = new Size(77, 25);
			lblOptPrefix.Text = "出力項目:";
			// 
			// toolStrip3
			// 
			toolStrip3.Font = new Font("Yu Gothic UI", 12f);
			toolStrip3.ImageScalingSize = new Size(20, 20);
			toolStrip3.Items.AddRange(new ToolStripItem[] { btnStart, btnStop, sepHotkey, btnHotkeySetting, sep1, btnRenumberFiles });
			toolStrip3.Location = new Point(0, 32);
			toolStrip3.Name = "toolStrip3";
			toolStrip3.Padding = new Padding(2);
			toolStrip3.Size = new Size(1000, 32);
			toolStrip3.TabIndex = 4;
			// 
			// btnStart
			// 
			btnStart.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnStart.Name = "btnStart";
			btnStart.Size = new Size(103, 25);
			btnStart.Text = "キャプチャ開始";
			btnStart.ToolTipText = "クリック監視を開始";
			btnStart.Click += btnStart_Click;
			// 
			// btnStop
			// 
			btnStop.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnStop.Name = "btnStop";
			btnStop.Size = new Size(103, 25);
			btnStop.Text = "キャプチャ終了";
			btnStop.ToolTipText = "クリック監視を終了";
			btnStop.Click += btnStop_Click;
			// 
			// sepHotkey
			// 
			sepHotkey.Name = "sepHotkey";
			sepHotkey.Size = new Size(6, 28);
			// 
			// btnHotkeySetting
			// 
			btnHotkeySetting.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnHotkeySetting.Name = "btnHotkeySetting";
			btnHotkeySetting.ShowDropDownArrow = false;
			btnHotkeySetting.Size = new Size(97, 25);
			btnHotkeySetting.Text = "キー操作 ▼";
			btnHotkeySetting.ToolTipText = "キーを押している間だけ止めるか、押している間だけ撮るかを切り替え、そのキーを設定";
			// 
			// sep1
			// 
			sep1.Name = "sep1";
			sep1.Size = new Size(6, 28);
			// 
			// btnRenumberFiles
			// 
			btnRenumberFiles.DisplayStyle = ToolStripItemDisplayStyle.Text;
			btnRenumberFiles.Name = "btnRenumberFiles";
			btnRenumberFiles.Size = new Size(104, 25);
			btnRenumberFiles.Text = "ファイル名揃え";
			btnRenumberFiles.ToolTipText = "originals/ のファイル名を現在の表示順に振り直します";
			btnRenumberFiles.Click += btnRenumberFiles_Click;
			// 
			// sep0
			// 
			sep0.Name = "sep0";
			sep0.Size = new Size(6, 27);
			// 
			// sep3
			// 
			sep3.Name = "sep3";
			sep3.Size = new Size(6, 27);
			// 
			// statusStrip
			// 
			statusStrip.Items.AddRange(new ToolStripItem[] { lblStatus, lblSep, lblCount });
			statusStrip.Location = new Point(0, 678);
			statusStrip.Name = "statusStrip";
			statusStrip.Size = new Size(1000, 22);
			statusStrip.TabIndex = 1;
			// 
			// lblStatus
			// 
			lblStatus.Name = "lblStatus";
			lblStatus.Size = new Size(99, 17);
			lblStatus.Text = "ステータス：停止中";
			// 
			// lblSep
			// 
			lblSep.Name = "lblSep";
			lblSep.Size = new Size(18, 17);
			lblSep.Text = " / ";
			// 
			// lblCount
			// 
			lblCount.Name = "lblCount";
			lblCount.Size = new Size(49, 17);
			lblCount.Text = "件数：0";
			// 
			// splitMain
			// 
			splitMain.Dock = DockStyle.Fill;
			splitMain.FixedPanel = FixedPanel.Panel2;
			splitMain.Location = new Point(0, 96);
			splitMain.Name = "splitMain";
			splitMain.Orientation = Orientation.Horizontal;
			splitMain.Panel1.Controls.Add(pnlPreview);
			splitMain.Panel1.Controls.Add(pnlMemo);
			splitMain.Panel2.Controls.Add(flpThumbnails);
			splitMain.Size = new Size(1000, 582);
			splitMain.SplitterDistance = 391;
			splitMain.TabIndex = 2;
			// 
			// pnlPreview
			// 
			pnlPreview.Controls.Add(picPreview);
			pnlPreview.Dock = DockStyle.Fill;
			pnlPreview.Location = new Point(0, 0);
			pnlPreview.Name = "pnlPreview";
			pnlPreview.Padding = new Padding(8);
			pnlPreview.Size = new Size(1000, 341);
			pnlPreview.TabIndex = 0;
			// 
			// picPreview
			// 
			picPreview.BackColor = Color.WhiteSmoke;
			picPreview.BorderStyle = BorderStyle.FixedSingle;
			picPreview.Dock = DockStyle.Fill;
			picPreview.Location = new Point(8, 8);
			picPreview.Name = "picPreview";
			picPreview.Size = new Size(984, 325);
			picPreview.SizeMode = PictureBoxSizeMode.Zoom;
			picPreview.TabIndex = 0;
			picPreview.TabStop = false;
			// 
			// pnlMemo
			// 
			pnlMemo.Controls.Add(txtMemo);
			pnlMemo.Controls.Add(lblMemo);
			pnlMemo.Dock = DockStyle.Bottom;
			pnlMemo.Location = new Point(0, 341);
			pnlMemo.Name = "pnlMemo";
			pnlMemo.Padding = new Padding(8, 4, 8, 8);
			pnlMemo.Size = new Size(1000, 50);
			pnlMemo.TabIndex = 1;
			// 
			// txtMemo
			// 
			txtMemo.Dock = DockStyle.Fill;
			txtMemo.Location = new Point(56, 4);
			txtMemo.Name = "txtMemo";
			txtMemo.Size = new Size(936, 23);
			txtMemo.TabIndex = 1;
			// 
			// lblMemo
			// 
			lblMemo.Dock = DockStyle.Left;
			lblMemo.Location = new Point(8, 4);
			lblMemo.Name = "lblMemo";
			lblMemo.Size = new Size(48, 38);
			lblMemo.TabIndex = 0;
			lblMemo.Text = "メモ：";
			lblMemo.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// flpThumbnails
			// 
			flpThumbnails.AutoScroll = true;
			flpThumbnails.BackColor = SystemColors.Control;
			flpThumbnails.Dock = DockStyle.Fill;
			flpThumbnails.Location = new Point(0, 0);
			flpThumbnails.Name = "flpThumbnails";
			flpThumbnails.Padding = new Padding(8);
			flpThumbnails.Size = new Size(1000, 187);
			flpThumbnails.TabIndex = 0;
			// 
			// frmMain
			// 
			AutoScaleDimensions = new SizeF(7f, 15f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(1000, 700);
			Controls.Add(splitMain);
			Controls.Add(statusStrip);
			Controls.Add(toolStrip2);
			Controls.Add(toolStrip3);
			Controls.Add(toolStrip);
			Font = new Font("Yu Gothic UI", 9f);
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "frmMain";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "EbiEbi - 画面操作エビデンス取得ツール";
			toolStrip.ResumeLayout(false);
			toolStrip.PerformLayout();
			toolStrip2.ResumeLayout(false);
			toolStrip2.PerformLayout();
			toolStrip3.ResumeLayout(false);
			toolStrip3.PerformLayout();
			statusStrip.ResumeLayout(false);
			statusStrip.PerformLayout();
			splitMain.Panel1.ResumeLayout(false);
			splitMain.Panel2.ResumeLayout(false);
			((ISupportInitialize)splitMain).EndInit();
			splitMain.ResumeLayout(false);
			pnlPreview.ResumeLayout(false);
			((ISupportInitialize)picPreview).EndInit();
			pnlMemo.ResumeLayout(false);
			pnlMemo.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
