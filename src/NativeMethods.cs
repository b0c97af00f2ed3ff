/*
 * Declares two user32 functions through P/Invoke without SetLastError, so callers get only the
 * returned bool and no Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace FrameTuning
{
    /// <summary>
    /// 激活已运行实例窗口所需的 Win32 API
    /// </summary>
    internal static class NativeMethods
    {
        // 还原最小化或最大化的窗口
        public const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
