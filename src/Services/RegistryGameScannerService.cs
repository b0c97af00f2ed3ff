/*
 * Scans the Windows uninstall registry entries on a background task to find installed programs
 * whose executables match a built-in NVIDIA profile. InitializeAsync reads all entries first, then
 * walks each install folder recursively and raises ProgressChanged per entry and ScanCompleted at
 * the end, both on the background thread. Matches are stored as GameEntry records plus a
 * case-insensitive process-name map, guarded by one lock so that GetGameInfoForProcess and the
 * count and recent-game queries can run during the scan. Dispose cancels the scan and silences
 * both events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FrameTuning.Services
{
    /// <summary>
    /// 注册表游戏扫描服务：从已安装程序列表中找出可执行文件匹配 NVIDIA 配置文件的游戏
    /// </summary>
    public class RegistryGameScannerService
    {
        /// <summary>
        /// Opened under each hive and view listed in ReadInstalledPrograms; each subkey under it is
        /// one installed program.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Can be null; ScanInstallLocation then matches no executable, so nothing is found.
        /// </summary>
        private readonly NvidiaProfileService _nvidiaProfileService;
        /// <summary>
        /// Cancelled only by Dispose; the scan checks it before each registry entry and each
        /// executable file.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards both _games and _processToGame, which the scan task writes while other threads
        /// read.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly List<GameEntry> _games = new List<GameEntry>();
        /// <summary>
        /// 进程名（不含 .exe，忽略大小写）→ 游戏
        /// </summary>
        private readonly Dictionary<string, GameEntry> _processToGame = new Dictionary<string, GameEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volatile so that the flag set by Dispose on one thread is seen by the scan thread before
        /// it raises the next event.
        /// </summary>
        private volatile bool _disposed = false;

        public event EventHandler<ScanProgressEventArgs> ProgressChanged;
        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        public RegistryGameScannerService(NvidiaProfileService nvidiaProfileService)
        {
            _nvidiaProfileService = nvidiaProfileService;
        }

        /// <summary>
        /// 在后台线程扫描注册表中的已安装程序
        /// </summary>
        public Task InitializeAsync()
        {
            // Each call scans again into the same collections. Games found twice are appended
            // twice to _games, while their process mappings are simply overwritten.
            var token = _cancellationTokenSource.Token;
            return Task.Run(() =>
            {
                try
                {
                    FileLogService.LogInfo("RegistryGameScanner", "开始扫描", "读取注册表已安装程序");
                    var entries = ReadInstalledPrograms();

                    for (int i = 0; i < entries.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        var (displayName, installLocation) = entries[i];
                        // Current is 1-based; for example, the third of 120 entries reports
                        // Current 3, Total 120.
                        RaiseProgressChanged(new ScanProgressEventArgs
                        {
                            Current = i + 1,
                            Total = entries.Count,
                            Status = "扫描中",
                            CurrentItem = displayName
                        });

                        ScanInstallLocation(displayName, installLocation, token);
                    }

                    FileLogService.LogInfo("RegistryGameScanner", "扫描完成", $"游戏: {GetGameCount()} | 映射: {GetMappingCount()}");
                    RaiseScanCompleted(new ScanCompletedEventArgs
                    {
                        Success = true,
                        TotalGames = GetGameCount(),
                        TotalMappings = GetMappingCount()
                    });
                }
                catch (OperationCanceledException)
                {
                    // 已释放，不再发送事件
                }
                catch (Exception ex)
                {
                    FileLogService.LogError("RegistryGameScanner", "扫描失败", ex.Message);
                    // Any other failure, for example from reading the registry, ends the whole
                    // scan. It reports Success false with the message; the counts stay 0.
                    RaiseScanCompleted(new ScanCompletedEventArgs { Success = false, ErrorMessage = ex.Message });
                }
            });
        }

        /// <summary>
        /// 读取本机（64 位和 32 位视图）及当前用户的卸载项，只取有名称且安装目录存在的项
        /// </summary>
        private List<(string DisplayName, string InstallLocation)> ReadInstalledPrograms()
        {
            var entries = new List<(string, string)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both LocalMachine views are read so that programs registered by 32-bit and 64-bit
            // installers are both found.
            var roots = new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Default)
            };

            foreach (var (hive, view) in roots)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstallKey = baseKey.OpenSubKey(UninstallKeyPath))
                {
                    if (uninstallKey == null)
                        continue;

                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (var entryKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // The "as string" casts turn values of other registry types into null,
                            // so such entries are skipped along with entries that lack a name or
                            // folder.
                            var displayName = entryKey?.GetValue("DisplayName") as string;
                            var installLocation = entryKey?.GetValue("InstallLocation") as string;
                            if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
                                continue;

                            // 32 位系统上两个视图相同，去掉重复项
                            if (seen.Add(displayName + "|" + installLocation))
                                entries.Add((displayName, installLocation));
                        }
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// 在安装目录下查找与 NVIDIA 配置文件匹配的可执行文件
        /// </summary>
        private void ScanInstallLocation(string displayName, string installLocation, CancellationToken token)
        {
            var matchedFiles = new List<string>();
            string matchedProfile = null;

            try
            {
                // IgnoreInaccessible skips folders that deny access instead of throwing. These
                // options also leave out hidden and system files by default.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                // Enumeration is lazy, so errors can surface midway through the loop; files
                // matched before the error are kept.
                foreach (var exePath in Directory.EnumerateFiles(installLocation, "*.exe", options))
                {
                    token.ThrowIfCancellationRequested();
                    // Only the file name is compared against profiles, so the same exe name in any
                    // subfolder matches.
                    var profile = _nvidiaProfileService?.FindBuiltinProfileForExecutable(Path.GetFileName(exePath));
                    if (string.IsNullOrEmpty(profile))
                        continue;

                    matchedFiles.Add(exePath);
                    // The first matching profile names the game; later executables still count as
                    // matches even if their profile differs.
                    matchedProfile = matchedProfile ?? profile;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it stops the whole scan instead of being logged
                // as a skipped folder.
                throw;
            }
            catch (Exception ex)
            {
                // 无法读取的目录跳过
                FileLogService.LogWarning("RegistryGameScanner", "跳过目录", $"{installLocation} | {ex.Message}");
            }

            // A program with no matching executable is not recorded at all.
            if (matchedFiles.Count == 0)
                return;

            var game = new GameEntry
            {
                DisplayName = displayName,
                InstallLocation = installLocation,
                ExecutableFiles = matchedFiles,
                MatchedProfile = matchedProfile,
                FoundTime = DateTime.Now
            };

            lock (_lockObject)
            {
                _games.Add(game);
                foreach (var exePath in matchedFiles)
                {
                    // The key is the file name without .exe. If two installed programs both
                    // contain game.exe, the later-scanned one wins the mapping, while both stay in
                    // _games.
                    _processToGame[NormalizeProcessName(Path.GetFileName(exePath))] = game;
                }
            }

            // Logging happens after the lock is released, so the lock is held only for the list
            // and map updates.
            FileLogService.LogGameDetection("注册表发现游戏", displayName, string.Join(", ", matchedFiles.Select(Path.GetFileName)), $"配置文件: {matchedProfile}");
        }

        public int GetGameCount()
        {
            lock (_lockObject)
            {
                return _games.Count;
            }
        }

        public int GetMappingCount()
        {
            lock (_lockObject)
            {
                return _processToGame.Count;
            }
        }

        /// <summary>
        /// 获取最近发现的游戏（最新的在前）
        /// </summary>
        public List<GameEntry> GetRecentGames(int count)
        {
            lock (_lockObject)
            {
                // A snapshot list is returned, but its GameEntry objects are the live ones. A
                // count of zero or less gives an empty list.
                return _games.OrderByDescending(g => g.FoundTime).Take(count).ToList();
            }
        }

        public bool IsKnownGameProcess(string processName)
        {
            return GetGameInfoForProcess(processName) != null;
        }

        public GameEntry GetGameInfoForProcess(string processName)
        {
            // Null or empty names return null, so IsKnownGameProcess is false for them.
            if (string.IsNullOrEmpty(processName))
                return null;

            lock (_lockObject)
            {
                // "Game.EXE", "game.exe" and "GAME" all find the entry stored for game.exe.
                return _processToGame.TryGetValue(NormalizeProcessName(processName), out var game) ? game : null;
            }
        }

        private static string NormalizeProcessName(string processName)
        {
            // Only one trailing ".exe" is removed, in any case; "Game.EXE" becomes "Game", while a
            // name without the suffix is returned unchanged.
            return processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? processName.Substring(0, processName.Length - 4)
                : processName;
        }

        private void RaiseProgressChanged(ScanProgressEventArgs e)
        {
            // The flag is checked at raise time, so an event that a handler is already receiving
            // is not interrupted.
            if (!_disposed)
                ProgressChanged?.Invoke(this, e);
        }

        private void RaiseScanCompleted(ScanCompletedEventArgs e)
        {
            if (!_disposed)
                ScanCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// 释放资源：停止正在进行的扫描，之后不再发送事件
        /// </summary>
        public void Dispose()
        {
            // The flag is set before Cancel, so no event is raised after Dispose even if the scan
            // has not yet reached a cancellation check.
            _disposed = true;
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// 注册表中发现的游戏
        /// </summary>
        public class GameEntry
        {
            public string DisplayName { get; set; }
            public string InstallLocation { get; set; }
            /// <summary>
            /// Full paths of every matching executable under InstallLocation, in enumeration order.
            /// </summary>
            public List<string> ExecutableFiles { get; set; } = new List<string>();
            /// <summary>
            /// Name of the first profile matched during the folder walk.
            /// </summary>
            public string MatchedProfile { get; set; }
            /// <summary>
            /// Local time at which the scan recorded the entry; GetRecentGames sorts by it.
            /// </summary>
            public DateTime FoundTime { get; set; }
        }

        public class ScanProgressEventArgs : EventArgs
        {
            public int Current { get; set; }
            public int Total { get; set; }
            public string Status { get; set; }
            public string CurrentItem { get; set; }
        }

        public class ScanCompletedEventArgs : EventArgs
        {
            /// <summary>
            /// On failure the counts are 0 and ErrorMessage holds the exception message; on success
            /// ErrorMessage is null.
            /// </summary>
            public bool Success { get; set; }
            public int TotalGames { get; set; }
            public int TotalMappings { get; set; }
            public string ErrorMessage { get; set; }
        }
    }
}
