/*
 * Code-behind for a small topmost window that shows the detected game's name, the frame-generation
 * state and a hotkey hint. A caller fills the named elements through ShowForGame, which then
 * positions and shows the window; HideOverlay hides it so it can be shown again, and
 * UpdateHotkeyDisplay changes only the hint. ShowForGame, UpdateHotkeyDisplay and HideOverlay each
 * catch every exception, so a failure partway through can leave some elements updated and others
 * not, with nothing reported.
 */
using System;
using System.Windows;
using FrameTuning.Services;

namespace FrameTuning.Views
{
    /// <summary>
    /// 简化的游戏覆盖窗口 - 只在游戏运行时显示
    /// </summary>
    public partial class SimpleGameOverlay : Window
    {
        public SimpleGameOverlay()
        {
            InitializeComponent();
            // Runs after InitializeComponent so a Width set in the markup is used in the
            // calculation.
            SetupWindowPosition();
        }

        private void SetupWindowPosition()
        {
            // The work area excludes the taskbar. Example: a work area from 0,0 to 1920x1040 and a
            // Width of 300 give Left 1600 and Top 20, 20 units in from the top-right corner.
            var workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - Width - 20;
            Top = workingArea.Top + 20;
        }

        private void ShowWithoutActivation()
        {
            try
            {
                // 确保窗口始终显示在主屏幕上
                SetupWindowPosition();
                // The position is recomputed before each Show, so the overlay goes back to the
                // top-right of the primary work area even if it was moved; Topmost is set after
                // showing.
                Show();

                //设置窗口始终置顶
                Topmost = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 隐藏覆盖窗口
        /// </summary>
        public void HideOverlay()
        {
            // Hide keeps the window object alive so ShowForGame can show it again, which Close
            // would not allow.
            try
            {
                Hide();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新热键显示
        /// </summary>
        /// <param name="hotkeyText">热键文本，如 "Ctrl + Alt + Q"</param>
        public void UpdateHotkeyDisplay(string hotkeyText)
        {
            // Keeps whatever text follows the last space. Trace: current "按 Ctrl+Alt+Q 切换帧生成" and
            // new "Ctrl + Shift + F" give "按 Ctrl + Shift + F 切换帧生成", since the suffix itself has
            // no space.
            try
            {
                if (HotkeyText != null)
                {
                    // 更新热键文本，保持原有的格式
                    var currentText = HotkeyText.Text;
                    // When "按 " is present the second test is already true; a null current text
                    // throws here and the catch leaves the text unchanged.
                    if (currentText.Contains("按 ") && currentText.Contains(" "))
                    {
                        // 找到"按 "和最后一个空格之间的部分，替换为新的热键
                        var lastSpaceIndex = currentText.LastIndexOf(' ');
                        if (lastSpaceIndex > 0)
                        {
                            // The substring starts at the last space and so keeps it, which is why
                            // the new text needs no extra separator.
                            var suffix = currentText.Substring(lastSpaceIndex); // " 切换帧生成"
                            HotkeyText.Text = $"按 {hotkeyText}{suffix}";
                        }
                        else
                        {
                            // 如果格式不符合预期，使用默认格式
                            HotkeyText.Text = $"按 {hotkeyText} 切换帧生成";
                        }
                    }
                    else
                    {
                        // 默认格式
                        HotkeyText.Text = $"按 {hotkeyText} 切换帧生成";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 为游戏显示覆盖层
        /// </summary>
        /// <param name="gameInfo">游戏信息</param>
        /// <param name="frameGenEnabled">帧生成是否启用（可为null表示未知）</param>
        /// <param name="hotkey">热键文本</param>
        /// <param name="profileName">配置文件名称（可为null）</param>
        /// <param name="profileStatus">配置状态信息（可为null）</param>
        public void ShowForGame(GameDetectionService.GameInfo gameInfo, bool? frameGenEnabled = null, string hotkey = "Ctrl+Alt+Q", string profileName = null, NvidiaProfileService.ProfileStatusInfo profileStatus = null)
        {
            // Updates run in order: name and icon, frame-generation text, hotkey text, then
            // positioning and showing; the name block is skipped when gameInfo is null.
            try
            {
                // 更新游戏名称显示和样式
                if (GameNameText != null && gameInfo != null)
                {
                    // 优先使用配置文件名称，否则使用进程名
                    var displayName = !string.IsNullOrEmpty(profileName) ? profileName : (gameInfo.ProcessName ?? "未知游戏");

                    // A non-empty profile name wins: profileName null with ProcessName "game"
                    // shows "game", and null ProcessName shows "未知游戏".
                    GameNameText.Text = displayName;

                    // 根据配置状态设置样式
                    if (profileStatus != null)
                    {
                        GameNameText.Foreground = profileStatus.GetDisplayColor();

                        // 设置并动态更新图标
                        if (ProfileIcon != null)
                        {
                            try
                            {
                                string iconPath;
                                // Separate icons mark predefined and custom profiles; if loading
                                // fails the icon is hidden, so no icon from an earlier game stays
                                // visible.
                                if (profileStatus.IsPredefined)
                                {
                                    // 预定义配置 - 官方匹配
                                    iconPath = "pack://application:,,,/Assets/n1.ico";
                                }
                                else
                                {
                                    // 自定义配置 - 用户配置
                                    iconPath = "pack://application:,,,/Assets/n2.ico";
                                }

                                var iconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
                                ProfileIcon.Source = iconSource;
                                ProfileIcon.Visibility = Visibility.Visible;
                            }
                            catch (Exception)
                            {
                                // 如果图标加载失败，隐藏图标
                                ProfileIcon.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                    else
                    {
                        // 默认样式（白色）
                        GameNameText.Foreground = System.Windows.Media.Brushes.White;
                        if (ProfileIcon != null)
                        {
                            ProfileIcon.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // 更新帧生成状态显示
                if (FrameGenStatusText != null)
                {
                    // Null means the state is unknown and gives gray text; true and false pick
                    // light green and light coral.
                    if (frameGenEnabled.HasValue)
                    {
                        FrameGenStatusText.Text = frameGenEnabled.Value ? "帧生成: 已启用" : "帧生成: 已禁用";
                        FrameGenStatusText.Foreground = frameGenEnabled.Value ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.LightCoral;
                    }
                    else
                    {
                        FrameGenStatusText.Text = "帧生成: 未知";
                        FrameGenStatusText.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }

                // 更新热键显示
                if (HotkeyText != null)
                {
                    // Rebuilt with the fixed suffix on every call, so any text set earlier by
                    // UpdateHotkeyDisplay is replaced.
                    HotkeyText.Text = $"按 {hotkey} 切换帧生成";
                }

                // 显示窗口（不获取焦点）
                ShowWithoutActivation();
            }
            catch (Exception)
            {
            }
        }
    }
}
