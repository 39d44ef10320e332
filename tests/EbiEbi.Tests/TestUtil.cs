/*
 * Test helpers that create unique temp folders, point the settings file at a new empty file, build
 * sample evidence items, write solid-colour PNGs, and reach non-public members through reflection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace EbiEbi.Tests
{
    internal static class TestUtil
    {
        public static string NewTempDir()
        {
            // A GUID in "N" format (32 hex digits, no dashes) makes each folder name unique across
            // calls.
            string dir = Path.Combine(Path.GetTempPath(), "ebiebi_test_" + Guid.NewGuid().ToString("N"));
            // Creating originals also creates its parent folder, and tests write images there.
            Directory.CreateDirectory(Path.Combine(dir, "originals"));
            return dir;
        }

        /// <summary>設定ファイルをテスト専用の空ファイルに向ける</summary>
        public static void UseFreshSettings()
        {
            // Only the path is set; the file itself is not created here.
            clsSettings.FilePath = Path.Combine(NewTempDir(), "EbiEbi.ini");
        }

        /// <summary>
        /// Values are offset by no so items differ; for no 2, the click is (112, 222), the marker
        /// (12, 22) and the capture time falls on second 2.
        /// </summary>
        public static EvidenceItem Item(int no, string path, ClickType type, string memo)
        {
            return new EvidenceItem
            {
                No = no,
                OriginalPath = path,
                Type = type,
                ClickX = 110 + no,
                ClickY = 220 + no,
                MarkerX = 10 + no,
                MarkerY = 20 + no,
                CaptureBounds = new Rectangle(100, 200, 64, 48),
                CapturedAt = new DateTime(2026, 12, 1, 10, 0, no),
                Memo = memo,
            };
        }

        /// <summary>単色の PNG を書く</summary>
        public static void WritePng(string path, int w, int h, Color color)
        {
            using (Bitmap bmp = new Bitmap(w, h))
            {
                // The Graphics is disposed before the bitmap is saved.
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(color);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Passing a Type instead of an object looks up a static method on that type.
            Type t = target as Type ?? target.GetType();
            MethodInfo mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try
            {
                // Static calls need a null instance.
                return mi.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception so tests can assert on it directly instead
                // of on the reflection wrapper.
                throw ex.InnerException;
            }
        }

        public static T Field<T>(object target, string name)
        {
            // Only instance non-public fields declared on the runtime type are found; the cast
            // also unboxes value types such as int.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
