/*
 * Connects a GameDetectionService to a GameOverlayWindow. Detection and loss events arrive on a
 * background thread and are marshalled synchronously onto the main window's dispatcher, where the
 * overlay is shown or hidden. Each show looks up the game's NVIDIA profile to choose between the
 * already-enabled and the not-enabled overlay. It then restarts a one-shot DispatcherTimer that
 * hides the overlay after five seconds. _shownGame remembers the last game shown, so repeated
 * detections of that game do not re-show it until GameLost clears it. Construct it, call
 * StartService to begin monitoring, and call Dispose to stop.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using FrameTuning.Views;

namespace FrameTuning.Services
{
    /// <summary>
    /// 游戏覆盖服务：把游戏检测与覆盖窗口连接起来，检测到游戏时显示其帧生成状态
    /// </summary>
    public class GameOverlayService
    {
        // 覆盖窗口显示几秒后自动隐藏
        private const int OverlayDisplaySeconds = 5;

        /// <summary>
        /// Only its Dispatcher is used, to run detection callbacks on the UI thread.
        /// </summary>
        private readonly Window _mainWindow;
        private readonly NvidiaProfileService _nvidiaProfileService;
        private readonly GameDetectionService _gameDetectionService;
        /// <summary>
        /// Created once and reused for every game; it is hidden with ForceHide rather than closed,
        /// and closed only in Dispose.
        /// </summary>
        private readonly GameOverlayWindow _overlayWindow;
        /// <summary>
        /// DispatcherTimer binds to the dispatcher of the constructing thread, so Tick runs there;
        /// it is stopped in its own Tick, which makes it fire once per show.
        /// </summary>
        private readonly DispatcherTimer _hideTimer;
        /// <summary>
        /// 已显示过覆盖窗口的游戏；游戏丢失前不再重复显示
        /// </summary>
        private GameDetectionService.GameInfo _shownGame;
        /// <summary>
        /// Shown on the overlay until UpdateHotkey replaces it; the text is not checked against the
        /// actual registered hotkey.
        /// </summary>
        private string _hotkeyText = "Ctrl+Alt+N";
        /// <summary>
        /// Set by Dispose and checked inside each dispatched callback, because an event can already
        /// be queued on the dispatcher when Dispose runs.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// True only after StartMonitoring returned without throwing; Dispose sets it back to
        /// false.
        /// </summary>
        public bool IsServiceActive { get; private set; } = false;

        public GameOverlayService(Window mainWindow, NvidiaProfileService nvidiaProfileService)
        {
            // 配置服务为 null 时 GameDetectionService 会抛出异常，此时不创建任何窗口
            _gameDetectionService = new GameDetectionService(nvidiaProfileService);
            _mainWindow = mainWindow;
            _nvidiaProfileService = nvidiaProfileService;
            // The overlay window is created on the thread that constructs this service, and every
            // later call to it goes through that thread's dispatcher or timer.
            _overlayWindow = new GameOverlayWindow();

            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(OverlayDisplaySeconds) };
            _hideTimer.Tick += HideTimer_Tick;

            // Handlers are attached last, so an event can never see a field that is not yet
            // assigned.
            _gameDetectionService.GameDetected += OnGameDetected;
            _gameDetectionService.GameLost += OnGameLost;
        }

        /// <summary>
        /// 启动游戏检测
        /// </summary>
        public void StartService()
        {
            try
            {
                // If StartMonitoring throws, the exception is only logged and IsServiceActive
                // stays false, so callers must check the property to know whether monitoring is
                // running.
                _gameDetectionService.StartMonitoring();
                IsServiceActive = true;
                FileLogService.LogOverlay("服务已启动", "开始监控前台游戏");
            }
            catch (Exception ex)
            {
                FileLogService.LogOverlay("服务启动失败", ex.Message);
            }
        }

        /// <summary>
        /// 获取当前检测到的游戏
        /// </summary>
        public GameDetectionService.GameInfo GetCurrentGame()
        {
            // Null when no game is currently detected.
            return _gameDetectionService.CurrentGame;
        }

        /// <summary>
        /// 立即按最新配置重新显示当前游戏的覆盖窗口（快捷键切换后调用）
        /// </summary>
        public void ForceRefreshOverlay()
        {
            try
            {
                var currentGame = _gameDetectionService.CurrentGame;
                // After Dispose, or with no current game, nothing is shown and no error is logged.
                if (currentGame == null || _disposed)
                    return;

                // Marking the game as shown keeps the next detection of the same game from showing
                // the overlay a second time right after this refresh.
                _shownGame = currentGame;
                // Unlike the event handlers, this path does not go through the dispatcher; it
                // touches the overlay window on the caller's thread.
                ShowOverlayForGame(currentGame);
            }
            catch (Exception ex)
            {
                FileLogService.LogOverlay("刷新覆盖窗口失败", ex.Message);
            }
        }

        /// <summary>
        /// 更新覆盖窗口显示的快捷键（Win32 修饰键标志和虚拟键码）
        /// </summary>
        public void UpdateHotkey(uint modifiers, uint key)
        {
            // The raw Win32 values are cast straight to the flag and key enums. For example,
            // modifiers 3 (Alt|Control) and key 0x4E give "Ctrl+Alt+N". An overlay that is already
            // visible keeps its old text until it is shown again.
            _hotkeyText = GlobalHotkeyService.FormatHotkey((ModifierKeys)modifiers, (Keys)key);
            FileLogService.LogOverlay("快捷键已更新", _hotkeyText);
        }

        /// <summary>
        /// 检测到游戏（约每秒一次，来自后台线程）
        /// </summary>
        private void OnGameDetected(object sender, GameDetectionService.GameInfo gameInfo)
        {
            try
            {
                // Invoke is synchronous: the detection thread waits until the UI thread has
                // handled the game. An exception thrown inside the lambda comes back out of Invoke
                // and is caught below.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    // This is where overlays are deduplicated. A game that is detected again while
                    // it is still _shownGame is ignored, so the overlay appears once per game
                    // session. After OnGameLost clears _shownGame, the next detection shows it
                    // again.
                    if (_disposed || _gameDetectionService.IsSameGame(_shownGame, gameInfo))
                        return;

                    _shownGame = gameInfo;
                    FileLogService.LogGameDetection("检测到游戏", gameInfo.ExecutableName, gameInfo.ProcessName, $"路径: {gameInfo.ExecutablePath}");
                    ShowOverlayForGame(gameInfo);
                });
            }
            catch (Exception ex)
            {
                FileLogService.LogOverlay("处理游戏检测失败", ex.Message);
            }
        }

        /// <summary>
        /// 游戏离开前台：隐藏覆盖窗口并忘记该游戏
        /// </summary>
        private void OnGameLost(object sender, EventArgs e)
        {
            try
            {
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    if (_disposed)
                        return;

                    // _shownGame can be null here when the lost game was never shown, so the
                    // null-conditional reads log null names instead of throwing.
                    FileLogService.LogGameDetection("游戏已离开前台", _shownGame?.ExecutableName, _shownGame?.ProcessName);
                    _shownGame = null;
                    // The timer is stopped so that a pending tick does not hide and log a second
                    // time after the overlay is already gone.
                    _hideTimer.Stop();
                    _overlayWindow.ForceHide();
                });
            }
            catch (Exception ex)
            {
                FileLogService.LogOverlay("处理游戏丢失失败", ex.Message);
            }
        }

        /// <summary>
        /// 读取游戏配置文件状态并显示覆盖窗口，几秒后自动隐藏
        /// </summary>
        private void ShowOverlayForGame(GameDetectionService.GameInfo gameInfo)
        {
            // 与 HandleHotkeyAction 相同的配置文件查找方式，但不创建配置文件
            string profileName = _nvidiaProfileService.FindBuiltinProfileForExecutable(gameInfo.ExecutableName);
            // When no built-in profile lists this executable, the profile is looked up under the
            // process name instead.
            if (string.IsNullOrEmpty(profileName))
                profileName = gameInfo.ProcessName;

            var profileStatus = _nvidiaProfileService.GetProfileStatus(profileName);
            // Because of the short-circuit, the profile config is read only when the profile
            // exists; a missing profile counts as frame generation not enabled.
            bool isEnabled = profileStatus.Exists && _nvidiaProfileService.ReadProfileConfig(profileName).DlssFrameGenerationEnabled;

            if (isEnabled)
                _overlayWindow.ShowForGameAlreadyEnabled(gameInfo, _hotkeyText, profileStatus);
            else
                _overlayWindow.ShowForGame(gameInfo, _hotkeyText, profileStatus);

            FileLogService.LogOverlay("显示覆盖窗口", $"进程: {gameInfo.ProcessName} | 配置文件: {profileName} ({profileStatus.GetProfileTypeDescription()}) | 帧生成: {(isEnabled ? "已启用" : "未启用")}");

            // Stop followed by Start restarts the countdown. For example, a refresh 3 seconds into
            // a display hides the overlay 5 seconds after the refresh, not 2.
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            _hideTimer.Stop();
            _overlayWindow.ForceHide();
            FileLogService.LogOverlay("隐藏覆盖窗口", "显示时间结束");
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The flag is set before anything is torn down, so any callback already queued on
                // the dispatcher returns early.
                _disposed = true;
                IsServiceActive = false;
                _hideTimer.Stop();
                // The handlers are detached before the detector is disposed, so a detection that
                // is still in flight cannot reach a closed overlay window.
                _gameDetectionService.GameDetected -= OnGameDetected;
                _gameDetectionService.GameLost -= OnGameLost;
                _gameDetectionService.Dispose();
                _overlayWindow.Close();
            }
            catch (Exception ex)
            {
                FileLogService.LogOverlay("释放资源失败", ex.Message);
            }
        }
    }
}
