/*
 * Polls the foreground window once a second on a background task and decides whether its owner is
 * a game, publishing through GameDetected, GameLost and CurrentGame. A candidate must avoid a
 * keyword blacklist, match ENV_GAME_PROCESSES or a built-in profile from the shared
 * NvidiaProfileService, and show a main window whose module is an .exe, with a registry scan when
 * the module can't be read. Executable name and path are resolved by reading the target's command
 * line from its PEB, falling back to MainModule. Polling starts only with StartMonitoring;
 * StopMonitoring and Dispose end it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace FrameTuning.Services
{
    /// <summary>
    /// 游戏检测服务，负责检测当前运行的游戏
    /// </summary>
    public class GameDetectionService
    {
        /// <summary>
        /// Shared instance supplied by the caller; its built-in profile cache drives the third
        /// whitelist layer and it is also handed to the registry scanner.
        /// </summary>
        private readonly NvidiaProfileService _nvidiaProfileService;
        /// <summary>
        /// Created per detection service and disposed in Dispose; consulted only when a candidate's
        /// main module cannot be read.
        /// </summary>
        private readonly RegistryGameScannerService _registryGameScanner;
        
        // 获取当前程序信息，用于识别自身
        private static readonly string CurrentProcessName = Process.GetCurrentProcess().ProcessName.ToLower();
        /// <summary>
        /// Both values are taken once when the type initializes; the name is lower-cased to match
        /// the lower-cased names compared in IsSystemOrCurrentProcess.
        /// </summary>
        private static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;
        
        // Windows API 常量
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        /// <summary>
        /// OR-ed with PROCESS_QUERY_INFORMATION in GetProcessCommandLine: query rights let
        /// NtQueryInformationProcess use the handle, and VM read rights let ReadProcessMemory copy
        /// the target's memory.
        /// </summary>
        private const uint PROCESS_VM_READ = 0x0010;
        /// <summary>
        /// Information class 0 asks NtQueryInformationProcess for a PROCESS_BASIC_INFORMATION
        /// block, which holds the PEB address.
        /// </summary>
        private const int ProcessBasicInformation = 0;
        private const int ProcessCommandLineInformation = 0x3C; // 60
        
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint processAccess, bool bInheritHandle, uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// Returns an NTSTATUS where 0 means success, which GetCommandLineViaPEB checks before
        /// using the buffer.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, 
            IntPtr processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Copies bytes out of another process's address space; GetCommandLineViaPEB calls it three
        /// times to follow PEB, then process parameters, then the command-line buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, 
            [Out] byte[] lpBuffer, int dwSize, out int lpNumberOfBytesRead);

        /// <summary>
        /// Screen coordinates filled by GetWindowRect; Right and Bottom lie just past the last
        /// pixel of the window.
        /// </summary>
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Snapshot of one detection cycle; DetectCurrentGame builds a new instance each time it
        /// accepts a window and never updates an existing one.
        /// </summary>
        public class GameInfo
        {
            public string ProcessName { get; set; }
            public string ExecutableName { get; set; }
            public string ExecutablePath { get; set; }
            public string WindowTitle { get; set; }
            public IntPtr WindowHandle { get; set; }
            public bool IsFullscreen { get; set; }
            public RECT WindowRect { get; set; }
        }

        /// <summary>
        /// Both events are raised by the polling loop on a thread-pool thread, so UI subscribers
        /// have to marshal to their dispatcher. GameDetected repeats on every cycle while a game
        /// stays in front; GameLost fires once when detection goes from a game to none.
        /// </summary>
        public event EventHandler<GameInfo> GameDetected;
        public event EventHandler GameLost;

        /// <summary>
        /// Replaced on each StartMonitoring; cancelling it ends the polling loop started with its
        /// token.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Keeps a second StartMonitoring from starting another loop; read and written without the
        /// lock.
        /// </summary>
        private bool _isMonitoring = false;
        /// <summary>
        /// Backing field for CurrentGame; written by the polling loop and StopMonitoring and read
        /// by any thread, always through the locked property.
        /// </summary>
        private GameInfo _currentGame;
        private readonly object _lockObject = new object();

        /// <summary>
        /// 游戏检测服务构造函数
        /// </summary>
        /// <param name="nvidiaProfileService">NVIDIA配置服务</param>
        public GameDetectionService(NvidiaProfileService nvidiaProfileService)
        {
            // 使用传入的NvidiaProfileService实例，避免重复创建导致的龟速缓存构建
            _nvidiaProfileService = nvidiaProfileService ?? throw new ArgumentNullException(nameof(nvidiaProfileService));
            // Receives the same profile service instance, so the scanner and this class share its
            // cache.
            _registryGameScanner = new RegistryGameScannerService(_nvidiaProfileService);
            
            // 初始化注册表游戏扫描器
            _ = Task.Run(async () => {
                try
                {
                    // This task is started but not awaited, so the constructor returns at once and
                    // polling can begin before the scanner is ready; any failure is swallowed
                    // here.
                    await _registryGameScanner.InitializeAsync();
                }
                catch (System.Exception)
                {
                    // 静默处理初始化异常
                }
            });
            
            // 不在构造函数中开始监控，由外部调用StartMonitoring()来启动
        }

        /// <summary>
        /// 当前检测到的游戏
        /// </summary>
        public GameInfo CurrentGame 
        { 
            get 
            { 
                // The lock gives a consistent reference across threads; the returned GameInfo is
                // the same object the loop stored, not a copy.
                lock (_lockObject) 
                { 
                    return _currentGame; 
                } 
            }
            private set 
            { 
                lock (_lockObject) 
                { 
                    _currentGame = value; 
                } 
            }
        }

        /// <summary>
        /// 开始监控
        /// </summary>
        public void StartMonitoring()
        {
            // Repeated calls while running are ignored, so only one loop exists per running
            // period.
            if (_isMonitoring)
                return;

            _isMonitoring = true;
            // A fresh token source per start lets a stopped monitor be started again; the loop
            // runs on a thread-pool thread and this method returns immediately.
            _cancellationTokenSource = new CancellationTokenSource();
            
            // 开始监控游戏
            _ = Task.Run(async () => await MonitorGamesAsync(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// 停止监控
        /// </summary>
        public void StopMonitoring()
        {
            if (!_isMonitoring)
                return;

            _isMonitoring = false;
            // Cancel wakes the loop out of its Task.Delay; the clearing below raises no GameLost
            // event.
            _cancellationTokenSource?.Cancel();
            CurrentGame = null;
        }

        /// <summary>
        /// 监控游戏的异步方法
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务</returns>
        private async Task MonitorGamesAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Null covers both "no game" and any internal failure, since DetectCurrentGame
                    // swallows its exceptions.
                    var detectedGame = DetectCurrentGame();
                    
                    if (detectedGame != null)
                    {
                        // 检测到游戏，无论是新游戏还是同一游戏切换窗口都触发事件
                        CurrentGame = detectedGame;
                        // Raised inside the try, so an exception thrown by a subscriber is caught
                        // below and the next poll waits two seconds instead of one.
                        GameDetected?.Invoke(this, detectedGame);
                    }
                    else
                    {
                        // 没有检测到游戏
                        if (CurrentGame != null)
                        {
                            // 游戏丢失
                            CurrentGame = null;
                            // Only the change from a game to none raises GameLost. Trace: cycles
                            // game, game, none, none give two GameDetected events and one
                            // GameLost.
                            GameLost?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    
                    // Passing the token lets cancellation cut the wait short with
                    // OperationCanceledException, which the catch below turns into a loop exit.
                    await Task.Delay(1000, cancellationToken); // 每1秒检查一次，提高响应速度
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    await Task.Delay(2000, cancellationToken); // 出错后延迟2秒再继续
                }
            }
        }

        /// <summary>
        /// 检测当前游戏 - 使用快速检测避免性能问题
        /// </summary>
        /// <returns>游戏信息或null</returns>
        private GameInfo DetectCurrentGame()
        {
            // Checks run in a fixed order and any failure returns null: foreground handle, owning
            // process, game filters, window rectangle, visibility, then title and fullscreen
            // state.
            try
            {
                var foregroundWindow = GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                    return null;

                // 0 is the failure result, returned when the handle no longer names a window.
                if (GetWindowThreadProcessId(foregroundWindow, out uint processId) == 0)
                    return null;

                Process process;
                try
                {
                    // GetProcessById throws when the id no longer belongs to a running process,
                    // for example if the window's owner exits between calls.
                    process = Process.GetProcessById((int)processId);
                }
                catch
                {
                    return null; // 进程可能已退出
                }
                // 每个检测周期都会取一次进程对象，方法结束时释放它持有的句柄
                using var processScope = process;

                // 快速过滤：使用多层验证机制
                if (!IsLikelyGameProcess(process))
                {
                    return null;
                }

                // 获取窗口位置和大小
                if (!GetWindowRect(foregroundWindow, out RECT windowRect))
                    return null;

                // 检查窗口是否可见
                if (!IsWindowVisible(foregroundWindow))
                    return null;

                // 获取窗口标题
                var titleBuilder = new StringBuilder(256);
                // The 256-character buffer holds at most 255 characters plus the terminator, so
                // longer titles are cut off.
                GetWindowText(foregroundWindow, titleBuilder, titleBuilder.Capacity);
                var windowTitle = titleBuilder.ToString();

                // 判断是否为全屏窗口
                bool isFullscreen = IsZoomed(foregroundWindow) || IsFullscreenWindow(windowRect);

                // ExecutableName and ExecutablePath each read the target's command line on their
                // own, so the PEB walk runs twice per accepted cycle.
                return new GameInfo
                {
                    ProcessName = process.ProcessName,
                    ExecutableName = GetOriginalExecutableName(process, processId),  // 使用获取到的原始文件名
                    ExecutablePath = GetExecutablePath(process),
                    WindowTitle = windowTitle,
                    WindowHandle = foregroundWindow,
                    IsFullscreen = isFullscreen,
                    WindowRect = windowRect
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 判断是否为可能的游戏进程
        /// </summary>
        /// <param name="process">进程对象</param>
        /// <returns>是否为游戏进程</returns>
        private bool IsLikelyGameProcess(Process process)
        {
            try
            {
                if (string.IsNullOrEmpty(process.ProcessName))
                    return false;

                // Lower-cased here so the blacklist and both whitelists compare lower-case names.
                var processName = process.ProcessName.ToLower();
                
                // 获取可执行文件名用于匹配
                string executableName = "";
                try
                {
                    // Reading MainModule can throw for processes this one may not inspect; the
                    // catch then uses the process name plus .exe. If MainModule is null the name
                    // stays empty.
                    if (process.MainModule != null)
                    {
                        executableName = Path.GetFileName(process.MainModule.FileName).ToLower();
                    }
                }
                catch
                {
                    executableName = processName + ".exe"; // 回退方案
                }
                
                // 第1层：排除当前应用程序和系统进程
                if (IsSystemOrCurrentProcess(processName, process.Id))
                {
                    // Exclusion runs before both whitelists, so a blacklisted name cannot be let
                    // back in through ENV_GAME_PROCESSES.
                    return false;
                }
                
                // 第2层：环境变量ENV_GAME_PROCESSES白名单
                if (IsInEnvironmentWhitelist(processName, executableName))
                {
                    // A whitelist hit still fails unless IsValidGameWindow confirms a main window.
                    return IsValidGameWindow(process);
                }
                
                // 第3层：内置配置文件匹配
                if (IsInBuiltinWhitelist(processName, executableName))
                {
                    return IsValidGameWindow(process);
                }
                
                // Names in neither list are rejected, however game-like the window looks.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 检查是否为系统进程或当前应用程序进程
        /// </summary>
        /// <param name="processName">进程名称</param>
        /// <param name="processId">进程ID</param>
        /// <returns>是否为系统进程</returns>
        private bool IsSystemOrCurrentProcess(string processName, int processId)
        {
            // 第一层：精确匹配当前应用程序 - 优先处理，确保不检测自己
            if (processName == CurrentProcessName || processId == CurrentProcessId)
            {
                // Comparing by name also excludes any other process that shares this application's
                // name, not only this instance.
                return true;
            }
            
            // 第二层：系统进程黑名单
            var systemKeywords = new[]
            {
                // Windows核心系统进程
                "explorer", "dwm", "winlogon", "csrss", "smss", "wininit", 
                "services", "lsass", "svchost", "taskhost", "taskhostw", "conhost",
                
                // Windows系统服务和工具
                "audiodg", "spoolsv", "wuauclt", "searchindexer", "wmiprvse", 
                "dllhost", "rundll32", "msiexec", "mmc", "calc", "cmd", "powershell",
                
                // 开发工具和编辑器
                "devenv", "code",
                
                // 浏览器（避免将浏览器误识别为游戏）
                "chrome", "firefox", "edge", "msedge",
                
                // 常见应用程序和游戏平台
                "discord", "steam", "origin", "uplay", "epicgameslauncher", "battlenet",
                
                // GPU和驱动程序管理工具
                "nvidia", "amd", "radeon", "geforce"
            };
            
            // 按名称包含关系匹配系统进程
            foreach (var keyword in systemKeywords)
            {
                // This is a substring test. For example, "mycodegame" is excluded by "code", and
                // any name containing "amd" is excluded.
                if (processName.Contains(keyword))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 环境变量白名单匹配
        /// </summary>
        /// <param name="processName">进程名</param>
        /// <param name="executableName">可执行文件名</param>
        /// <returns>是否在环境变量白名单中</returns>
        private bool IsInEnvironmentWhitelist(string processName, string executableName)
        {
            try
            {
                // Read from this process's environment on every call, so it reflects values
                // present at launch or set later by this process.
                var envWhitelist = Environment.GetEnvironmentVariable("ENV_GAME_PROCESSES");
                if (string.IsNullOrEmpty(envWhitelist))
                    return false;

                // Entries are separated by semicolons and empty pieces are dropped;
                // "Game.exe;;Other" gives two entries.
                var processes = envWhitelist.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var process in processes)
                {
                    var cleanProcess = process.Trim().ToLower();
                    if (string.IsNullOrEmpty(cleanProcess))
                        continue;
                    
                    // An entry matches either form. Trace: " Game.EXE " becomes "game.exe";
                    // stripping .exe gives "game", which equals process name "game", so that
                    // process matches even if its module file is named differently.
                    if (processName.Equals(cleanProcess.Replace(".exe", ""), StringComparison.OrdinalIgnoreCase) ||
                        executableName.Equals(cleanProcess, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return false;
        }
        
        /// <summary>
        /// 内置配置文件白名单匹配
        /// 检测当前游戏是否存在于已知的游戏配置文件中，确认是游戏进程
        /// </summary>
        /// <param name="processName">进程名</param>
        /// <param name="executableName">可执行文件名</param>
        /// <returns>是否在内置配置文件中匹配到游戏</returns>
        private bool IsInBuiltinWhitelist(string processName, string executableName)
        {
            try
            {
                // 确保NVIDIA Profile Service已完成初始化和缓存构建
                if (!_nvidiaProfileService.IsCacheBuilt)
                {
                    // Until the profile cache is built this layer rejects every process, so only
                    // ENV_GAME_PROCESSES entries can be detected then.
                    return false;
                }

                // 使用既有的FindBuiltinProfileForExecutable方法进行配置文件匹配
                // 准备多个匹配变体：完整文件名、无扩展名、小写版本等
                var testVariations = new List<string>
                {
                    executableName,                    // 原始可执行文件名（如：game.exe）
                    processName,                      // 进程名（如：game）
                    processName + ".exe",              // 补全.exe的进程名（如：game.exe）
                    executableName.ToLowerInvariant(),  // 小写的可执行文件名
                    processName.ToLowerInvariant()     // 小写的进程名
                };

                // 对于exe文件，还需要检查去除扩展名的版本
                if (executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Trace for executableName "game.exe" and processName "game": the list holds
                    // game.exe, game, game.exe, game.exe, game, and this line adds game.
                    testVariations.Add(executableName.Substring(0, executableName.Length - 4));
                }

                // 首先尝试精确匹配
                var exactMatch = _nvidiaProfileService.FindBuiltinProfileForExecutable(executableName);
                // The direct lookup runs first; a non-empty profile name counts as a match.
                if (!string.IsNullOrEmpty(exactMatch))
                {
                    return true;
                }

                // 然后尝试匹配各种变体（跳过已精确匹配过的文件名）
                foreach (var variation in testVariations)
                {
                    // Entries equal to executableName were already tried above, so in the trace
                    // only the "game" entries reach the lookup.
                    if (string.IsNullOrEmpty(variation) || variation == executableName)
                        continue;

                    var profileMatch = _nvidiaProfileService.FindBuiltinProfileForExecutable(variation);
                    if (!string.IsNullOrEmpty(profileMatch))
                    {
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
        /// 基础游戏进程推断
        /// 使用启发式规则判断是否为游戏
        /// </summary>
        /// <param name="processName">进程名</param>
        /// <param name="executableName">可执行文件名</param>
        /// <returns>是否为游戏进程（基于启发式判断）</returns>
        private bool IsBasicGameProcessHeuristic(string processName, string executableName)
        {
            try
            {
                // Lower-cased again so the result does not depend on the caller's casing.
                var process = processName.ToLower();
                var exe = executableName.ToLower();
                
                // 常见游戏引擎关键词
                var engineKeywords = new[]
                {
                    "game", "client", "launcher", "engine", "dx11", "dx12", "vulkan",
                    "win64", "x64", "shipping", "retail", "release", "final"
                };
                
                // Substring tests on either name: "mygame_win64" matches "game" on the first
                // keyword, and any name containing one of these pieces counts as a game.
                foreach (var keyword in engineKeywords)
                {
                    if (process.Contains(keyword) || exe.Contains(keyword))
                        return true;
                }
                
                // 常见游戏引擎名称
                var engineNames = new[]
                {
                    "unreal", "unity", "source", "cryengine", "frostbite", 
                    "anvil", "creation"
                };
                
                // Checked only when no keyword matched; "source" or "unity" anywhere in either
                // name is enough.
                foreach (var engineName in engineNames)
                {
                    if (process.Contains(engineName) || exe.Contains(engineName))
                        return true;
                }
                
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 验证窗口是否为有效的游戏窗口
        /// </summary>
        /// <param name="process">进程对象</param>
        /// <returns>是否为有效游戏窗口</returns>
        private bool IsValidGameWindow(Process process)
        {
            // MainWindowHandle is the window .NET picks as the process's main window, which can
            // differ from the foreground window DetectCurrentGame started from; zero means none
            // was found.
            try
            {
                // 检查是否有主窗口
                if (process.MainWindowHandle == IntPtr.Zero)
                    return false;

                // 检查可执行文件路径
                try
                {
                    // Reading MainModule can throw for processes this one cannot inspect; both
                    // catch clauses below then defer to the registry scan, so the exception
                    // message does not change the outcome.
                    var mainModule = process.MainModule;
                    if (mainModule == null)
                        return false;
                    
                    // 确保是.exe文件
                    if (!Path.GetFileName(mainModule.FileName).ToLower().EndsWith(".exe"))
                        return false;

                    // Any main module whose file name ends in .exe passes; nothing else about the
                    // file is checked.
                    return true;
                }
                catch (Win32Exception ex) when (ex.Message.Contains("拒绝访问"))
                {
                    // 拒绝访问时，使用注册表扫描结果验证
                    return ValidateGameViaRegistry(process.ProcessName);
                }
                catch (Exception)
                {
                    // 其他异常时，也使用注册表扫描结果验证
                    return ValidateGameViaRegistry(process.ProcessName);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 使用注册表扫描结果验证游戏进程
        /// </summary>
        /// <param name="processName">进程名</param>
        /// <returns>是否确认为已安装的游戏</returns>
        private bool ValidateGameViaRegistry(string processName)
        {
            try
            {
                // The answer comes from the scanner's IsKnownGameProcess for the bare process
                // name, using whatever the scan started in the constructor has gathered.
                if (_registryGameScanner == null)
                    return false;

                // 检查是否是已知游戏进程
                return _registryGameScanner.IsKnownGameProcess(processName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取原始进程名 - 优先从命令行参数解析真实文件名
        /// </summary>
        /// <param name="process">进程对象</param>
        /// <param name="processId">进程ID</param>
        /// <returns>原始进程名(包含.exe扩展名)</returns>
        private string GetOriginalExecutableName(Process process, uint processId)
        {
            // Built before the try so every failure path can return it.
            var fallbackName = process.ProcessName + ".exe";
            
            try
            {
                // 方法1: 从命令行参数中提取真实文件名（优先级最高）
                string commandLineFileName = GetFileNameFromCommandLine(process);
                // The command-line name takes priority over MainModule; GetFileNameFromCommandLine
                // returns it only when the parsed path exists on disk.
                if (!string.IsNullOrEmpty(commandLineFileName))
                {
                    return commandLineFileName;
                }

                // 方法2: 通过MainModule获取实际文件名
                var mainModule = process.MainModule;
                if (mainModule != null && !string.IsNullOrEmpty(mainModule.FileName))
                {
                    var fileName = Path.GetFileName(mainModule.FileName);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        return fileName;
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
            
            // Example: process "game" falls back to "game.exe" when neither source yields a name.
            return fallbackName;
        }

        /// <summary>
        /// 从进程命令行参数中提取真实的可执行文件名
        /// </summary>
        /// <param name="process">进程对象</param>
        /// <returns>提取到的文件名或null</returns>
        private string GetFileNameFromCommandLine(Process process)
        {
            try
            {
                var commandLine = GetProcessCommandLine(process.Id);
                if (!string.IsNullOrEmpty(commandLine))
                {
                    // 解析命令行参数，提取可执行文件路径
                    var executablePath = ParseExecutableFromCommandLine(commandLine);
                    // As in GetExecutablePath the path must exist, so a fragment of an unquoted
                    // path with spaces is not taken as the executable.
                    if (!string.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
                    {
                        // Only the file name is kept, so "C:\A\g.exe" gives "g.exe".
                        var fileName = Path.GetFileName(executablePath);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            return fileName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 命令行参数获取失败，返回null让其他方法处理
            }
            return null;
        }

        /// <summary>
        /// 获取进程的命令行参数
        /// </summary>
        /// <param name="processId">进程ID</param>
        /// <returns>命令行参数字符串</returns>
        private string GetProcessCommandLine(int processId)
        {
            // Stays zero until OpenProcess succeeds, so the finally block closes only a handle
            // that was really opened.
            IntPtr processHandle = IntPtr.Zero;
            
            try
            {
                // 获取PROCESS_QUERY_INFORMATION和PROCESS_VM_READ权限
                processHandle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)processId);
                // OpenProcess returns zero when access is refused or the process has gone; callers
                // then fall back to MainModule.
                if (processHandle == IntPtr.Zero)
                {
                    return null;
                }

                // 通过PEB读取命令行参数
                string commandLine = GetCommandLineViaPEB(processHandle);
                if (!string.IsNullOrEmpty(commandLine))
                {
                    return commandLine;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                {
                    // Runs on every path, including the early returns and exceptions above.
                    CloseHandle(processHandle);
                }
            }
        }

        /// <summary>
        /// 通过PEB获取命令行参数
        /// </summary>
        /// <param name="hProcess">进程句柄</param>
        /// <returns>命令行参数</returns>
        private string GetCommandLineViaPEB(IntPtr hProcess)
        {
            try
            {
                // 查询进程基本信息
                var pbi = new PROCESS_BASIC_INFORMATION();
                // Six pointer-sized fields: 48 bytes with 8-byte pointers, 24 with 4-byte
                // pointers.
                int pbiSize = Marshal.SizeOf(pbi);
                // Unmanaged buffer for the native call, released in the finally block further
                // down.
                IntPtr pbiPtr = Marshal.AllocHGlobal(pbiSize);
                
                try
                {
                    int status = NtQueryInformationProcess(hProcess, ProcessBasicInformation, 
                        pbiPtr, pbiSize, out int returnLength);
                    
                    // Any NTSTATUS other than 0 ends the walk with null.
                    if (status != 0)
                    {
                        return null;
                    }

                    // Copies the filled buffer into the managed struct so PebBaseAddress can be
                    // read.
                    pbi = Marshal.PtrToStructure<PROCESS_BASIC_INFORMATION>(pbiPtr);
                    
                    if (pbi.PebBaseAddress == IntPtr.Zero)
                    {
                        return null;
                    }

                    // 读取PEB结构获取ProcessParameters地址
                    IntPtr processParametersPtr = IntPtr.Zero;
                    byte[] pebData = new byte[IntPtr.Size];
                    
                    // A single pointer-sized value is read at PEB+0x20 (0x10 with 4-byte
                    // pointers). Both offsets used here follow this process's pointer size.
                    if (!ReadProcessMemory(hProcess, IntPtr.Add(pbi.PebBaseAddress, IntPtr.Size == 8 ? 0x20 : 0x10), 
                        pebData, IntPtr.Size, out int bytesRead))
                    {
                        // A failed read returns null, and the callers fall back to MainModule.
                        return null;
                    }

                    // ProcessParameters在PEB+0x20位置（32位为PEB+0x10）
                    processParametersPtr = IntPtr.Size == 8 
                        ? new IntPtr(BitConverter.ToInt64(pebData, 0))
                        : new IntPtr(BitConverter.ToInt32(pebData, 0));

                    // A zero pointer read from the PEB means there is no parameters block to
                    // follow.
                    if (processParametersPtr == IntPtr.Zero)
                    {
                        return null;
                    }

                    // 读取RTL_USER_PROCESS_PARAMETERS结构
                    // CommandLine在RTL_USER_PROCESS_PARAMETERS+0x70位置（32位为+0x40）
                    byte[] ppData = new byte[Marshal.SizeOf<UNICODE_STRING>()];
                    // Reads only the UNICODE_STRING header of the CommandLine field: 16 bytes with
                    // 8-byte pointers, 8 with 4-byte pointers.
                    if (!ReadProcessMemory(hProcess, IntPtr.Add(processParametersPtr, IntPtr.Size == 8 ? 0x70 : 0x40), 
                        ppData, ppData.Length, out bytesRead))
                    {
                        return null;
                    }

                    // 解析UNICODE_STRING结构
                    UNICODE_STRING commandLineStr;
                    // The header bytes pass through unmanaged memory so PtrToStructure can apply
                    // the struct's layout, including the padding before Buffer.
                    IntPtr unicodeStringPtr = Marshal.AllocHGlobal(ppData.Length);
                    try
                    {
                        Marshal.Copy(ppData, 0, unicodeStringPtr, ppData.Length);
                        commandLineStr = Marshal.PtrToStructure<UNICODE_STRING>(unicodeStringPtr);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(unicodeStringPtr);
                    }

                    // Length counts bytes, not characters, and leaves out any terminator; an empty
                    // command line or a zero buffer gives null.
                    if (commandLineStr.Length > 0 && commandLineStr.Buffer != IntPtr.Zero)
                    {
                        // 读取命令行字符串
                        byte[] commandLineData = new byte[commandLineStr.Length];
                        // Buffer is an address inside the target process, so it is read remotely
                        // instead of being dereferenced.
                        if (ReadProcessMemory(hProcess, commandLineStr.Buffer, 
                            commandLineData, commandLineStr.Length, out bytesRead))
                        {
                            // Decoded as UTF-16 from the bytes actually read; a Length of 16 holds
                            // an 8-character line such as C:\g.exe.
                            return System.Text.Encoding.Unicode.GetString(commandLineData, 0, bytesRead);
                        }
                    }
                }
                finally
                {
                    // Frees the basic-information buffer on every path out of the inner block.
                    Marshal.FreeHGlobal(pbiPtr);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }



        /// <summary>
        /// 从命令行字符串中提取可执行文件路径
        /// </summary>
        /// <param name="commandLine">完整的命令行字符串</param>
        /// <returns>可执行文件路径</returns>
        private string ParseExecutableFromCommandLine(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
                return null;

            try
            {
                // 命令行格式通常是: "C:\path\to\executable.exe" [arguments...]
                // 或者: C:\path\to\executable.exe [arguments...]
                
                // 处理带引号的路径
                if (commandLine.StartsWith("\""))
                {
                    // The search starts at index 1 so the opening quote is not found again.
                    int endQuote = commandLine.IndexOf("\"", 1);
                    // An endQuote of 1 ("") or -1 (no closing quote) skips this branch, and the
                    // unquoted handling below then keeps the leading quote. Example: "C:\A
                    // B\g.exe" -x yields C:\A B\g.exe.
                    if (endQuote > 1)
                    {
                        return commandLine.Substring(1, endQuote - 1);
                    }
                }
                
                // 处理不带引号的路径
                int firstSpace = commandLine.IndexOf(' ');
                // An unquoted path containing spaces is cut at the first space. For example,
                // C:\Program Files\x.exe yields "C:\Program", which fails the File.Exists checks in
                // GetExecutablePath and GetFileNameFromCommandLine.
                if (firstSpace > 0)
                {
                    return commandLine.Substring(0, firstSpace);
                }
                
                // 如果没有空格，整个字符串就是路径
                return commandLine;
            }
            catch (Exception)
            {
            }
            
            // Reached only when an exception was thrown above.
            return null;
        }

        /// <summary>
        /// 获取可执行文件路径 - 通过命令行参数获取真实路径，回退到MainModule
        /// </summary>
        /// <param name="process">进程对象</param>
        /// <returns>文件路径</returns>
        private string GetExecutablePath(Process process)
        {
            // 首先尝试获取命令行参数中的真实路径
            try
            {
                // Repeats the command-line read done for the file name; the path is accepted only
                // if it exists.
                var commandLine = GetProcessCommandLine(process.Id);
                if (!string.IsNullOrEmpty(commandLine))
                {
                    var executablePath = ParseExecutableFromCommandLine(commandLine);
                    // File.Exists resolves a relative path against this application's working
                    // directory, so a bare name such as game.exe is looked up there, not in the
                    // target's directory.
                    if (!string.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
                    {
                        return executablePath;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // 回退到MainModule方法
            try
            {
                // MainModule.FileName is the full path of the loaded image; reading it can throw
                // for processes this one cannot inspect, which leads to null.
                var mainModule = process.MainModule;
                if (mainModule != null && !string.IsNullOrEmpty(mainModule.FileName))
                {
                    var path = mainModule.FileName;
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // Null when neither source gave an existing file, and GameInfo.ExecutablePath then
            // holds null.
            return null;
        }

        /// <summary>
        /// 检查是否为全屏窗口
        /// </summary>
        /// <param name="windowRect">窗口矩形</param>
        /// <returns>是否为全屏</returns>
        private bool IsFullscreenWindow(RECT windowRect)
        {
            // Only the primary screen is compared, so a window filling a secondary monitor whose
            // left edge is beyond 0 does not count.
            var screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var screenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            // Edges may overshoot the screen. On a 1920x1080 primary screen a rectangle of
            // -8,-8,1928,1088 passes, while 0,0,1920,1040 fails on Bottom.
            return windowRect.Left <= 0 &&
                   windowRect.Top <= 0 &&
                   windowRect.Right >= screenWidth &&
                   windowRect.Bottom >= screenHeight;
        }

        /// <summary>
        /// 判断两个游戏是否为同一个游戏
        /// </summary>
        /// <param name="game1">游戏1</param>
        /// <param name="game2">游戏2</param>
        /// <returns>是否为同一个游戏</returns>
        internal bool IsSameGame(GameInfo game1, GameInfo game2)
        {
            // Either side null gives false, so two nulls do not count as the same game.
            if (game1 == null || game2 == null)
                return false;

            // 进程名和可执行文件名相同就认为是同一个游戏
            var processMatches = game1.ProcessName.Equals(game2.ProcessName, StringComparison.OrdinalIgnoreCase);
            // Window handles and titles play no part; only the two names decide, ignoring case.
            var executableMatches = game1.ExecutableName.Equals(game2.ExecutableName, StringComparison.OrdinalIgnoreCase);
            
            // 不要检查窗口句柄，因为Alt+Tab时窗口句柄可能会改变
            // 只要是同一个进程的同一个可执行文件就算同一个游戏
            return executableMatches && processMatches;
        }

        /// <summary>
        /// 检查游戏进程是否还在运行
        /// </summary>
        /// <param name="gameInfo">游戏信息</param>
        /// <returns>进程是否还在运行</returns>
        private bool IsGameProcessStillRunning(GameInfo gameInfo)
        {
            if (gameInfo == null)
                return false;
            
            try
            {
                // GetProcessesByName takes the name without extension, which is the form
                // GameInfo.ProcessName holds because it comes from Process.ProcessName.
                var processes = Process.GetProcessesByName(gameInfo.ProcessName);
                
                foreach (var process in processes)
                {
                    try
                    {
                        // An instance counts only if its resolved executable name equals the
                        // stored one, ignoring case.
                        var originalExeName = GetOriginalExecutableName(process, (uint)process.Id);
                        
                        if (originalExeName.Equals(gameInfo.ExecutableName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        // The finally also runs when returning true, so each Process object
                        // examined is disposed.
                        process?.Dispose();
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
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Stops first so the loop is cancelled before its token source is disposed.
            StopMonitoring();
            _cancellationTokenSource?.Dispose();
            // The scanner created in the constructor is released last.
            _registryGameScanner?.Dispose();
        }

        /// <summary>
        /// 进程基本信息结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            /// <summary>
            /// Sequential layout mirrors the native struct, so PebBaseAddress is the second
            /// pointer-sized field when PtrToStructure reads the buffer.
            /// </summary>
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr Reserved3;
        }

        /// <summary>
        /// Unicode字符串结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING
        {
            /// <summary>
            /// Length and MaximumLength are byte counts; with 8-byte pointers four padding bytes
            /// put Buffer at offset 8.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }
    }
}
