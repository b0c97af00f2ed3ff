/*
 * Drives the main window of a WPF tool that reads game profiles through NvidiaProfileService and
 * writes frame-generation settings into them. The constructor builds the services in a fixed
 * order, switches between three content panels, and keeps a status area and a game tree up to date
 * from a registry scanner. The profile service is shared by the overlay service, the scanner and
 * the hotkey path; the hotkey handler, config application and profile queries check it for null
 * and skip their work if it is missing, and the scanner waits for it. A global Ctrl+Alt+letter
 * hotkey, stored as plain text beside the executable, toggles DLSS frame generation in the profile
 * of the game the overlay service currently reports. Pool-thread work hands UI updates back
 * through Dispatcher.Invoke, while DispatcherTimers on the UI thread poll for the profile service
 * and for scan counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using FrameTuning.Services;
using nspector.Common;
using FrameTuning.Views;
using ModifierKeys = FrameTuning.Services.ModifierKeys;

namespace FrameTuning
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 服务和字段
        /// <summary>
        /// Created only in the constructor. It is started from the cache-completion callback, and
        /// the hotkey handler asks it for the game it currently detects. It is null when
        /// construction threw.
        /// </summary>
        private GameOverlayService _gameOverlayService;
        /// <summary>
        /// Shared by the overlay service, the registry scanner and the hotkey and apply paths. It
        /// is assigned synchronously inside InitializeNvidiaProfileService, so it is set, or left
        /// null on failure, before the overlay service is constructed.
        /// </summary>
        private NvidiaProfileService _nvidiaProfileService;
        /// <summary>
        /// Null if construction threw; RegisterDefaultHotkey and UpdateGlobalHotkey then skip
        /// registration.
        /// </summary>
        private GlobalHotkeyService _globalHotkeyService;
        /// <summary>
        /// Section key shown at start. It must match one of the cases in ShowSection, otherwise
        /// every panel stays collapsed. NavigationButton_Click keeps it in step with the clicked
        /// button's Tag.
        /// </summary>
        private string _currentSection = "FrameGeneration";
        /// <summary>
        /// View model behind the scanner status area. Its GameTree collection is the ItemsSource of
        /// RecentGamesTreeView, so LoadRecentGames changes the tree by editing that collection in
        /// place.
        /// </summary>
        private GameScannerStatusViewModel _scannerStatus;
        /// <summary>
        /// Ticks every 5 seconds on the UI thread to refresh the scan counts; OnClosed stops it.
        /// </summary>
        private DispatcherTimer _statusUpdateTimer;
        /// <summary>
        /// Created only once the profile service exists, either at once or from the one-second wait
        /// timer. Until then it stays null, and StatusUpdateTimer_Tick and CheckForNewGames treat
        /// that as nothing to do.
        /// </summary>
        private RegistryGameScannerService _registryGameScanner;
        /// <summary>
        /// Game count seen when the tree was last rebuilt. Because it starts at 0, the first tick
        /// that sees a non-zero count rebuilds the tree even if OnScanCompleted already did.
        /// </summary>
        private int _lastGameCount = 0;
        /// <summary>
        /// Stays true until the constructor has loaded settings.
        /// FrameMultiplierComboBox_SelectionChanged returns early while it is set, so the
        /// SelectedIndex assignment in LoadCurrentSettings does not reach the handler's body.
        /// </summary>
        private bool _isInitializing = true;
        // 快捷键设置文件，与 FrameTuning_Debug.log 同在程序目录
        private static readonly string HotkeySettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrameTuning_Settings.txt");
        #endregion

        #region 构造函数和初始化
        /// <summary>
        /// The order here matters. The scanner status is set up before the profile service exists,
        /// so the scanner starts through its one-second wait timer. The profile service is created
        /// before the overlay service because the overlay takes it in its constructor.
        /// _isInitializing is cleared only after LoadCurrentSettings, so the programmatic
        /// multiplier selection is ignored. The hotkey service is created last, so the
        /// UpdateGlobalHotkey call made while loading settings reaches only the overlay service;
        /// the global registration happens later, in the Loaded handler.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // 初始化UI状态
            InitializeGameScannerStatus();

            // 初始化日志系统
            FileLogService.LogSystemInfo();
            FileLogService.WriteSeparator("FrameTuning 主窗口初始化开始");
            FileLogService.LogInfo("MainWindow", "构造函数开始", "开始初始化主窗口组件");

            // 异步初始化NVIDIA Profile服务，避免重复初始化
            InitializeNvidiaProfileService();

            // 初始化游戏检测服务
            InitializeGameOverlayService();

            // 显示默认页面
            ShowSection(_currentSection);

            // 加载当前配置
            LoadCurrentSettings();

            // 启动配置文件加载监控
            StartDatabaseLoadingMonitor();

            // 设置初始化完成标志
            _isInitializing = false;

            // 检查初始状态并启动服务
            CheckInitialStatusAndStartServices();

            FileLogService.LogInfo("MainWindow", "构造函数完成", "主窗口初始化完成");
            FileLogService.WriteSeparator("FrameTuning 主窗口初始化完成");
        }

        /// <summary>
        /// 检查硬件兼容性
        /// </summary>
        private void CheckHardwareCompatibility()
        {
            // Runs on the UI thread during construction, right after the profile service is
            // created. Both an unsupported result and any exception end with a modal warning
            // followed by DisableFrameGenerationControls, so the constructor does not continue
            // until the user dismisses the box.
            try
            {
                // 使用轻量级服务实例进行硬件检测
                if (!_nvidiaProfileService.IsFrameGenerationSupported())
                {
                    string gpuMessage = _nvidiaProfileService.GetGpuCompatibilityMessage();
                    MessageBox.Show(
                        $"当前系统不支持 NVIDIA 帧生成功能。\n\n" +
                        $"硬件检测结果：\n{gpuMessage}\n\n" +
                        $"解决方案：\n" +
                        $"• 升级到 RTX 40 系列或更新的显卡\n" +
                        $"• 安装最新的 NVIDIA 驱动程序\n" +
                        $"• 确保系统满足最低要求",
                        "硬件不兼容",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // 禁用帧生成相关控件
                    DisableFrameGenerationControls();
                }
            }
            catch (Exception ex)
            {
                // The exception text is searched for the NVAPI status -137 or its name. On a match
                // an explanation is appended, and the read-only note is always appended last; for
                // example, a message containing NVAPI_STEREO_NOT_TURNED_ON gets both extra
                // paragraphs.
                string message = $"检查硬件兼容性失败：\n{ex.Message}";

                // 如果是错误码 -137，提供更具体的说明
                if (ex.Message.Contains("-137") || ex.Message.Contains("NVAPI_STEREO_NOT_TURNED_ON"))
                {
                    message += "\n\n这通常表示：\n" +
                              "• 您的显卡不支持帧生成功能\n" +
                              "• 需要 RTX 40 系列或更新的显卡\n" +
                              "• 当前检测到的可能是较旧的显卡型号";
                }

                message += "\n\n应用程序将以只读模式运行。";

                MessageBox.Show(message, "硬件检查错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                DisableFrameGenerationControls();
            }
        }

        /// <summary>
        /// 禁用帧生成相关控件
        /// </summary>
        private void DisableFrameGenerationControls()
        {
            // The null checks let this run even if the named controls are absent. Only the mode
            // and multiplier boxes are disabled; the other panels stay usable.
            if (ModeComboBox != null)
                ModeComboBox.IsEnabled = false;
            if (FrameMultiplierComboBox != null)
                FrameMultiplierComboBox.IsEnabled = false;
        }

        /// <summary>
        /// 加载当前配置
        /// </summary>
        private void LoadCurrentSettings()
        {
            // Any exception here is swallowed, so an unreadable settings file leaves the defaults
            // in place. When this is called from the multiplier handler's catch block after
            // initialization, setting SelectedIndex raises SelectionChanged again if the index
            // actually changes.
            try
            {
                // 直接使用UI选择作为预设配置，不读取NVIDIA Profile Inspector配置
                
                FrameMultiplierComboBox.SelectedIndex = 0; // 默认选择2x倍数

                // 读取保存的快捷键，注册在窗口加载后按 GameHotkeyTextBox 进行
                string savedHotkey = File.Exists(HotkeySettingsFilePath) ? File.ReadAllText(HotkeySettingsFilePath).Trim() : "";
                // Only a Ctrl+Alt plus one capital letter string passes; any other file content is
                // ignored and the text box keeps its current text. The text box is updated first
                // so that the Loaded handler later registers this key with the global hotkey
                // service.
                if (TryParseHotkey(savedHotkey, out _, out _))
                {
                    GameHotkeyTextBox.Text = savedHotkey;
                    // During construction the global hotkey service does not exist yet, so this
                    // call only pushes the key codes to the overlay service.
                    UpdateGlobalHotkey(savedHotkey);
                }
            }
            catch (Exception)
            {
                
            }
        }
        #endregion

        #region 窗口控制事件
        /// <summary>
        /// Each navigation button carries its section key in Tag; a sender that is not a Button
        /// with a string Tag is ignored.
        /// </summary>
        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string section)
            {
                // 更新导航按钮状态
                UpdateNavigationButtonStates(button);

                // 显示对应的内容节
                ShowSection(section);
                _currentSection = section;
            }
        }

        /// <summary>
        /// Highlights one of the three navigation buttons and resets the other two. If activeButton
        /// is not one of them, all three are reset. It expects each button's Content to be a
        /// StackPanel whose second child is the label TextBlock; a StackPanel with fewer than two
        /// children makes Children[1] throw.
        /// </summary>
        private void UpdateNavigationButtonStates(Button activeButton)
        {
            var navigationButtons = new[] { FrameGenerationButton, ScalingButton, RenderingButton };

            foreach (var button in navigationButtons)
            {
                if (button == activeButton)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                    if (button.Content is StackPanel sp && sp.Children[1] is TextBlock tb)
                    {
                        tb.FontWeight = FontWeights.Medium;
                    }
                }
                else
                {
                    button.Background = Brushes.Transparent;
                    if (button.Content is StackPanel sp && sp.Children[1] is TextBlock tb)
                    {
                        tb.FontWeight = FontWeights.Normal;
                    }
                }
            }
        }

        /// <summary>
        /// Collapses all three panels first, so at most one is ever visible; an unknown section
        /// name leaves them all collapsed.
        /// </summary>
        private void ShowSection(string section)
        {
            // 隐藏所有面板
            FrameGenerationPanel.Visibility = Visibility.Collapsed;
            ScalingPanel.Visibility = Visibility.Collapsed;
            RenderingPanel.Visibility = Visibility.Collapsed;

            // 显示指定面板
            switch (section)
            {
                case "FrameGeneration":
                    FrameGenerationPanel.Visibility = Visibility.Visible;
                    break;
                case "Scaling":
                    ScalingPanel.Visibility = Visibility.Visible;
                    break;
                case "Rendering":
                    RenderingPanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        #endregion

        #region 配置面板事件

        /// <summary>
        /// Shows the slider value truncated toward zero, so 37.9 displays as 37. The null check
        /// covers ValueChanged firing while the text block does not exist.
        /// </summary>
        private void ScalingRatioSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ScalingRatioText != null)
            {
                ScalingRatioText.Text = ((int)e.NewValue).ToString();
            }
        }

        private void ModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var tag = selectedItem.Content.ToString();
            }
        }

        private void FrameMultiplierComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the change while the constructor is still running, when the profile service is
            // missing, or when the selection is not a ComboBoxItem.
            if (_nvidiaProfileService == null || !(sender is ComboBox comboBox) || !(comboBox.SelectedItem is ComboBoxItem selectedItem) || _isInitializing)
                return;

        try
        {
                // 只记录UI选择，不立即写入NVIDIA Profile Inspector
                // 实际写入会在游戏进程存在且时机合适时进行
                var selectedValue = selectedItem.Content.ToString();
                var multiplierValue = uint.TryParse(selectedItem.Tag?.ToString(), out var parsedValue) ? parsedValue : 2;

                
            }
        catch (Exception ex)
        {
            
            // After the error message, reloading settings resets the multiplier box to index 0 and
            // reads the hotkey file again.
            MessageBox.Show($"更新帧倍数预设失败：\n{ex.Message}", "设置错误", MessageBoxButton.OK, MessageBoxImage.Error);

            // 恢复到实际的配置状态
            LoadCurrentSettings();
        }
        }

        /// <summary>
        /// Reads the multiplier from the selected item's Tag, not its visible text. A Tag of "3"
        /// gives 3; no selection, a missing Tag or a non-numeric Tag gives 1. Both the hotkey
        /// toggle and GetCurrentFrameTuningConfig use this value.
        /// </summary>
        private uint GetCurrentFrameMultiplier()
        {
            if (FrameMultiplierComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                if (uint.TryParse(selectedItem.Tag?.ToString(), out var multiplier))
                {
                    return multiplier;
                }
            }
            return 1; // 默认值
        }

        private void ScalingTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var tag = selectedItem.Content.ToString();
            }
        }







        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// A double-click toggles maximize; a single press starts a drag, which DragMove allows
        /// because this handler runs on a left-button press.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                MaximizeRestoreWindow();
            }
            else
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            MaximizeRestoreWindow();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Keeps the maximize button's glyph in step with the window state, but only for changes
        /// made through this method.
        /// </summary>
        private void MaximizeRestoreWindow()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                MaximizeButton.Content = "□";
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐";
            }
        }

        private void ChangeHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("快捷键修改功能开发中...\n当前快捷键: Ctrl+Alt+Q", "快捷键设置", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PreferredGpuComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var tag = selectedItem.Content.ToString();
            }
        }




        #region 异步初始化方法
        /// <summary>
        /// 异步初始化NVIDIA Profile服务
        /// </summary>
        private async void InitializeNvidiaProfileService()
        {
            // Nothing in this async void method is awaited. The service is constructed and the
            // cache task is started synchronously, so the field is set before the constructor
            // moves on to the overlay service. The Task.Run result is not observed; exceptions
            // inside it are caught and logged there.
            try
            {
                _nvidiaProfileService = new NvidiaProfileService();

                // 在后台线程预初始化NVIDIA设置服务，避免UI阻塞
                var initTask = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on a pool thread. The follow-up work is marshalled back with
                        // Dispatcher.Invoke because the overlay service belongs to the window. If
                        // the cache finishes before _gameOverlayService is assigned, the overlay
                        // service is not started from here. A failed cache build is logged and
                        // the overlay service still starts; only built-in profile matching is lost.
                        try
                        {
                            await _nvidiaProfileService.InitializeCacheAsync();
                        }
                        catch (Exception ex)
                        {
                            FileLogService.LogError("MainWindow", "配置文件缓存初始化失败", ex.Message);
                        }

                        // 在UI线程中继续后续初始化
                        Dispatcher.Invoke(() =>
                        {
                            // 读取缓存统计信息
                            _nvidiaProfileService.GetCacheStats();

                            // 如果覆盖服务已初始化，启动服务
                            if (_gameOverlayService != null && !_gameOverlayService.IsServiceActive)
                            {
                                // The Invoke delegate runs only when the UI thread processes its
                                // queue, which during construction can happen inside the modal box
                                // shown by the hardware check. The IsServiceActive test keeps an
                                // already running service from being started again.
                                _gameOverlayService.StartService();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Reached when the UI-thread block or the Invoke itself throws; a cache
                        // failure has its own catch above.
                        FileLogService.LogError("MainWindow", "启动游戏覆盖服务失败", ex.Message);
                    }
                });

                // 硬件兼容性检测
                CheckHardwareCompatibility();
            }
            catch (Exception)
            {
                
                // A failed construction leaves the field null. The hotkey handler,
                // ApplyConfigToGame and the profile queries then return early, and the scanner's
                // wait timer keeps polling.
                _nvidiaProfileService = null;
            }
        }

        /// <summary>
        /// 初始化游戏覆盖服务
        /// </summary>
        private void InitializeGameOverlayService()
        {
            try
            {
                // The profile service is passed even when it is null. The overlay service is not
                // started here; the cache-completion callback in InitializeNvidiaProfileService
                // starts it.
                _gameOverlayService = new GameOverlayService(this, _nvidiaProfileService);

                if (_nvidiaProfileService != null)
                {
                    _nvidiaProfileService.IsFrameGenerationSupported();
                }

                // 游戏覆盖服务初始化完成，等待NVIDIA服务初始化完成后再启动
              
            }
            catch (Exception)
            {
                
                // On failure the field stays null, and every later use of it goes through a null
                // check or a null-conditional call.
                _gameOverlayService = null;
            }
        }

        /// <summary>
        /// 检查初始状态并启动相关服务
        /// </summary>
        private void CheckInitialStatusAndStartServices()
        {
            try
            {
                InitializeGlobalHotkeyService();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 初始化全局快捷键服务
        /// </summary>
        private void InitializeGlobalHotkeyService()
        {
            try
            {
                _globalHotkeyService = new GlobalHotkeyService();
                // The press handler is attached here, but the key itself is registered on Loaded,
                // when a window handle can be obtained and GameHotkeyTextBox already holds any key
                // read from the settings file.
                _globalHotkeyService.HotkeyPressed += OnGlobalHotkeyPressed;

                // 在窗口加载完成后注册快捷键
                this.Loaded += (s, e) =>
                {
                    RegisterDefaultHotkey();
                    
                };
            }
            catch (Exception)
            {
                
                _globalHotkeyService = null;
            }
        }

        /// <summary>
        /// 注册默认快捷键 CTRL+ALT+N
        /// </summary>
        private void RegisterDefaultHotkey()
        {
            try
            {
                if (_globalHotkeyService == null)
                    return;

                var windowHandle = new WindowInteropHelper(this).Handle;
                // Before the Win32 window exists the handle is zero; in that case registration is
                // deferred to SourceInitialized, when the handle becomes available.
                if (windowHandle == IntPtr.Zero)
                {
                    // 如果窗口句柄还没有准备好，等待一下再试
                    this.SourceInitialized += (s, e) =>
                    {
                        var helper = new WindowInteropHelper(this);
                        RegisterHotkeyWithHandle(helper.Handle);
                    };
                    return;
                }

                RegisterHotkeyWithHandle(windowHandle);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 使用窗口句柄注册快捷键
        /// </summary>
        private void RegisterHotkeyWithHandle(IntPtr windowHandle)
        {
            try
            {
                // 检查设置窗口中的快捷键设置
                string currentHotkey = GameHotkeyTextBox?.Text ?? "Ctrl+Alt+N";

                // 转换快捷键格式
                if (TryParseHotkeyToModifierKeys(currentHotkey, out var modifierKeys, out var key))
                {
                    _globalHotkeyService.RegisterHotkey(windowHandle, modifierKeys, key);
                    
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 解析快捷键字符串为 ModifierKeys 和 Keys
        /// </summary>
        private bool TryParseHotkeyToModifierKeys(string hotkey, out ModifierKeys modifiers, out System.Windows.Forms.Keys key)
        {
            // Accepts only "Ctrl+Alt+" followed by one capital letter. "Ctrl+Alt+N" is ten
            // characters, so index 9 holds the letter, giving Control and Alt with Keys.N.
            // "Ctrl+Alt+n", "Ctrl+Alt+F1" and "Alt+Ctrl+N" all return false, and a null string
            // throws inside the try and also yields false. The rules match TryParseHotkey, but
            // this version produces the enum types that GlobalHotkeyService takes.
            modifiers = ModifierKeys.None;
            key = System.Windows.Forms.Keys.None;

            try
            {
                // 简单解析格式，如 "Ctrl+Alt+N"
                if (hotkey.StartsWith("Ctrl+Alt+") && hotkey.Length == 10)
                {
                    var keyChar = hotkey[9];
                    if (keyChar >= 'A' && keyChar <= 'Z')
                    {
                        modifiers = ModifierKeys.Alt | ModifierKeys.Control;
                        // Enum.Parse maps the single letter to the Keys member of the same name,
                        // so 'Q' becomes Keys.Q.
                        key = (System.Windows.Forms.Keys)Enum.Parse(typeof(System.Windows.Forms.Keys), keyChar.ToString());
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 全局快捷键按下事件处理
        /// </summary>
        private void OnGlobalHotkeyPressed(object sender, EventArgs e)
        {
            // Invoke runs the toggle on the UI thread whichever thread raises the event, and the
            // raising thread waits until the toggle finishes.
            try
            {
                // 在主线程中执行快捷键动作
                this.Dispatcher.Invoke(() =>
                {
                    HandleHotkeyAction();
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 处理快捷键动作
        /// </summary>
        private void HandleHotkeyAction()
        {
            // Toggles frame generation for the game the overlay service reports. It finds or
            // creates that game's profile, reads its settings, flips DlssFrameGenerationEnabled
            // and writes back a config that keeps Smooth Motion and the application list but takes
            // the multiplier from the UI. For example, a profile read as enabled becomes disabled,
            // and the next press enables it again. With no detected game or no profile service it
            // returns without a message, and every failure is swallowed.
            try
            {
                // 获取当前检测到的游戏
                var currentGame = _gameOverlayService?.GetCurrentGame();
                if (currentGame == null)
                {
                    
                    return;
                }

                // 检查是否存在游戏配置文件
                if (_nvidiaProfileService == null)
                {
                    
                    return;
                }

                var gameProfile = _nvidiaProfileService.GetOrCreateGameProfile(currentGame.ProcessName, currentGame.ExecutableName);
                

                // 读取当前配置
                var currentConfig = _nvidiaProfileService.ReadProfileConfig(gameProfile);

                // 切换帧生成状态
                bool newState = !currentConfig.DlssFrameGenerationEnabled;
                

                // 创建新配置
                var newConfig = new NvidiaProfileService.FrameTuningConfig
                {
                    DlssFrameGenerationEnabled = newState,
                    DlssFrameGenerationMultiFrameCount = GetCurrentFrameMultiplier(),
                    SmoothMotionEnabled = currentConfig.SmoothMotionEnabled,
                    Applications = currentConfig.Applications
                };

                // 应用新配置
                _nvidiaProfileService.ApplyFrameTuningConfig(gameProfile, currentGame.ExecutableName, newConfig);


                // 验证配置是否成功应用
                System.Threading.Thread.Sleep(200); // 等待配置生效
                _nvidiaProfileService.ReadProfileConfig(gameProfile);

                // 强制刷新覆盖窗口显示
                if (_gameOverlayService != null)
                {
                    // 重置覆盖窗口的隐藏状态
                    _gameOverlayService.ForceRefreshOverlay();
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 更改游戏快捷键按钮点击事件
        /// </summary>
        private void ChangeGameHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the current text and is owned by this window. ShowDialog must
            // return true and IsConfirmed must be set; then the text box, the settings file and
            // the registrations are updated in that order. SaveHotkeySettings logs its own
            // failures, so the success message still appears when the file could not be written.
            try
            {
                var hotkeyDialog = new HotkeySettingsDialog(GameHotkeyTextBox.Text);
                hotkeyDialog.Owner = this;

                if (hotkeyDialog.ShowDialog() == true && hotkeyDialog.IsConfirmed)
                {
                    // 更新快捷键文本
                    string newHotkey = hotkeyDialog.NewHotkey;
                    GameHotkeyTextBox.Text = newHotkey;

                    // 保存设置
                    SaveHotkeySettings(newHotkey);

                    // 更新全局快捷键
                    UpdateGlobalHotkey(newHotkey);

                    

                    // 显示成功通知
                    MessageBox.Show($"快捷键已成功更新为: {newHotkey}", "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                
                MessageBox.Show($"修改快捷键失败：\n{ex.Message}", "设置错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 获取当前帧生成配置
        /// </summary>
        public NvidiaProfileService.FrameTuningConfig GetCurrentFrameTuningConfig()
        {
            // Builds the config applied to a game from the UI: generation always on, the
            // multiplier from the multiplier box (1 if nothing parses), and Smooth Motion off.
            // Applications keeps whatever the new object sets. If anything throws midway, the
            // partly filled object is still returned.
            var config = new NvidiaProfileService.FrameTuningConfig();

            try
            {
                // 从UI获取当前设置（强制为开）
                config.DlssFrameGenerationEnabled = true; // 强制启用，因为DLSS帧生成现在永远为开

                // 从倍数下拉框获取帧倍数
                config.DlssFrameGenerationMultiFrameCount = GetCurrentFrameMultiplier();

                

                // 其他配置使用默认值
                config.SmoothMotionEnabled = false; // 根据需求，Smooth Motion默认关闭

                return config;
            }
            catch (Exception)
            {
                
                return config; // 返回默认配置
            }
        }

        /// <summary>
        /// 应用配置到游戏
        /// </summary>
        public void ApplyConfigToGame(string profileName, string executableName)
        {
            // Writes the UI config into the named profile, then attaches the executable to that
            // profile. Whenever the overlay's current game has a path, the full-path variant uses
            // that game rather than the executableName argument. Otherwise, or if that call
            // throws, the file name is attached instead. A missing profile service returns
            // silently and attach failures are swallowed; only exceptions from the config write or
            // earlier steps are rethrown.
            try
            {
                if (_nvidiaProfileService == null)
                {
                    
                    return;
                }

                // 获取当前UI配置
                var config = GetCurrentFrameTuningConfig();

                // 应用配置到NVIDIA Profile Inspector
                _nvidiaProfileService.ApplyFrameTuningConfig(profileName, executableName, config);

                // 确保游戏可执行文件被添加到配置文件中，使用完整路径
                try
                {
                    // 获取游戏的完整路径
                    var gameInfo = _gameOverlayService?.GetCurrentGame();
                    if (gameInfo != null && !string.IsNullOrEmpty(gameInfo.ExecutablePath))
                    {
                        // 添加游戏到配置文件，同时使用文件名和完整路径作为标识
                        _nvidiaProfileService.AddApplicationToProfileWithFullPath(profileName, gameInfo.ExecutablePath, gameInfo.ExecutablePath, gameInfo.ProcessName);
                    }
                    else
                    {
                        // 如果没有完整路径信息，使用传统方法
                        _nvidiaProfileService.AddApplicationToProfile(profileName, executableName);
                    }
                }
                catch (Exception)
                {
                    
                    // 尝试使用传统方法作为备选
                    try
                    {
                        _nvidiaProfileService.AddApplicationToProfile(profileName, executableName);
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                
            }
            catch (Exception)
            {
                // The caller must learn that the config was not applied.
                throw;
            }
        }
        #endregion



        #region 高级功能方法
        /// <summary>
        /// 检查是否有现有的用户配置文件
        /// </summary>
        private bool CheckForExistingUserProfiles()
        {
            // Counts profiles that are not built in. Names that are empty, equal Base Profile or
            // Global Profile ignoring case, or start with NVIDIA or Microsoft are dropped; for
            // example, NVIDIA Control Panel is dropped while a game's own profile counts. Any
            // exception, including one from the profile query, gives false.
            try
            {
                if (_nvidiaProfileService == null)
                    return false;

                string baseProfileName = "";
                var profileNames = _nvidiaProfileService.GetProfileNames(ref baseProfileName);

                // 过滤掉系统配置文件
                var userProfiles = profileNames.Where(profile =>
                    !string.IsNullOrEmpty(profile) &&
                    !profile.Equals("Base Profile", StringComparison.OrdinalIgnoreCase) &&
                    !profile.Equals("Global Profile", StringComparison.OrdinalIgnoreCase) &&
                    !profile.StartsWith("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                    !profile.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                ).ToList();

                

                // 读取每个用户配置文件的进程映射
                foreach (var profile in userProfiles)
                {
                    try
                    {
                        var applications = _nvidiaProfileService.GetProfileApplications(profile);
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                return userProfiles.Count > 0;
            }
            catch (Exception)
            {
                
                return false;
            }
        }

        /// <summary>
        /// 获取配置文件名称
        /// </summary>
        private List<string> GetProfileNames(ref string baseProfileName)
        {
            // Although it checks the profile service, this reads the names from
            // DrsServiceLocator.SettingService directly. A missing service and any exception both
            // give an empty list rather than null, so callers can enumerate the result without
            // checks.
            try
            {
                if (_nvidiaProfileService == null)
                    return new List<string>();

                // 使用原有NVIDIA Inspector的API
                return DrsServiceLocator.SettingService.GetProfileNames(ref baseProfileName);
            }
            catch (Exception)
            {

                return new List<string>();
            }
        }

        /// <summary>
        /// 启动配置文件加载监控
        /// </summary>
        private void StartDatabaseLoadingMonitor()
        {
            // Returns at once if the profile service is missing. Otherwise a pool thread queries
            // the profile names and counts those that are neither the base profile nor contain
            // _GLOBAL_DRIVER_PROFILE. The task is not awaited, and its exceptions are swallowed.
            try
            {
                if (_nvidiaProfileService == null)
                    return;

                // 在后台任务中监控配置文件加载过程
                Task.Run(() =>
                {
                    try
                    {
                        // 统计已加载的配置文件数量
                        string baseProfileName = "";
                        var initialProfiles = _nvidiaProfileService.GetProfileNames(ref baseProfileName);
                        int totalProfiles = initialProfiles.Count(p => !p.Equals(baseProfileName, StringComparison.OrdinalIgnoreCase) &&
                                                                       !p.Contains("_GLOBAL_DRIVER_PROFILE"));
                    }
                    catch (Exception)
                    {
                       
                    }
                });
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 保存快捷键设置
        /// </summary>
        private void SaveHotkeySettings(string hotkey)
        {
            try
            {
                // Replaces the whole file with the single hotkey string; LoadCurrentSettings trims
                // what it reads back.
                File.WriteAllText(HotkeySettingsFilePath, hotkey);
            }
            catch (Exception ex)
            {
                FileLogService.LogHotkey("保存设置失败", hotkey, ex.Message);
            }
        }

        /// <summary>
        /// 更新全局快捷键
        /// </summary>
        private void UpdateGlobalHotkey(string hotkey)
        {
            // Validates the string with TryParseHotkey, then updates two places. The overlay
            // service receives the Win32 modifier and virtual-key numbers, and the global hotkey
            // service drops its current key and registers the new one. Both parsers accept the
            // same strings, so the second parse succeeds whenever the first did. If the window has
            // no handle yet, the old key is still unregistered and no new key is registered here.
            try
            {
                if (TryParseHotkey(hotkey, out uint modifiers, out uint key))
                {
                    // 更新所有相关服务的快捷键设置
                    if (_gameOverlayService != null)
                    {
                        _gameOverlayService.UpdateHotkey(modifiers, key);
                        
                    }

                    // 更新全局快捷键服务
                    if (_globalHotkeyService != null)
                    {
                        _globalHotkeyService.UnregisterHotkey();

                        if (TryParseHotkeyToModifierKeys(hotkey, out var modifierKeys, out var formsKey))
                        {
                            var windowHandle = new WindowInteropHelper(this).Handle;
                            if (windowHandle != IntPtr.Zero)
                            {
                                _globalHotkeyService.RegisterHotkey(windowHandle, modifierKeys, formsKey);
                                
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 解析快捷键字符串
        /// </summary>
        private bool TryParseHotkey(string hotkey, out uint modifiers, out uint key)
        {
            // Uses the same acceptance rule as TryParseHotkeyToModifierKeys but yields the raw
            // numbers the overlay service takes; on any rejection both outputs stay 0.
            modifiers = 0;
            key = 0;

            try
            {
                // 解析格式，如 "Ctrl+Alt+F"
                if (hotkey.StartsWith("Ctrl+Alt+") && hotkey.Length == 10)
                {
                    var keyChar = hotkey[9];
                    if (keyChar >= 'A' && keyChar <= 'Z')
                    {
                        // Win32 modifier flags: ModifierKeys.Alt is MOD_ALT (1) and
                        // ModifierKeys.Control is MOD_CONTROL (2), so both give 3.
                        modifiers = (uint)(ModifierKeys.Alt | ModifierKeys.Control); // Alt + Ctrl
                        // Virtual-key codes for letters run on from Keys.A (0x41). For example,
                        // 'N' gives 0x41 + 13 = 0x4E.
                        key = (uint)(System.Windows.Forms.Keys.A + (keyChar - 'A')); // 转换为虚拟键码
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region 游戏配置扫描状态方法

        /// <summary>
        /// 初始化游戏配置扫描状态
        /// </summary>
        private void InitializeGameScannerStatus()
        {
            // Runs first in the constructor, before the profile service exists. It shows the
            // initial status, binds the tree to the view model's collection, arranges for the
            // scanner to start once the profile service appears and starts the 5-second refresh
            // timer. Any failure is swallowed, leaving the status area as far as setup got.
            try
            {
                _scannerStatus = new GameScannerStatusViewModel();

                // 设置初始状态
                UpdateScannerStatusUI("🔄", "正在初始化...", 0, 0);

                // 绑定游戏树
                RecentGamesTreeView.ItemsSource = _scannerStatus.GameTree;

                // 初始化注册表游戏扫描服务
                InitializeRegistryGameScanner();

                // 启动状态更新定时器
                StartStatusUpdateTimer();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 初始化注册表游戏扫描服务
        /// </summary>
        private void InitializeRegistryGameScanner()
        {
            // While the profile service is still null, a one-second DispatcherTimer polls for it
            // on the UI thread. On the first tick that finds it, the timer stops itself and starts
            // the scanner; while the field stays null, the timer keeps ticking.
            try
            {
                // 等待NvidiaProfileService完全初始化完成
                if (_nvidiaProfileService == null)
                {
                    

                    // 启动一个短暂的定时器，等待NvidiaProfileService初始化完成
                    var waitTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    waitTimer.Tick += (s, e) =>
                    {
                        if (_nvidiaProfileService != null)
                        {
                            waitTimer.Stop();
                            
                            InitializeRegistryGameScannerInternal();
                        }
                    };
                    waitTimer.Start();
                    return;
                }

                InitializeRegistryGameScannerInternal();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 内部初始化注册表游戏扫描服务
        /// </summary>
        private void InitializeRegistryGameScannerInternal()
        {
            try
            {
                // The scanner takes the profile service. Its events are attached before
                // InitializeAsync starts, so its first progress and completion reports reach the
                // handlers.
                _registryGameScanner = new RegistryGameScannerService(_nvidiaProfileService);

                // 订阅扫描事件
                _registryGameScanner.ProgressChanged += OnScanProgressChanged;
                _registryGameScanner.ScanCompleted += OnScanCompleted;

                

                // 在后台异步执行初始化
                Task.Run(async () =>
                {
                    // The scanning status is set synchronously through Invoke before the scan
                    // begins, so it cannot overwrite the progress text that later events write.
                    try
                    {
                        // 确保在UI线程更新状态
                        Dispatcher.Invoke(() =>
                        {
                            UpdateScannerStatusUI("🔍", "正在扫描注册表...", 0, 0);
                            ShowProgressBar(true);
                        });

                        await _registryGameScanner.InitializeAsync();
                    }
                    catch (Exception)
                    {
                        
                        // An exception thrown out of InitializeAsync shows the failure state and
                        // hides the progress bar, on the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            UpdateScannerStatusUI("❌", "扫描失败", 0, 0);
                            ShowProgressBar(false);
                        });
                    }
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 启动状态更新定时器
        /// </summary>
        private void StartStatusUpdateTimer()
        {
            try
            {
                _statusUpdateTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5) // 每5秒更新一次状态
                };
                _statusUpdateTimer.Tick += StatusUpdateTimer_Tick;
                _statusUpdateTimer.Start();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 状态更新定时器事件
        /// </summary>
        private void StatusUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Does nothing until the scanner exists. The counts are read first, then
            // CheckForNewGames may rebuild the tree, then both count texts are written to the view
            // model and also copied straight to the named text blocks.
            try
            {
                if (_registryGameScanner != null)
                {
                    int gameCount = _registryGameScanner.GetGameCount();
                    int mappingCount = _registryGameScanner.GetMappingCount();

                    // 检查是否有新游戏（来自文件监控）
                    CheckForNewGames();

                    // 更新状态显示
                    if (_scannerStatus != null)
                    {
                        _scannerStatus.GameCountText = $"已扫描: {gameCount} 个游戏";
                        _scannerStatus.MappingCountText = $"映射: {mappingCount} 个进程";

                        // 同时更新直接UI绑定的控件
                        if (GameCountText != null)
                            GameCountText.Text = _scannerStatus.GameCountText;

                        if (MappingCountText != null)
                            MappingCountText.Text = _scannerStatus.MappingCountText;
                    }

                    
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 更新扫描状态UI
        /// </summary>
        private void UpdateScannerStatusUI(string statusIcon, string statusText, int gameCount, int mappingCount)
        {
            // Writes the same four values to the view model and directly to the named controls, so
            // the display changes even where a control is not bound. For example, counts 12 and 30
            // show as 已扫描: 12 个游戏 and 映射: 30 个进程.
            try
            {
                if (_scannerStatus != null)
                {
                    _scannerStatus.StatusIcon = statusIcon;
                    _scannerStatus.StatusText = statusText;
                    _scannerStatus.GameCountText = $"已扫描: {gameCount} 个游戏";
                    _scannerStatus.MappingCountText = $"映射: {mappingCount} 个进程";
                }

                // 直接更新UI控件
                if (ScannerStatusIcon != null)
                    ScannerStatusIcon.Text = statusIcon;

                if (ScannerStatusText != null)
                    ScannerStatusText.Text = statusText;

                if (GameCountText != null)
                    GameCountText.Text = $"已扫描: {gameCount} 个游戏";

                if (MappingCountText != null)
                    MappingCountText.Text = $"映射: {mappingCount} 个进程";
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 加载最近发现的游戏
        /// </summary>
        private void LoadRecentGames()
        {
            // Rebuilds both GameTree and RecentGames from scratch on each call, taking every game
            // the scanner knows, with int.MaxValue as the limit. Games are grouped by DisplayName,
            // and null names share one group under the unknown-game label.
            try
            {
                // Without the scanner or the tree collection there is nothing to rebuild, and the
                // existing tree is left as it is.
                if (_registryGameScanner == null || _scannerStatus?.GameTree == null)
                    return;

                // 获取所有游戏
                var recentGames = _registryGameScanner.GetRecentGames(int.MaxValue);

                // 清空现有数据
                _scannerStatus.GameTree.Clear();
                _scannerStatus.RecentGames.Clear();

                // 按游戏名称分组并构建树状结构
                var groupedGames = recentGames.GroupBy(g => g.DisplayName ?? "未知游戏").ToList();

                

                foreach (var gameGroup in groupedGames)
                {
                    // The parent node takes the MatchedProfile of the group's first instance, so
                    // when instances with the same name matched different profiles, only the first
                    // one is shown.
                    var gameName = gameGroup.Key;
                    var gameInstances = gameGroup.ToList();

                    

                    // 创建父节点（游戏名称）
                    var parentNode = new GameTreeNode
                    {
                        DisplayName = gameName,
                        ProfileName = gameInstances.FirstOrDefault()?.MatchedProfile ?? "未知配置文件",
                        NodeType = "Game",
                        IsExpanded = false
                    };

                    // 收集每个游戏实例的可执行文件
                    var executableFiles = new List<string>();
                    // The executable lists of all instances are merged; an instance with a null or
                    // empty list adds nothing.
                    foreach (var instance in gameInstances)
                    {
                        if (instance.ExecutableFiles != null && instance.ExecutableFiles.Count > 0)
                        {
                            executableFiles.AddRange(instance.ExecutableFiles);
                        }
                    }

                    // 去重可执行文件
                    var uniqueExecutables = executableFiles.Distinct().ToList();
                    

                    // 如果有多个可执行文件，创建子节点
                    if (uniqueExecutables.Count > 1)
                    {
                        // Distinct uses default string equality, which is case-sensitive, so two
                        // paths that differ only in case become two children. For example, entries
                        // listing a.exe and b.exe, plus another listing a.exe again, give two
                        // child nodes under one parent. Each child repeats the parent's profile
                        // name.
                        foreach (var exePath in uniqueExecutables)
                        {
                            var childNode = new GameTreeNode
                            {
                                ExecutableName = Path.GetFileName(exePath) ?? "未知程序",
                                ExecutablePath = exePath ?? "",
                                NodeType = "Executable",
                                ProfileName = parentNode.ProfileName
                            };
                            parentNode.Children.Add(childNode);

                            
                        }

                        
                    }
                    else if (uniqueExecutables.Count == 1)
                    {
                        // 只有一个可执行文件，将其信息设置到父节点
                        var executablePath = uniqueExecutables.First();
                        // With one executable, the parent node itself carries the path and file
                        // name and has no children.
                        parentNode.ExecutablePath = executablePath;
                        parentNode.ExecutableName = Path.GetFileName(executablePath) ?? "未知程序";
                        
                    }
                    else
                    {
                        // 没有找到具体的可执行文件，使用默认值
                        var firstInstance = gameInstances.First();
                        // With no executables, the parent falls back to the first instance's
                        // install folder as its path and a generic name.
                        parentNode.ExecutablePath = firstInstance.InstallLocation ?? "";
                        parentNode.ExecutableName = "游戏程序";
                    }

                    

                    // One RecentGames entry is added per group, stamped with the rebuild time, so
                    // every entry gets a new time on each rebuild.
                    _scannerStatus.GameTree.Add(parentNode);

                    // 同时保持原有的RecentGames记录（优化配置功能使用）
                    _scannerStatus.RecentGames.Add(new RecentGameInfo
                    {
                        DisplayName = gameName,
                        ProfileName = parentNode.ProfileName,
                        FoundTime = DateTime.Now
                    });
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 检查新游戏
        /// </summary>
        private void CheckForNewGames()
        {
            try
            {
                if (_registryGameScanner == null)
                    return;

                int currentGameCount = _registryGameScanner.GetGameCount();
                // Only a change in the total count triggers a rebuild. Counts 0 to 12 rebuild, 12
                // to 12 do not, and 12 to 11 rebuild, so a scan that swaps one game for another at
                // the same count leaves the tree unchanged.
                if (currentGameCount != _lastGameCount)
                {
                    

                    // 重新加载游戏列表
                    LoadRecentGames();
                    _lastGameCount = currentGameCount;

                    
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 扫描进度改变事件处理
        /// </summary>
        private void OnScanProgressChanged(object sender, RegistryGameScannerService.ScanProgressEventArgs e)
        {
            try
            {
                // Marshals to the UI thread and blocks the scanner's thread until the controls are
                // updated. A Total of 0 leaves the bar alone, so Maximum is never set to zero,
                // while the text still shows 扫描进度: 0/0.
                Dispatcher.Invoke(() =>
                {
                    // 更新进度条
                    if (ScanProgressBar != null && e.Total > 0)
                    {
                        ScanProgressBar.Maximum = e.Total;
                        ScanProgressBar.Value = e.Current;
                    }

                    // 更新进度文本
                    if (ProgressText != null)
                    {
                        ProgressText.Text = $"扫描进度: {e.Current}/{e.Total}";
                    }

                    // 更新状态文本
                    if (ScannerStatusText != null)
                    {
                        ScannerStatusText.Text = e.Status + " (" + e.CurrentItem + ")";
                    }

                    
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 扫描完成事件处理
        /// </summary>
        private void OnScanCompleted(object sender, RegistryGameScannerService.ScanCompletedEventArgs e)
        {
            try
            {
                // On success the counts come from the event and the tree is rebuilt at once; on
                // failure the counts show 0 and the tree is left as it was. The progress bar is
                // hidden in both cases.
                Dispatcher.Invoke(() =>
                {
                    if (e.Success)
                    {
                        UpdateScannerStatusUI("✅", "扫描完成", e.TotalGames, e.TotalMappings);
                        LoadRecentGames(); // 加载扫描到的游戏
                    }
                    else
                    {
                        UpdateScannerStatusUI("❌", $"扫描失败: {e.ErrorMessage}", 0, 0);
                    }

                    ShowProgressBar(false); // 隐藏进度条
                    
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 显示或隐藏进度条
        /// </summary>
        private void ShowProgressBar(bool show)
        {
            // Showing the bar resets it to 0 of 100, so a new scan does not start from the last
            // run's position; hiding it leaves the values as they were.
            try
            {
                if (ProgressPanel != null)
                {
                    ProgressPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }

                if (show)
                {
                    // 重置进度条
                    if (ScanProgressBar != null)
                    {
                        ScanProgressBar.Value = 0;
                        ScanProgressBar.Maximum = 100;
                    }
                    
                }
            }
            catch (Exception)
            {
                
            }
        }



        #endregion

        #region 资源清理
        /// <summary>
        /// Stops the refresh timer first, so no tick runs against disposed services. It then
        /// detaches the scanner's two events so they no longer call back into the closed window,
        /// and disposes the four services before the base handler runs. Each step tolerates a null
        /// field, so a service that failed to construct is skipped.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 停止状态更新定时器
            _statusUpdateTimer?.Stop();

            // 清理游戏配置扫描服务
            if (_registryGameScanner != null)
            {
                _registryGameScanner.ProgressChanged -= OnScanProgressChanged;
                _registryGameScanner.ScanCompleted -= OnScanCompleted;
            }

            _gameOverlayService?.Dispose();
            _nvidiaProfileService?.Dispose();
            _globalHotkeyService?.Dispose(); // 清理全局快捷键服务
            _registryGameScanner?.Dispose();   // 清理注册表游戏扫描服务

            base.OnClosed(e);
        }
        #endregion
    }
}
