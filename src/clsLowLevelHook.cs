using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EbiEbi
{
    /// <summary>
    /// 低レベルフック（WH_MOUSE_LL / WH_KEYBOARD_LL）の登録・解除の共通部分
    /// </summary>
    internal abstract class clsLowLevelHook : IDisposable
    {
        private delegate nint HookProc(int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        private readonly int m_hookType;
        // ネイティブ側が呼ぶデリゲートは GC に回収されないようフィールドで保持する
        private readonly HookProc m_proc;
        private nint m_hookId;

        protected clsLowLevelHook(int hookType)
        {
            m_hookType = hookType;
            m_proc = Callback;
        }

        public bool IsRunning => m_hookId != 0;

        /// <summary>フックを登録する。登録できない場合は例外</summary>
        protected void Install()
        {
            // Calling again while installed does nothing.
            if (IsRunning) return;

            // Thread id 0 makes the hook global. The module handle comes from this assembly.
            m_hookId = SetWindowsHookEx(m_hookType, m_proc, Marshal.GetHINSTANCE(typeof(clsLowLevelHook).Module), 0);
            if (m_hookId == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public virtual void Stop()
        {
            if (!IsRunning) return;

            // The unhook result is ignored, and the id is cleared either way.
            UnhookWindowsHookEx(m_hookId);
            m_hookId = 0;
        }

        private nint Callback(int nCode, nint wParam, nint lParam)
        {
            // nCode が負の場合は処理せず次のフックへ渡す
            if (nCode >= 0)
                OnHook((int)wParam, lParam);
            // Always forwards, so no event is ever swallowed.
            return CallNextHookEx(m_hookId, nCode, wParam, lParam);
        }

        /// <summary>フックが受けたメッセージ（WM_LBUTTONDOWN, WM_KEYDOWN など）と構造体へのポインタ</summary>
        protected abstract void OnHook(int message, nint lParam);

        /// <summary>
        /// Only unhooks. Because Stop returns early once stopped, repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
