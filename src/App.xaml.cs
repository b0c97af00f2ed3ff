/*
 * Keeps one instance running through a named mutex. At startup, if another process already created
 * the mutex, this instance restores and brings forward that process's main window, then shuts
 * down. Only the instance that created the mutex releases it on exit, but every instance disposes
 * its handle.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Xaml.Permissions;
using System.Threading;

namespace FrameTuning
{
    /// <summary>
    /// 帧率优化工具应用程序
    /// 支持单实例运行：再次打开时激活已有窗口
    /// </summary>
    public partial class App : Application
    {
        // 命名互斥锁 - 确保只有一个实例运行
        private static Mutex _mutex;
        /// <summary>
        /// This is true only when this process created the mutex with initial ownership. Releasing
        /// a mutex the thread does not own throws, so OnExit checks it first.
        /// </summary>
        private static bool _ownsMutex;
        private const string MutexName = "FrameTuning_SingleInstance_Mutex";

        protected override void OnStartup(StartupEventArgs e)
        {
            // 尝试创建命名互斥锁
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            _ownsMutex = createdNew;

            if (!createdNew)
            {
                // 已有实例在运行 - 激活已有窗口
                ActivateExistingInstance();

                // 关闭当前实例
                Application.Current.Shutdown();
                // Returning skips base.OnStartup, so the duplicate instance never opens its
                // StartupUri window.
                return;
            }

            // 正常启动 - 调用基类处理 StartupUri
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // 释放互斥锁
            if (_ownsMutex)
                _mutex?.ReleaseMutex();
            _mutex?.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// 激活已有实例的窗口
        /// </summary>
        private void ActivateExistingInstance()
        {
            try
            {
                // 查找所有进程
                var processes = Process.GetProcessesByName("FrameTuning");

                // The loop stops at the first other same-named process whose main window handle is
                // non-zero.
                foreach (var process in processes)
                {
                    // 跳过当前进程
                    if (process.Id == Process.GetCurrentProcess().Id)
                        continue;

                    // 获取主窗口句柄
                    IntPtr hwnd = process.MainWindowHandle;

                    if (hwnd != IntPtr.Zero)
                    {
                        // 恢复窗口（显示）
                        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);

                        // 激活窗口（置于前台）
                        NativeMethods.SetForegroundWindow(hwnd);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // 激活失败 - 静默处理
                // 不阻止程序退出
            }
        }
    }
}
