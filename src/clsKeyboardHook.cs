using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EbiEbi
{
    /// <summary>
    /// 低レベルキーボードフック。どのアプリが前面でも、設定したキーの組み合わせが
    /// 押された（Pressed）・離された（Released）ことを通知する
    /// </summary>
    internal class clsKeyboardHook : clsLowLevelHook
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        /// <summary>
        /// Field order and widths must match the native KBDLLHOOKSTRUCT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }

        private HotkeyChord m_chord;
        private bool m_ctrl;
        private bool m_alt;
        private bool m_shift;
        private bool m_main;
        /// <summary>
        /// volatile so IsHeld read from another thread sees the latest write.
        /// </summary>
        private volatile bool m_held;

        public event EventHandler Pressed;
        public event EventHandler Released;

        public clsKeyboardHook() : base(WH_KEYBOARD_LL) { }

        /// <summary>組み合わせが押されている最中か</summary>
        public bool IsHeld => m_held;

        public void Start(HotkeyChord chord)
        {
            SetChord(chord);
            Install();
        }

        public override void Stop()
        {
            base.Stop();
            // Clears the state without raising Released, even if the chord was held.
            ResetState();
        }

        /// <summary>監視するキーの組み合わせを変える（押下状態は解除する）</summary>
        public void SetChord(HotkeyChord chord)
        {
            m_chord = chord;
            // Changing the chord drops the held state silently, with no Released.
            ResetState();
        }

        private void ResetState()
        {
            m_ctrl = m_alt = m_shift = m_main = false;
            m_held = false;
        }

        protected override void OnHook(int message, nint lParam)
        {
            // Read once, so a SetChord during this callback can't mix two chords.
            HotkeyChord chord = m_chord;
            if (chord == null) return;

            KBDLLHOOKSTRUCT info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Every other message, such as key up or system key up, counts as release.
            bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
            Keys key = (Keys)info.vkCode;

            // The left, right and generic codes share one flag. Releasing one side clears it even
            // while the other side is still down.
            switch (key)
            {
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                    m_ctrl = down;
                    break;
                case Keys.Menu:
                case Keys.LMenu:
                case Keys.RMenu:
                    m_alt = down;
                    break;
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    m_shift = down;
                    break;
            }

            if (key == chord.MainKey)
                m_main = down;

            // Required modifiers must be down, but extra ones don't block. Plain F9 still fires
            // while Ctrl is held.
            bool held = m_main && (m_ctrl || !chord.Ctrl) && (m_alt || !chord.Alt) && (m_shift || !chord.Shift);
            // Events fire only on transitions, so key auto-repeat does not raise Pressed again.
            if (held == m_held) return;

            m_held = held;
            (held ? Pressed : Released)?.Invoke(this, EventArgs.Empty);
        }
    }
}
