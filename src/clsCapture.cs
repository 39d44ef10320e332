using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 画面のキャプチャと、クリック位置マーカー付き画像・サムネイルの描画
    /// </summary>
    public static class clsCapture
    {
        // 原寸画像に描くマーカーの半径(px)
        private const float MARKER_RADIUS = 18f;
        // 縮小画像でもマーカーが見えるようにする最小半径(px)
        private const float MARKER_MIN_RADIUS = 8f;

        /// <summary>
        /// Field order must match the Win32 RECT layout, because it is marshalled by value in
        /// sequence.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(nint hWnd, out RECT rect);

        /// <summary>ウィンドウ全体（画面に映っている部分）を撮る</summary>
        public static Bitmap CaptureWindow(nint hwnd, out Rectangle bounds)
        {
            if (!GetWindowRect(hwnd, out RECT r))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Clipped to the virtual screen, so any part of the window that lies off every monitor
            // is not copied. For example, LTRB (-50,0,150,100) on a virtual screen starting at 0
            // becomes (0,0,150,100).
            Rectangle rect = Rectangle.Intersect(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), SystemInformation.VirtualScreen);
            // An empty intersection would give a zero-sized Bitmap, which its constructor rejects.
            if (rect.Width <= 0 || rect.Height <= 0)
                throw new InvalidOperationException("ウィンドウが画面の外にあります。");

            return CaptureRegion(rect, out bounds);
        }

        /// <summary>画面の指定範囲（仮想画面座標）を撮る</summary>
        public static Bitmap CaptureRegion(Rectangle rect, out Rectangle bounds)
        {
            bounds = rect;
            // The caller owns the returned bitmap and must dispose it.
            Bitmap bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
            }
            catch
            {
                // Disposes the bitmap when the screen copy fails, so the failure doesn't leak the
                // GDI+ image.
                bmp.Dispose();
                throw;
            }
            return bmp;
        }

        /// <summary>全モニタ（仮想画面全体）を撮る</summary>
        public static Bitmap CaptureVirtualScreen(out Rectangle bounds)
        {
            return CaptureRegion(SystemInformation.VirtualScreen, out bounds);
        }

        public static void SavePng(Bitmap bitmap, string path)
        {
            bitmap.Save(path, ImageFormat.Png);
        }

        /// <summary>原寸の画像にマーカーを重ねて返す</summary>
        public static Bitmap RenderMarkedFromFile(string path, int markerX, int markerY, ClickType type)
        {
            // The loaded copy is drawn on directly. The caller owns the result.
            Bitmap bmp = LoadBitmap(path);
            using (Graphics g = Graphics.FromImage(bmp))
                DrawMarker(g, markerX, markerY, type, MARKER_RADIUS);
            return bmp;
        }

        /// <summary>maxW × maxH に収まるよう縮小し（拡大はしない）、マーカーを重ねて返す</summary>
        public static Bitmap RenderThumbnail(Bitmap source, int markerX, int markerY, ClickType type, int maxW, int maxH)
        {
            // Capped at 1, so images are never enlarged. For example, 1920x1080 into 380x300 gives
            // min(0.198, 0.278) = 0.198, which yields 380x213.
            float scale = Math.Min(1f, Math.Min((float)maxW / source.Width, (float)maxH / source.Height));
            // Truncation can round a very thin image down to 0. The floor of 1 keeps the Bitmap
            // size valid.
            int w = Math.Max(1, (int)(source.Width * scale));
            int h = Math.Max(1, (int)(source.Height * scale));

            Bitmap thumb = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(thumb))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, w, h);
                // The marker position scales with the image, but the radius doesn't drop below 8.
                // At scale 0.198, 18 × 0.198 = 3.6 becomes 8.
                DrawMarker(g, markerX * scale, markerY * scale, type, Math.Max(MARKER_MIN_RADIUS, MARKER_RADIUS * scale));
            }
            return thumb;
        }

        public static Bitmap RenderThumbnailFromFile(string path, int markerX, int markerY, ClickType type, int maxW, int maxH)
        {
            // The source is disposed once the thumbnail is drawn. Only the returned thumbnail
            // survives.
            using (Bitmap source = LoadBitmap(path))
                return RenderThumbnail(source, markerX, markerY, type, maxW, maxH);
        }

        /// <summary>
        /// PNG を読み込む。ファイル名揃えや削除で移動・削除できるよう、ファイルは開いたままにしない
        /// </summary>
        private static Bitmap LoadBitmap(string path)
        {
            // Image.FromStream needs its stream for the image's whole lifetime. Copying into a new
            // Bitmap lets both the stream and the file go.
            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
            using (Image img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        /// <summary>クリック位置の○マーカー（左クリック=赤 / 右クリック=青）</summary>
        private static void DrawMarker(Graphics g, float x, float y, ClickType type, float radius)
        {
            Color color = type == ClickType.Left ? Color.Crimson : Color.RoyalBlue;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(80, color)))
            using (Pen pen = new Pen(color, Math.Max(2f, radius / 5f)))
            {
                g.FillEllipse(fill, x - radius, y - radius, radius * 2, radius * 2);
                g.DrawEllipse(pen, x - radius, y - radius, radius * 2, radius * 2);
            }
        }
    }
}
