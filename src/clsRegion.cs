using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 範囲キャプチャの範囲（仮想画面座標）の保存と、今のモニタ構成への当てはめ
    /// </summary>
    public static class clsRegion
    {
        private const string SETTING_KEY = "LastRegion";

        /// <summary>前回選んだ範囲。無い場合は null</summary>
        public static Rectangle? LoadLast()
        {
            Rectangle? rect = clsSettings.GetRectangle(SETTING_KEY);
            // A zero or negative width or height counts as no saved region.
            return rect?.Width > 0 && rect?.Height > 0 ? rect : null;
        }

        public static void SaveLast(Rectangle rect)
        {
            clsSettings.SetRectangle(SETTING_KEY, rect);
        }

        /// <summary>
        /// 範囲を今の仮想画面に収まるよう切り詰める。どのモニタにも掛からない場合は null
        /// </summary>
        public static Rectangle? Normalize(Rectangle rect)
        {
            // Uses full monitor bounds, unlike the window check, so a region over the taskbar
            // still counts.
            if (!Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(rect)))
                return null;

            // Trims the parts outside the virtual screen. For example, a region running past the
            // right edge keeps only its visible width.
            Rectangle fitted = Rectangle.Intersect(rect, SystemInformation.VirtualScreen);
            if (fitted.Width <= 0 || fitted.Height <= 0)
                return null;
            return fitted;
        }
    }
}
