/*
 * xUnit tests for hotkey chords: text display and parsing, saving and reloading settings, the
 * defaults, and the keyboard hook's held state. The held state is driven by feeding hand-built
 * hook messages straight into the hook's private OnHook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace EbiEbi.Tests
{
    public class HotkeyTests
    {
        [Fact]
        public void Chord_DisplayParsesBackAndSavedChordsAndModeSurviveReload()
        {
            TestUtil.UseFreshSettings();
            var chord = new HotkeyChord(true, true, true, Keys.F7);
            Assert.Equal("Ctrl+Alt+Shift+F7", chord.Display());

            clsHotkey.SaveHoldHotkey(chord);
            clsHotkey.SavePauseHotkey(new HotkeyChord(false, false, true, Keys.A));
            clsHotkey.SaveHoldMode(true);

            // The region hotkey is not saved here, so after fresh settings it must load as its
            // default.
            Assert.True(clsHotkey.LoadHoldHotkey().SameAs(chord));
            Assert.Equal("Shift+A", clsHotkey.LoadPauseHotkey().Display());
            Assert.True(clsHotkey.LoadHoldMode());
            Assert.True(clsHotkey.LoadRegionHotkey().SameAs(clsHotkey.RegionDefault()));
        }

        [Theory]
        [InlineData("Ctrl+")]
        [InlineData("Win+F5")]
        [InlineData("Ctrl+NoSuchKey")]
        [InlineData("Ctrl+ShiftKey, Control")]
        public void Parse_RefusesBrokenText(string text)
        {
            // Each text lacks a key, uses a Win prefix, names no real key or has modifier keys in
            // place of the main key, and each must give null.
            Assert.Null(HotkeyChord.Parse(text));
        }

        [Fact]
        public void Defaults_DifferAndRegionDefaultPassesTheRegionKeyRule()
        {
            HotkeyChord pause = clsHotkey.PauseDefault(), hold = clsHotkey.HoldDefault(), region = clsHotkey.RegionDefault();
            Assert.False(pause.SameAs(hold) || pause.SameAs(region) || hold.SameAs(region));
            bool safe = (bool)TestUtil.Call(typeof(frmMain), "IsSafeWithoutModifier", region.MainKey);
            // The region default must either carry a modifier or use a key that frmMain accepts
            // without one.
            Assert.True(region.Ctrl || region.Alt || region.Shift || safe);
        }

        [Fact]
        public void KeyboardHook_HeldOnlyWhileTheWholeChordIsDown()
        {
            var hook = new clsKeyboardHook();
            hook.SetChord(new HotkeyChord(true, false, false, Keys.F8));
            int pressed = 0, released = 0;
            hook.Pressed += (s, e) => pressed++;
            hook.Released += (s, e) => released++;

            // The main key is pressed before Ctrl, and the chord counts as held only once both are
            // down.
            Key(hook, Keys.F8, true);
            Assert.False(hook.IsHeld);                     // Ctrl がまだ
            Key(hook, Keys.LControlKey, true);
            Assert.True(hook.IsHeld);
            Key(hook, Keys.F8, true);                      // キーリピートでは二重に通知しない
            // Releasing the right Ctrl ends a chord started with the left one, so either side
            // counts as Ctrl.
            Key(hook, Keys.RControlKey, false);
            Assert.False(hook.IsHeld);
            Assert.Equal((1, 1), (pressed, released));

            Key(hook, Keys.LControlKey, true);
            // F8 was never released, so pressing Ctrl again makes the chord held again.
            Assert.True(hook.IsHeld);
            hook.SetChord(new HotkeyChord(false, false, false, Keys.F9));
            // Changing the chord drops the held state at once.
            Assert.False(hook.IsHeld);
        }

        private static void Key(clsKeyboardHook hook, Keys key, bool down)
        {
            IntPtr info = Marshal.AllocHGlobal(32);
            try
            {
                // The key code goes at offset 0, the vkCode field of low-level keyboard hook data;
                // 0x0100 and 0x0101 are WM_KEYDOWN and WM_KEYUP.
                Marshal.WriteInt32(info, (int)key);
                TestUtil.Call(hook, "OnHook", down ? 0x0100 : 0x0101, (nint)info);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }
    }
}
