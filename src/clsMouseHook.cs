using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace EbiEbi
{
    /// <summary>
    /// クリックされたウィンドウと位置（仮想画面座標）
    /// </summary>
    public class ClickEventArgs : EventArgs
    {
        public nint Hwnd { get; }
        public int X { get; }
        public int Y { get; }
        public ClickType Type { get; }

        public ClickEventArgs(nint hwnd, int x, int y, ClickType type)
        {
            Hwnd = hwnd;
            X = x;
            Y = y;
            Type = type;
        }
    }

    /// <summary>
    /// 低レベルマウスフック。他のアプリのウィンドウでの左/右ボタン押下を Click で通知する
    /// </summary>
    internal class clsMouseHook : clsLowLevelHook
    {
        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        /// <summary>
        /// GA_ROOT climbs from the child control under the cursor to its top-level window, so the
        /// whole window is captured.
        /// </summary>
        private const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }

        [DllImport("user32.dll")]
        private static extern nint WindowFromPoint(POINT pt);

        [DllImport("user32.dll")]
        private static extern nint GetAncestor(nint hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        /// <summary>
        /// Read once per process for the own-window check below.
        /// </summary>
        private static readonly uint s_processId = (uint)Process.GetCurrentProcess().Id;

        // Start を呼んだスレッド（UI スレッド）
        private SynchronizationContext m_sync;
        private int m_threadId;

        public event EventHandler<ClickEventArgs> Click;

        public clsMouseHook() : base(WH_MOUSE_LL) { }

        public void Start()
        {
            // Start must run on the UI thread. Without a SynchronizationContext, Click is raised
            // on whichever thread calls the hook.
            m_sync = SynchronizationContext.Current;
            m_threadId = Thread.CurrentThread.ManagedThreadId;
            Install();
        }

        protected override void OnHook(int message, nint lParam)
        {
            if (message != WM_LBUTTONDOWN && message != WM_RBUTTONDOWN) return;

            MSLLHOOKSTRUCT info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            nint hwnd = GetAncestor(WindowFromPoint(info.pt), GA_ROOT);
            // No window under the point means no event.
            if (hwnd == 0) return;

            // EbiEbi 自身のウィンドウ（キャプチャ終了ボタンなど）のクリックは撮らない
            GetWindowThreadProcessId(hwnd, out uint pid);
            // Clicks on any window owned by this process are ignored.
            if (pid == s_processId) return;

            // X and Y are the raw hook coordinates in virtual-screen space.
            ClickEventArgs args = new ClickEventArgs(hwnd, info.pt.X, info.pt.Y,
                message == WM_LBUTTONDOWN ? ClickType.Left : ClickType.Right);

            // フックは登録したスレッドで呼ばれる。別スレッドから呼ばれた場合も、キー状態との前後が
            // 入れ替わらないよう、登録したスレッドで処理し終えるまで待つ
            if (m_sync != null && Thread.CurrentThread.ManagedThreadId != m_threadId)
                m_sync.Send(_ => Click?.Invoke(this, args), null);
            else
                Click?.Invoke(this, args);
        }
    }
}
