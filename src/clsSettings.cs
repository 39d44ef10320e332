using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 設定ファイル（exe と同じフォルダの EbiEbi.ini、1 行 1 項目の「キー=値」）の読み書き。
    /// テーマ・レイアウト・ウィンドウ・キー・範囲の各設定がこれを共有する。
    /// </summary>
    internal static class clsSettings
    {
        /// <summary>
        /// Lives beside the exe. If that folder isn't writable, saves are dropped silently.
        /// </summary>
        internal static string FilePath = Path.Combine(Application.StartupPath, "EbiEbi.ini");

        private static readonly object s_lock = new object();

        /// <summary>値を読む。無い場合や読めない場合は null</summary>
        public static string Get(string key)
        {
            // The lock keeps Get and Set in this process from interleaving. Other processes
            // writing the file are not covered.
            lock (s_lock)
            {
                // Every Get rereads the whole file.
                ReadAll().TryGetValue(key, out string value);
                return value;
            }
        }

        /// <summary>値を書き込む（他の項目はそのまま残す）</summary>
        public static void Set(string key, string value)
        {
            lock (s_lock)
            {
                Dictionary<string, string> all = ReadAll();
                // null is stored as empty, and Get then returns "" rather than null.
                all[key] = value ?? string.Empty;
                StringBuilder sb = new StringBuilder();
                // Lines without a key are not kept, so rewriting drops them from the file.
                foreach (KeyValuePair<string, string> kv in all)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                try
                {
                    File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                }
                catch
                {
                    // 設定を保存できなくても操作は続ける
                }
            }
        }

        public static int GetInt(string key, int defaultValue)
            => int.TryParse(Get(key), out int value) ? value : defaultValue;

        /// <summary>「x,y,幅,高さ」の形で保存した矩形。無い・読めない場合は null</summary>
        public static Rectangle? GetRectangle(string key)
        {
            string[] parts = (Get(key) ?? string.Empty).Split(',');
            // Any non-integer part makes the whole value unreadable.
            if (parts.Length != 4 || !parts.All(x => int.TryParse(x, out _)))
                return null;

            int[] v = parts.Select(int.Parse).ToArray();
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        public static void SetRectangle(string key, Rectangle rect)
            => Set(key, rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height);

        private static Dictionary<string, string> ReadAll()
        {
            // Keys are case-insensitive. If a key repeats, the last line wins.
            Dictionary<string, string> all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return all;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // eq > 0 skips lines starting with '='. The value may itself contain '='.
                    int eq = line.IndexOf('=');
                    if (eq > 0) all[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch
            {
                // 壊れた設定ファイルは既定値で動く
            }
            return all;
        }
    }
}
