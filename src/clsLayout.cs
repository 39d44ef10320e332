using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 画面レイアウトの設定（分割位置は 0 以下なら未記録）
    /// </summary>
    public class LayoutSettings
    {
        public LayoutMode Mode { get; set; } = LayoutMode.TopBottom;
        public int SplitTopBottom { get; set; }
        public int SplitLeftRight { get; set; }
    }

    /// <summary>
    /// レイアウト設定の読み書き
    /// </summary>
    public static class clsLayout
    {
        public static LayoutSettings Load()
        {
            int mode = clsSettings.GetInt("LayoutMode", (int)LayoutMode.TopBottom);
            return new LayoutSettings
            {
                Mode = Enum.IsDefined(typeof(LayoutMode), mode) ? (LayoutMode)mode : LayoutMode.TopBottom,
                SplitTopBottom = clsSettings.GetInt("SplitTopBottom", 0),
                SplitLeftRight = clsSettings.GetInt("SplitLeftRight", 0),
            };
        }

        public static void Save(LayoutSettings settings)
        {
            clsSettings.Set("LayoutMode", ((int)settings.Mode).ToString());
            clsSettings.Set("SplitTopBottom", settings.SplitTopBottom.ToString());
            clsSettings.Set("SplitLeftRight", settings.SplitLeftRight.ToString());
        }

        /// <summary>メニューに出すレイアウト名</summary>
        public static string Display(LayoutMode mode)
        {
            switch (mode)
            {
                case LayoutMode.LeftRight: return "左右ペイン";
                case LayoutMode.HistoryOnly: return "履歴だけ";
                // Every value not matched above, including TopBottom, is shown as the top/bottom
                // layout.
                default: return "上下ペイン";
            }
        }
    }

    /// <summary>
    /// メイン画面のサイズ・位置・最大化状態を保存し、次回起動時に戻す
    /// </summary>
    public static class clsWindow
    {
        public static void Apply(Form form)
        {
            Rectangle? saved = clsSettings.GetRectangle("WindowBounds");
            if (saved == null)
                return;

            Rectangle bounds = saved.Value;
            // モニタ構成が変わって画面の外になった位置には戻さない
            if (bounds.Width <= 0 || bounds.Height <= 0 ||
                !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
                return;

            // Without Manual, the start position would override the Bounds set here.
            form.StartPosition = FormStartPosition.Manual;
            // Bounds is set before maximizing, so restoring returns to the saved size.
            form.Bounds = bounds;
            if (clsSettings.Get("WindowMaximized") == "1")
                form.WindowState = FormWindowState.Maximized;
        }

        public static void Save(Form form)
        {
            // 最大化・最小化中は元のサイズを保存する
            clsSettings.SetRectangle("WindowBounds", form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds);
            // A minimized window is saved as not maximized.
            clsSettings.Set("WindowMaximized", form.WindowState == FormWindowState.Maximized ? "1" : "0");
        }
    }
}
