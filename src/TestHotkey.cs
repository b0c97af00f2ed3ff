/*
 * Checks by hand that a global hotkey can be registered against a WPF window's native handle. It
 * gets the window handle, creating it if needed, and logs the handle and window state to the
 * console. It then builds a GlobalHotkeyService, attaches a press handler and registers Ctrl+Alt+N
 * on that handle. The outcome goes to the console and to a message box, and any exception along
 * the way is caught, logged and shown the same way.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using FrameTuning.Services;
using MessageBox = System.Windows.MessageBox;

namespace FrameTuning
{
    public class TestHotkey
    {
        public static void TestHotkeyRegistration(Window mainWindow)
        {
            try
            {
                // 添加到调试输出
                System.Console.WriteLine("=== 热键注册测试开始 ===");

                // Handle is zero until WPF has created the native window. EnsureHandle creates it
                // without showing the window, so registration always receives a real HWND.
                var windowHandle = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = new System.Windows.Interop.WindowInteropHelper(mainWindow).EnsureHandle();
                }

                System.Console.WriteLine($"主窗口句柄: {windowHandle}");
                System.Console.WriteLine($"窗口是否已加载: {mainWindow.IsLoaded}");
                System.Console.WriteLine($"窗口是否可见: {mainWindow.IsVisible}");

                var testService = new GlobalHotkeyService();
                // The handler is attached before registration, so a press that arrives right after
                // RegisterHotkey succeeds already has a listener.
                testService.HotkeyPressed += (sender, e) =>
                {
                    System.Console.WriteLine("🎉 热键被按下！测试成功！");
                    MessageBox.Show("热键测试成功！检测到 Ctrl+Alt+N 被按下。", "测试结果", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                };

                // 测试注册
                bool success = testService.RegisterHotkey(windowHandle, ModifierKeys.Control | ModifierKeys.Alt, Keys.N);

                System.Console.WriteLine($"热键注册结果: {(success ? "成功" : "失败")}");
                System.Console.WriteLine($"热键组合: {testService.GetHotkeyDisplayString()}");

                if (success)
                {
                    System.Console.WriteLine("请按 Ctrl+Alt+N 测试热键功能...");
                    MessageBox.Show($"热键注册成功！\n请按 Ctrl+Alt+N 测试热键功能。", "测试信息", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Console.WriteLine("热键注册失败，请检查调试输出获取详细信息。");
                    MessageBox.Show("热键注册失败！\n请检查调试输出获取详细信息。", "测试失败", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                System.Console.WriteLine("=== 热键注册测试结束 ===");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"热键测试异常: {ex.Message}");
                MessageBox.Show($"热键测试异常：\n{ex.Message}", "测试错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
