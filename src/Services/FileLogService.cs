/*
 * Provides a static, append-only text log kept in one file beside the application. The static
 * constructor fixes the path, rotates an oversized file once and writes a startup line, so the
 * first use of any member triggers that setup. Each public helper only picks a level tag, a
 * component name and an optional prefix for the details, then hands off to WriteLog. WriteLog
 * formats one line and appends it under a shared lock, and swallows write failures instead of
 * passing them to callers.
 */
using System;
using System.IO;

namespace FrameTuning.Services
{
    /// <summary>
    /// 本地文件日志服务，用于调试和记录应用程序活动
    /// </summary>
    public class FileLogService
    {
        /// <summary>
        /// Static, so one lock serializes appends from every thread in this process; it does not
        /// coordinate with other processes writing the same file.
        /// </summary>
        private static readonly object _lockObject = new object();
        private static string _logFilePath;
        /// <summary>
        /// Field initializers run before the static constructor body, so this is already true when
        /// the startup line is written; WriteLog reads it without the lock.
        /// </summary>
        private static bool _isEnabled = true;

        static FileLogService()
        {
            // Uses the application's base directory, not the current working directory. Rotation
            // runs before the startup WriteLog, so after a rotation the startup line opens a fresh
            // file.
            _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrameTuning_Debug.log");
            
            // 清理旧日志（保留最近的文件）
            CleanupOldLogs();
            
            // 写入启动日志
            WriteLog("INFO", "FrameTuning", "应用程序启动", $"日志系统已初始化");
        }

        /// <summary>
        /// 启用或禁用文件日志
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            _isEnabled = enabled;
            // The flag is set before logging, so disabling suppresses this very notice while
            // enabling writes it.
            WriteLog("INFO", "FileLogService", "日志状态变更", $"日志记录已{(enabled ? "启用" : "禁用")}");
        }

        /// <summary>
        /// 记录信息日志
        /// </summary>
        public static void LogInfo(string component, string action, string details = "")
        {
            WriteLog("INFO", component, action, details);
        }

        /// <summary>
        /// 记录警告日志
        /// </summary>
        public static void LogWarning(string component, string action, string details = "")
        {
            WriteLog("WARN", component, action, details);
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        public static void LogError(string component, string action, string details = "")
        {
            WriteLog("ERROR", component, action, details);
        }

        /// <summary>
        /// 记录游戏检测相关日志
        /// </summary>
        public static void LogGameDetection(string action, string gameName, string processName, string details = "")
        {
            // Example: game "X", process "x.exe" and empty details give "游戏: X | 进程: x.exe | "
            // with a trailing separator; LogProfile and LogHotkey build their prefixes the same
            // way.
            var message = $"游戏: {gameName} | 进程: {processName} | {details}";
            WriteLog("GAME", "GameDetection", action, message);
        }

        /// <summary>
        /// 记录覆盖层相关日志
        /// </summary>
        public static void LogOverlay(string action, string details = "")
        {
            WriteLog("OVERLAY", "GameOverlay", action, details);
        }

        /// <summary>
        /// 记录配置相关日志
        /// </summary>
        public static void LogProfile(string action, string profileName, string details = "")
        {
            var message = $"配置文件: {profileName} | {details}";
            WriteLog("PROFILE", "NvidiaProfile", action, message);
        }

        /// <summary>
        /// 记录热键相关日志
        /// </summary>
        public static void LogHotkey(string action, string hotkey, string details = "")
        {
            var message = $"热键: {hotkey} | {details}";
            WriteLog("HOTKEY", "GlobalHotkey", action, message);
        }

        /// <summary>
        /// 写入日志到文件
        /// </summary>
        private static void WriteLog(string level, string component, string action, string details)
        {
            // Checked before taking the lock, so a disabled logger does no locking or formatting.
            if (!_isEnabled)
                return;

            try
            {
                lock (_lockObject)
                {
                    // Local time with milliseconds, taken inside the lock so lines reach the file
                    // in timestamp order.
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Padded to at least three digits: thread 7 becomes T007, while 1234 stays
                    // T1234.
                    var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(3, '0');
                    
                    // PadRight(7) aligns the level column: "INFO" becomes "INFO   ", and the
                    // seven-letter OVERLAY and PROFILE fill it exactly. A full line reads
                    // [yyyy-MM-dd HH:mm:ss.fff] [GAME   ] [T012] [GameDetection] action - details.
                    var logEntry = $"[{timestamp}] [{level.PadRight(7)}] [T{threadId}] [{component}] {action}";
                    
                    if (!string.IsNullOrEmpty(details))
                    {
                        logEntry += $" - {details}";
                    }

                    // AppendAllText opens, appends and closes the file on every call, creating it
                    // if absent; any IO error is dropped by the catch below.
                    File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // 静默处理日志写入失败
            }
        }

        /// <summary>
        /// 清理旧日志文件
        /// </summary>
        private static void CleanupOldLogs()
        {
            try
            {
                // Called only from the static constructor, so the size check happens once per
                // process start and the file can grow past the limit during a run.
                if (File.Exists(_logFilePath))
                {
                    var fileInfo = new FileInfo(_logFilePath);
                    // 如果日志文件超过10MB，备份并重新开始
                    if (fileInfo.Length > 10 * 1024 * 1024)
                    {
                        // The limit 10 * 1024 * 1024 is 10,485,760 bytes. The backup keeps the
                        // directory and gets a name like
                        // FrameTuning_Debug_backup_yyyyMMdd_HHmmss.log.
                        var backupPath = _logFilePath.Replace(".log", $"_backup_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                        // After the move nothing is left at the old path, so the next WriteLog
                        // starts a new file; a failed move is ignored and appending continues to
                        // the large file.
                        File.Move(_logFilePath, backupPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        public static string GetLogFilePath()
        {
            return _logFilePath;
        }

        /// <summary>
        /// 写入分隔线
        /// </summary>
        public static void WriteSeparator(string title = "")
        {
            // Eighty '=' characters; with a title the output is three lines (rule, title, rule),
            // otherwise a single rule.
            var separator = new string('=', 80);
            if (!string.IsNullOrEmpty(title))
            {
                WriteLog("INFO", "System", "分隔线", $"{separator}");
                WriteLog("INFO", "System", "事件", title);
                WriteLog("INFO", "System", "分隔线", $"{separator}");
            }
            else
            {
                WriteLog("INFO", "System", "分隔线", separator);
            }
        }

        /// <summary>
        /// 记录系统信息
        /// </summary>
        public static void LogSystemInfo()
        {
            try
            {
                // Produces a titled block: the three-line opening separator, five System lines,
                // then one closing rule.
                WriteSeparator("系统信息");
                LogInfo("System", "操作系统", Environment.OSVersion.ToString());
                LogInfo("System", "CLR版本", Environment.Version.ToString());
                LogInfo("System", "处理器数量", Environment.ProcessorCount.ToString());
                LogInfo("System", "工作目录", Environment.CurrentDirectory);
                LogInfo("System", "应用程序目录", AppDomain.CurrentDomain.BaseDirectory);
                WriteSeparator();
            }
            catch (Exception ex)
            {
                LogError("System", "记录系统信息失败", ex.Message);
            }
        }
    }
}
