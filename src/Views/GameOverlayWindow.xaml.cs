/*
 * Shows a small topmost notice near the top-right corner of the screen that reports a game's
 * frame-generation state without taking focus from the game. Each public Show method writes one
 * state into the same named elements (status text, check box, hotkey text, action suffix, outer
 * border colour, profile panels), then reaches ShowWithoutActivation, which adds extended styles
 * through Win32 and shows the window unactivated and topmost. Because all states share those
 * elements, anything a method leaves untouched keeps its value from the previous call. The
 * bool-flag methods fill the profile area through SetProfileInfo. The ProfileStatusInfo overloads
 * null-check each element, use UpdateProfileStatusDisplay and ShowOverlay, and log errors instead
 * of throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using FrameTuning.Services;

namespace FrameTuning.Views
{
    public partial class GameOverlayWindow : Window
    {
        /// <summary>
        /// Local time with millisecond resolution, e.g. 14:03:27.045, used to prefix debug lines so
        /// the order of show calls can be followed.
        /// </summary>
        private string GetTimestamp()
        {
            return DateTime.Now.ToString("HH:mm:ss.fff");
        }
        // Win32 API 常量
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Keeps the window from becoming the foreground window when it is shown or clicked, which
        /// is what lets the game keep keyboard focus.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// Keeps the overlay off the taskbar and out of the Alt+Tab list.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int SW_HIDE = 0;
        /// <summary>
        /// Shows the window at its current size and position while leaving the active window
        /// unchanged.
        /// </summary>
        private const int SW_SHOWNOACTIVATE = 4;
        /// <summary>
        /// With SWP_NOSIZE and SWP_NOACTIVATE, these flags make SetWindowPos ignore its position
        /// and size arguments and change only the Z-order, so the zeros passed for X, Y, cx and cy
        /// have no effect.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        
        // Win32 API 声明
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        /// <summary>
        /// With GWL_EXSTYLE this replaces the whole extended-style value, so it must be paired with
        /// a GetWindowLong read whose result the new bits are ORed into.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, 
            int X, int Y, int cx, int cy, uint uFlags);
        
        /// <summary>
        /// Passed as the insert-after handle to SetWindowPos, -1 places the window in the topmost
        /// band, above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        
        public GameOverlayWindow()
        {
            InitializeComponent();
            // SetupWindowPosition reads Width, so it has to run after InitializeComponent has
            // applied the size from the XAML.
            SetupWindowPosition();
        }
        
        /// <summary>
        /// 设置窗口位置到右上角
        /// </summary>
        private void SetupWindowPosition()
        {
            // WorkArea is the desktop minus the taskbar, in the same device-independent units as
            // Left and Top. Example: a work area from (0,0) to (1920,1040) and a Width of 360 give
            // Left = 1920 - 360 - 20 = 1540 and Top = 0 + 20 = 20.
            var workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.Width - 20; // 距离右边20像素
            this.Top = workArea.Top + 20; // 距离顶部20像素
        }
        
        /// <summary>
        /// 显示游戏检测提示（未启用状态）
        /// </summary>
        public void ShowForGame(GameDetectionService.GameInfo gameInfo, string hotkeyText, bool isBuiltinProfile = false, bool isUserModified = false)
        {
            // Set profile information
            SetProfileInfo(isBuiltinProfile, isUserModified);
            
            // 设置状态文本
            StatusText.Text = gameInfo != null 
                ? $"{gameInfo.ProcessName} - 帧生成未启用"
                : "帧生成未启用";
            
            // 设置为未启用状态 - 只有灰色边框的空心方框
            CheckboxIcon.Visibility = Visibility.Collapsed; // 隐藏对勾图标
            // Not-enabled state: an empty grey box with the hotkey as the prompt and a green outer
            // border. A null gameInfo only drops the process-name prefix from the status text.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128)); // 灰色边框
            
            // 设置快捷键文本
            HotkeyText.Text = hotkeyText;
            
            // 调整后面的提示文本
            ActionSuffixText.Text = " 可开启帧生成";
            
            // Update main border to green for not-enabled state
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            
            // This overload does not call SetupWindowPosition, so the window stays where the
            // constructor or the last ShowOverlay put it. Like the other bool-flag methods, it
            // casts Content to Border outside any try block, so the window's root element must be
            // a Border or the cast throws to the caller.
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 显示游戏已启用状态
        /// </summary>
        public void ShowForGameAlreadyEnabled(GameDetectionService.GameInfo gameInfo, string hotkeyText, bool isBuiltinProfile = false, bool isUserModified = false)
        {
            // Set profile information
            SetProfileInfo(isBuiltinProfile, isUserModified);
            
            // 设置状态文本
            StatusText.Text = gameInfo != null 
                ? $"{gameInfo.ProcessName} - 帧生成已启用"
                : "帧生成已启用";
            
            // 设置为启用状态 - 蓝色边框和蓝色对勾
            CheckboxIcon.Visibility = Visibility.Visible;
            // Enabled state: the check mark is shown, and the box, check and outer border all use
            // one blue, while the hotkey text stays as the prompt.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // 蓝色边框
            CheckboxIcon.Foreground = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // 蓝色对勾
            
            // 设置快捷键文本
            HotkeyText.Text = hotkeyText;
            
            // 调整后面的提示文本
            ActionSuffixText.Text = " 可关闭帧生成";
            
            // Update main border to blue for enabled state
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // 蓝色
            
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 显示启用成功状态（打勾）
        /// </summary>
        public void ShowActivationSuccess(GameDetectionService.GameInfo gameInfo)
        {
            // Set profile information (clear profile info for success state)
            SetProfileInfo(false, false);
            
            // 设置状态文本
            StatusText.Text = gameInfo != null 
                ? $"{gameInfo.ProcessName} - 帧生成启用成功"
                : "帧生成启用成功";
            
            // 设置为成功状态 - 绿色边框和绿色对勾
            CheckboxIcon.Visibility = Visibility.Visible;
            // Enable-success state: an icon replaces the hotkey text, which is why this method
            // takes no hotkeyText. SetProfileInfo(false, false) resets the profile area to its
            // neutral look.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色边框
            CheckboxIcon.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色打勾
            
            // 成功状态时修改快捷键文本为成功图标
            HotkeyText.Text = "✅";
            
            // 调整后面的提示文本
            ActionSuffixText.Text = " 帧生成已启用";
            
            // Update main border to green for success
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 显示关闭成功状态（橙色空心）
        /// </summary>
        public void ShowDeactivationSuccess(GameDetectionService.GameInfo gameInfo)
        {
            // Set profile information (clear profile info for success state)
            SetProfileInfo(false, false);
            
            // 设置状态文本
            StatusText.Text = gameInfo != null 
                ? $"{gameInfo.ProcessName} - 帧生成关闭成功"
                : "帧生成关闭成功";
            
            // 设置为成功关闭状态 - 橙色边框和橙色叉号
            CheckboxIcon.Visibility = Visibility.Collapsed;
            // Disable-success state mirrors the enable-success one in orange, with the check
            // hidden and a cross icon in place of the hotkey.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // 橙色边框
            
            // 成功关闭状态时修改快捷键文本为叉号图标
            HotkeyText.Text = "❌";
            
            // 调整后面的提示文本
            ActionSuffixText.Text = " 帧生成已关闭";
            
            // Update main border to orange for success
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 显示错误状态（打叉）
        /// </summary>
        public void ShowActivationError(string errorMessage)
        {
            // Set profile information (clear profile info for error state)
            SetProfileInfo(false, false);
            
            // 设置状态文本
            StatusText.Text = "帧生成启用失败";
            
            // 设置为错误状态 - 红色叉号
            CheckboxIcon.Visibility = Visibility.Collapsed;
            // Error state: the caller's message follows a space in the suffix, e.g. errorMessage
            // "timeout" gives " timeout". No game name is shown because none is passed in.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // 红色边框
            
            // 失败状态时修改快捷键文本为失败图标
            HotkeyText.Text = "❌";
            
            // 调整后面的提示文本
            ActionSuffixText.Text = $" {errorMessage}";
            
            // Update main border to red for error
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 显示未找到游戏
        /// </summary>
        public void ShowNoGameDetected(string hotkeyText)
        {
            // Set profile information (clear profile info for no game state)
            SetProfileInfo(false, false);
            
            // 设置状态文本
            StatusText.Text = "未发现游戏进程";
            
            // 设置为警告状态 - 黄色叉号
            CheckboxIcon.Visibility = Visibility.Collapsed;
            // Warning state for when no game process was found. The warning sign is followed by
            // the emoji variation selector so it renders as a coloured emoji where the font
            // supports it.
            CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // 黄色边框
            
            // 修改快捷键文本为警告图标
            HotkeyText.Text = "⚠\uFE0F";
            
            // 调整后面的提示文本
            ActionSuffixText.Text = $" 请启动游戏后再使用 {hotkeyText}";
            
            // Update main border to yellow for warning
            ((Border)this.Content).BorderBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7));
            
            // The hotkey appears only inside the suffix here, e.g. "Ctrl+Alt+N" gives " 请启动游戏后再使用
            // Ctrl+Alt+N".
            ShowWithoutActivation();
        }
        
        /// <summary>
        /// 强制立即隐藏窗口
        /// </summary>
        public void ForceHide()
        {
            // ShowWithoutActivation shows the HWND through Win32 while WPF still counts the window
            // as hidden, so WPF's Hide alone would change nothing; the HWND is hidden through
            // Win32 too. The style bits set by ShowWithoutActivation stay for the next show.
            this.Hide();
            ShowWindow(new WindowInteropHelper(this).Handle, SW_HIDE);
        }
        
        /// <summary>
        /// Fills the profile area for the bool-flag methods, skipping any of these named elements
        /// that are null. Passing (false, false), as the success, error and no-game states do,
        /// collapses the built-in panel. It also leaves the modification box visible but unchecked
        /// and grey.
        /// </summary>
        private void SetProfileInfo(bool isBuiltinProfile, bool isUserModified)
        {
            // Show/hide builtin profile section
            if (BuiltinProfilePanel != null)
            {
                if (isBuiltinProfile)
                {
                    BuiltinProfilePanel.Visibility = Visibility.Visible;
                    // Blue text for builtin profile
                    if (BuiltinProfileText != null)
                    {
                        BuiltinProfileText.Foreground = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                        // The label text and blue colour are written only when the panel is shown;
                        // hiding it leaves the previous text in place.
                        BuiltinProfileText.Text = "NVIDIA 内置";
                    }
                }
                else
                {
                    BuiltinProfilePanel.Visibility = Visibility.Collapsed;
                }
            }
            
            // Show/hide user modified checkbox based on modification status
            if (UserModifiedCheckbox != null && UserModifiedIcon != null && UserModifiedText != null)
            {
                // The modification box itself is never hidden here; only its check icon and its
                // grey or orange colouring change.
                if (isUserModified)
                {
                    // Has modifications - show checkbox and checked
                    UserModifiedIcon.Visibility = Visibility.Visible;
                    UserModifiedIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange check
                    UserModifiedCheckbox.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange border
                    UserModifiedText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange text
                    UserModifiedText.Text = "已修改";
                }
                else
                {
                    // No modifications - show checkbox but unchecked
                    UserModifiedIcon.Visibility = Visibility.Collapsed;
                    UserModifiedCheckbox.BorderBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170)); // Gray border
                    UserModifiedText.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)); // Gray text
                    UserModifiedText.Text = "未修改";
                }
            }
        }

        /// <summary>
        /// 显示游戏检测提示（支持分层配置状态显示）
        /// </summary>
        public void ShowForGame(GameDetectionService.GameInfo gameInfo, string hotkeyText, NvidiaProfileService.ProfileStatusInfo profileStatus)
        {
            // Unlike the bool-flag overload, this status text never includes the process name, and
            // the window is re-anchored through ShowOverlay. Each element is null-checked, and
            // exceptions are caught and only written to debug output.
            try
            {
                // 设置状态文本
                if (StatusText != null)
                    StatusText.Text = "帧生成未启用";
                
                // 设置快捷键文本
                if (HotkeyText != null)
                    HotkeyText.Text = hotkeyText;
                
                // 设置操作文本初始状态
                if (ActionText != null)
                    ActionText.Text = "按 ";
                // ActionText is written only by the ProfileStatusInfo overloads, so they reset it
                // here; the bool-flag methods leave whatever it last held.
                if (ActionSuffixText != null)
                    ActionSuffixText.Text = " 可开启帧生成";
                
                // 设置复选框为未勾选状态（未启用）
                if (CheckboxIcon != null)
                    CheckboxIcon.Visibility = Visibility.Collapsed;  // 初始状态隐藏对勾
                // Here an unchecked box gets a green border, where the bool-flag overload uses
                // grey. The white status colour also undoes the green set by the ProfileStatusInfo
                // ShowForGameAlreadyEnabled.
                if (CheckboxBorder != null)
                    CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色边框表示可开启
                
                // 设置状态文本颜色为白色
                if (StatusText != null)
                    StatusText.Foreground = System.Windows.Media.Brushes.White;
                
                // 使用配置状态服务确定配置来源和修改状态
                UpdateProfileStatusDisplay(profileStatus);
                
                // 使用NoActivate方式显示，不抢走游戏焦点
                ShowOverlay();
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - *** 覆盖层已显示（NoActivate方式，不抢焦点）***");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 显示游戏提示时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新配置状态显示（配置来源和修改状态）
        /// </summary>
        private void UpdateProfileStatusDisplay(NvidiaProfileService.ProfileStatusInfo profileStatus)
        {
            // Chooses the profile area from the IsPredefined and IsModified flags. Any exception
            // is logged and swallowed, so the calling Show method still goes on to ShowOverlay
            // with whatever had already been updated.
            try
            {
                // 更新内置配置显示
                if (BuiltinProfilePanel != null)
                {
                    if (profileStatus.IsPredefined)
                    {
                        BuiltinProfilePanel.Visibility = Visibility.Visible;
                        
                        // 设置文字颜色根据修改状态
                        var builtinColor = profileStatus.GetDisplayColor();
                        // GetDisplayColor's result is used directly as the built-in label's
                        // foreground, and the label text adds a modified marker when IsModified is
                        // set.
                        if (BuiltinProfileText != null)
                        {
                            BuiltinProfileText.Foreground = builtinColor;
                            
                            // 根据是否修改调整文本内容
                            if (profileStatus.IsModified)
                            {
                                BuiltinProfileText.Text = "NVIDIA 内置 (已修改)";
                            }
                            else
                            {
                                BuiltinProfileText.Text = "NVIDIA 内置";
                            }
                        }
                    }
                    else
                    {
                        BuiltinProfilePanel.Visibility = Visibility.Collapsed;
                    }
                }

                // 更新修改状态复选框（统一处理两种情况）
                if (UserModifiedCheckbox != null && UserModifiedIcon != null && UserModifiedText != null)
                {
                    // Flags map to the box as follows. Modified and predefined gives an orange
                    // checked box reading 已修改. Modified and not predefined gives lime green
                    // reading 用户配置. Not modified gives a grey unchecked box reading 未修改, whatever
                    // the source.
                    if (profileStatus.IsModified)
                    {
                        // 已修改状态
                        UserModifiedIcon.Visibility = Visibility.Visible;
                        
                        // 设置复选框和文字颜色
                        var checkColor = profileStatus.IsPredefined 
                            ? System.Windows.Media.Brushes.Orange 
                            : System.Windows.Media.Brushes.LimeGreen;
                        UserModifiedCheckbox.BorderBrush = checkColor;
                        UserModifiedIcon.Foreground = checkColor;
                        UserModifiedText.Foreground = checkColor;
                        
                        // 根据是否为内置配置设置文本
                        if (profileStatus.IsPredefined)
                        {
                            UserModifiedText.Text = "已修改";
                        }
                        else
                        {
                            UserModifiedText.Text = "用户配置";
                        }
                        
                        System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 复选框显示已修改状态: {UserModifiedText.Text}");
                    }
                    else
                    {
                        // 未修改状态
                        UserModifiedIcon.Visibility = Visibility.Collapsed;
                        UserModifiedCheckbox.BorderBrush = System.Windows.Media.Brushes.Gray;
                        UserModifiedText.Foreground = System.Windows.Media.Brushes.Gray;
                        UserModifiedText.Text = "未修改";
                        
                        System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 复选框显示未修改状态: {UserModifiedText.Text}");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 更新配置状态显示时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 显示游戏已启用提示（支持分层配置状态显示）
        /// </summary>
        public void ShowForGameAlreadyEnabled(GameDetectionService.GameInfo gameInfo, string hotkeyText, NvidiaProfileService.ProfileStatusInfo profileStatus)
        {
            // Same flow as the ProfileStatusInfo not-enabled overload, except that the box is
            // checked and the box, check and status text are all green.
            try
            {
                // 设置状态文本
                if (StatusText != null)
                    StatusText.Text = "帧生成已启用";
                
                // 设置快捷键文本
                if (HotkeyText != null)
                    HotkeyText.Text = hotkeyText;
                
                // 设置操作文本初始状态
                if (ActionText != null)
                    ActionText.Text = "按 ";
                if (ActionSuffixText != null)
                    ActionSuffixText.Text = " 可关闭帧生成";
                
                // 设置复选框为已勾选状态（已启用）
                if (CheckboxIcon != null)
                {
                    CheckboxIcon.Visibility = Visibility.Visible;  // 显示对勾
                    CheckboxIcon.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));  // 绿色对勾
                }
                if (CheckboxBorder != null)
                    CheckboxBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色边框
                
                // 设置状态文本颜色为绿色（已启用）
                if (StatusText != null)
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                
                // 使用配置状态服务确定配置来源和修改状态
                UpdateProfileStatusDisplay(profileStatus);
                
                // 使用NoActivate方式显示，不抢走游戏焦点
                ShowOverlay();
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - *** 覆盖层已显示（NoActivate方式，不抢焦点）***");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 显示游戏已启用提示时出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 更新位置并显示覆盖层
        /// </summary>
        private void ShowOverlay()
        {
            // Re-reads the work area before every show, so the overlay still lands in the
            // top-right corner after a taskbar move or resolution change since construction. If
            // positioning throws, the error is logged and the window is not shown.
            try
            {
                // 确保窗口位置在右上角
                SetupWindowPosition();
                
                // 使用NoActivate方式显示，不抢走游戏焦点
                ShowWithoutActivation();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} - 显示覆盖层时出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 使用 Win32 API 显示窗口但不激活（不抢走焦点）
        /// </summary>
        private void ShowWithoutActivation()
        {
            // A window that has never loaded is first shown and hidden through WPF, which creates
            // the native window and completes loading. After that, WPF treats the window as hidden
            // while the Win32 calls below make it visible. IsLoaded stays true after Hide, so this
            // happens only on the first display.
            try
            {
                // 确保窗口已经创建句柄
                if (!this.IsLoaded)
                {
                    this.Show();  // 先正常显示以创建句柄
                    this.Hide();  // 然后隐藏，准备使用 Win32 API 显示
                }
                
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    // 如果还没有句柄，强制创建
                    hwnd = new WindowInteropHelper(this).EnsureHandle();
                }
                
                // 设置窗口扩展样式，确保不会激活窗口
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // The new bits are ORed into the current extended style so the styles WPF set are
                // kept. Repeating this on later shows changes nothing because the bits are already
                // present.
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                
                // 使用 ShowWindow 显示但不激活窗口（SW_SHOWNOACTIVATE = 4）
                ShowWindow(hwnd, SW_SHOWNOACTIVATE);
                
                // 确保窗口在最顶层但不激活
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} Win32 API 显示窗口（不抢焦点）完成");
            }
            catch (Exception ex)
            {
                // If any Win32 step throws, the window is shown through WPF instead. That makes it
                // visible but, unlike SW_SHOWNOACTIVATE, can activate it and take focus from the
                // game.
                System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} Win32 API 显示窗口失败: {ex.Message}");
                // 如果 Win32 API 失败，回退到标准显示方式
                try
                {
                    this.Show();
                    System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} 回退到标准显示方式");
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"{GetTimestamp()} 标准显示方式也失败: {fallbackEx.Message}");
                }
            }
        }
    }
}
