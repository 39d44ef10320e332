using System;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 修飾キー + キー 1 つの組み合わせ
    /// </summary>
    public class HotkeyChord
    {
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
        public Keys MainKey { get; set; }

        public HotkeyChord() { }

        public HotkeyChord(bool ctrl, bool alt, bool shift, Keys mainKey)
        {
            Ctrl = ctrl;
            Alt = alt;
            Shift = shift;
            MainKey = mainKey;
        }

        /// <summary>表示用（例: Ctrl+Shift+F9）。設定ファイルにもこの形で保存する</summary>
        public string Display()
        {
            // Keys.ToString gives the enum name, for example "Ctrl+Shift+F10". Parse relies on
            // that name reading back through Enum.TryParse.
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + MainKey;
        }

        public bool SameAs(HotkeyChord other)
        {
            // A null other is never equal.
            return other != null && Ctrl == other.Ctrl && Alt == other.Alt && Shift == other.Shift && MainKey == other.MainKey;
        }

        /// <summary>Display() の文字列から戻す。読めない場合は null</summary>
        internal static HotkeyChord Parse(string text)
        {
            // Null or empty means nothing stored. The Load methods then fall back to the defaults.
            if (string.IsNullOrEmpty(text)) return null;

            HotkeyChord chord = new HotkeyChord();
            // Every part but the last must be exactly "Ctrl", "Alt" or "Shift", case-sensitive and
            // in any order. Anything else rejects the whole text.
            string[] parts = text.Split('+');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i])
                {
                    case "Ctrl": chord.Ctrl = true; break;
                    case "Alt": chord.Alt = true; break;
                    case "Shift": chord.Shift = true; break;
                    default: return null;
                }
            }

            // Rejects None and any value carrying modifier flags, so the main key can't itself be
            // Keys.Shift, Keys.Control or Keys.Alt.
            if (!Enum.TryParse(parts[parts.Length - 1], out Keys key) || key == Keys.None ||
                (key & Keys.Modifiers) != 0)
                return null;

            chord.MainKey = key;
            return chord;
        }
    }

    /// <summary>
    /// 一時停止キー・押している間だけ撮るキー・範囲選択キーとモードの保存
    /// </summary>
    public static class clsHotkey
    {
        private const string PAUSE_KEY = "PauseHotkey";
        private const string HOLD_KEY = "HoldHotkey";
        private const string REGION_KEY = "RegionHotkey";
        private const string HOLD_MODE_KEY = "HoldMode";

        // 既定値は 3 つとも別のキーにする
        public static HotkeyChord PauseDefault() => new HotkeyChord(false, false, false, Keys.F9);
        public static HotkeyChord HoldDefault() => new HotkeyChord(false, false, false, Keys.F8);
        /// <summary>
        /// Ctrl+Shift+F10.
        /// </summary>
        public static HotkeyChord RegionDefault() => new HotkeyChord(true, false, true, Keys.F10);

        public static HotkeyChord LoadPauseHotkey() => Load(PAUSE_KEY) ?? PauseDefault();
        public static HotkeyChord LoadHoldHotkey() => Load(HOLD_KEY) ?? HoldDefault();
        public static HotkeyChord LoadRegionHotkey() => Load(REGION_KEY) ?? RegionDefault();

        /// <summary>
        /// chord must not be null, since Display is called on it.
        /// </summary>
        public static void SavePauseHotkey(HotkeyChord chord) => clsSettings.Set(PAUSE_KEY, chord.Display());
        public static void SaveHoldHotkey(HotkeyChord chord) => clsSettings.Set(HOLD_KEY, chord.Display());
        public static void SaveRegionHotkey(HotkeyChord chord) => clsSettings.Set(REGION_KEY, chord.Display());

        /// <summary>true = 押している間だけ撮る / false = 押している間は止める（既定）</summary>
        public static bool LoadHoldMode() => clsSettings.Get(HOLD_MODE_KEY) == "1";

        public static void SaveHoldMode(bool hold) => clsSettings.Set(HOLD_MODE_KEY, hold ? "1" : "0");

        /// <summary>
        /// An unreadable stored value yields null, so the caller's ?? supplies the default.
        /// </summary>
        private static HotkeyChord Load(string key) => HotkeyChord.Parse(clsSettings.Get(key));
    }
}
