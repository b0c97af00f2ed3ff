/*
 * Registers one system-wide hotkey per instance with RegisterHotKey on a WPF window handle, and
 * hooks that window's HwndSource to receive WM_HOTKEY. Each instance takes a process-unique id
 * from a static counter, and WndProc raises HotkeyPressed only for messages that carry that id.
 * RegisterHotkey always removes the instance's previous registration first, so there is at most
 * one active hotkey per instance. FormatHotkey turns the flags and key into display text, both for
 * this class and for other services.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Interop;

namespace FrameTuning.Services
{
    /// <summary>
    /// Win32 RegisterHotKey 的修饰键标志
    /// </summary>
    [Flags]
    public enum ModifierKeys : uint
    {
        /// <summary>
        /// The values match the Win32 MOD_ flags and are combined bitwise; for example, Control|Alt
        /// is 3.
        /// </summary>
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8
    }

    /// <summary>
    /// 全局快捷键服务：在窗口上注册系统级热键，按下时触发 HotkeyPressed
    /// </summary>
    public class GlobalHotkeyService
    {
        /// <summary>
        /// The Win32 message a registered hotkey posts to its window; its wParam carries the hotkey
        /// id.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why a registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        // 每个服务实例使用自己的热键ID，互不影响
        private static int _lastHotkeyId = 0x9000;
        /// <summary>
        /// Interlocked gives distinct ids even when instances are created on different threads. The
        /// first instance gets 0x9001, the next 0x9002, and so on.
        /// </summary>
        private readonly int _hotkeyId = Interlocked.Increment(ref _lastHotkeyId);
        /// <summary>
        /// The delegate is kept in a field so that RemoveHook receives the same instance that
        /// AddHook did.
        /// </summary>
        private readonly HwndSourceHook _hook;
        private HwndSource _source;
        private IntPtr _windowHandle = IntPtr.Zero;
        private bool _isRegistered = false;
        private ModifierKeys _modifiers = ModifierKeys.None;
        private Keys _key = Keys.None;

        public event EventHandler HotkeyPressed;

        public GlobalHotkeyService()
        {
            _hook = WndProc;
        }

        /// <summary>
        /// 注册全局快捷键（先移除本服务之前的注册）
        /// </summary>
        public bool RegisterHotkey(IntPtr windowHandle, ModifierKeys modifiers, Keys key)
        {
            try
            {
                // The old registration is removed before the new one is attempted. A failed
                // attempt therefore leaves this instance with no hotkey at all.
                UnregisterHotkey();

                // The fields are updated before the attempt so that failure logs show the hotkey
                // that was tried.
                _modifiers = modifiers;
                // Keys can carry modifier bits in its high word; masking with KeyCode keeps only
                // the virtual-key code. For example, Keys.Control|Keys.N becomes Keys.N (0x4E).
                _key = key & Keys.KeyCode;

                if (!RegisterHotKey(windowHandle, _hotkeyId, (uint)modifiers, (uint)_key))
                {
                    int error = Marshal.GetLastWin32Error();
                    FileLogService.LogHotkey("注册失败", GetHotkeyDisplayString(), $"Win32 错误码: {error}（可能已被其他程序占用）");
                    return false;
                }

                // 挂接窗口消息循环以接收 WM_HOTKEY
                _windowHandle = windowHandle;
                // FromHwnd returns null for a handle that has no WPF HwndSource, and the
                // null-conditional then skips the hook.
                _source = HwndSource.FromHwnd(windowHandle);
                _source?.AddHook(_hook);
                _isRegistered = true;

                FileLogService.LogHotkey("注册成功", GetHotkeyDisplayString(), $"窗口句柄: {windowHandle}");
                return true;
            }
            catch (Exception ex)
            {
                FileLogService.LogHotkey("注册异常", GetHotkeyDisplayString(), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 取消注册全局快捷键
        /// </summary>
        public void UnregisterHotkey()
        {
            try
            {
                // Returns at once when nothing is registered, so Dispose after an earlier
                // UnregisterHotkey does nothing.
                if (!_isRegistered)
                    return;

                // The hook is removed first, so no WM_HOTKEY for this id reaches WndProc while the
                // registration is being dropped.
                _source?.RemoveHook(_hook);
                _source = null;
                UnregisterHotKey(_windowHandle, _hotkeyId);
                _windowHandle = IntPtr.Zero;
                _isRegistered = false;

                FileLogService.LogHotkey("已取消注册", GetHotkeyDisplayString());
            }
            catch (Exception ex)
            {
                FileLogService.LogHotkey("取消注册异常", GetHotkeyDisplayString(), ex.Message);
            }
        }

        /// <summary>
        /// 获取快捷键显示文本，如 "Ctrl+Alt+N"
        /// </summary>
        public string GetHotkeyDisplayString()
        {
            return FormatHotkey(_modifiers, _key);
        }

        /// <summary>
        /// 把修饰键标志和按键转换为快捷键文本，如 "Ctrl+Alt+N"
        /// </summary>
        public static string FormatHotkey(ModifierKeys modifiers, Keys key)
        {
            var parts = new List<string>();
            if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            // The key is named by its enum name, for example "N" or "F9" (and "D1" for the 1 key).
            // Control|Alt with N gives "Ctrl+Alt+N", and no modifiers with F9 gives "F9".
            // Modifiers always appear in Ctrl, Alt, Shift, Win order.
            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Comparing the id lets several instances hook the same window, each reacting only to
            // its own hotkey.
            if (msg == WM_HOTKEY && wParam.ToInt32() == _hotkeyId)
            {
                FileLogService.LogHotkey("热键按下", GetHotkeyDisplayString());
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
                // Setting handled marks the message as consumed for later hooks. Other messages
                // leave handled untouched and pass through.
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            UnregisterHotkey();
        }
    }
}
