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
            string[] parts = (clsSettings.Get(SETTING_KEY) ?? string.Empty).Split(',');
            if (parts.Length != 4 || !parts.All(x => int.TryParse(x, out _)))
                return null;

            int[] v = parts.Select(int.Parse).ToArray();
            if (v[2] <= 0 || v[3] <= 0)
                return null;
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        public static void SaveLast(Rectangle rect)
        {
            clsSettings.Set(SETTING_KEY, rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height);
        }

        /// <summary>
        /// 範囲を今の仮想画面に収まるよう切り詰める。どのモニタにも掛からない場合は null
        /// </summary>
        public static Rectangle? Normalize(Rectangle rect)
        {
            if (!Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(rect)))
                return null;

            Rectangle fitted = Rectangle.Intersect(rect, SystemInformation.VirtualScreen);
            if (fitted.Width <= 0 || fitted.Height <= 0)
                return null;
            return fitted;
        }
    }
}
