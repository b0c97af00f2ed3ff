/*
 * Reads and writes frame-generation settings in the graphics driver's per-application profiles and
 * maps executables to the profiles that list them. Driver access goes through settings, scanner
 * and meta services taken from DrsServiceLocator in the constructor, plus a profile helper; the
 * class's own mutable state is an executable-to-profile dictionary, a built flag and the lock
 * guarding both. ApplyFrameTuningConfig is the main write path: it makes sure the profile exists,
 * creating it and attaching the executable through escalating retries, stores three DWORD settings
 * and then rereads them. Game lookups ask the scanner live, while InitializeCache or
 * InitializeCacheAsync fill the dictionary once from a text export of all profiles, or by
 * enumerating profiles when the export fails. Queries turn driver errors into false, null or empty
 * results, while the create, write, add and delete paths let them propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using nspector.Common;
using nspector.Native.NVAPI2;

namespace FrameTuning.Services
{
    /// <summary>
    /// NVIDIA 驱动配置文件服务 - 直接集成 nvidiaProfileInspector 功能
    /// </summary>
    public class NvidiaProfileService
    {
        // DLSS 帧生成开关设置ID
        private const uint DlssFrameGenerationEnabledSettingId = 0x10E41E03;
        // DLSS 帧生成倍数设置ID
        private const uint DlssFrameGenerationMultiFrameCountSettingId = 0x104D6667;
        // 丝滑移动设置ID
        private const uint SmoothMotionSettingId = 0xB0D384C0;

        private readonly DrsSettingsMetaService _meta;
        /// <summary>
        /// Settings service behind every profile read, write, create, delete and application add in
        /// this class.
        /// </summary>
        private readonly DrsSettingsService _drs;
        /// <summary>
        /// Answers which profiles list a given application; FindBuiltinProfileForExecutable asks it
        /// once per search pattern.
        /// </summary>
        private readonly DrsScannerService _scanner;
        /// <summary>
        /// Supplies the profile information whose isPredefined flag IsProfilePredefined reads.
        /// </summary>
        private readonly NvidiaProfileHelper _helper;
        /// <summary>
        /// Set once a build attempt finishes, on success or on failure, so later InitializeCache or
        /// InitializeCacheAsync calls skip the build; read and written only under _cacheLock.
        /// </summary>
        private bool _cacheBuilt = false;
        /// <summary>
        /// Maps every search pattern of an executable to the first profile found listing it; keys
        /// ignore case, so "Game.exe" and "GAME.EXE" share one slot. Only the two build methods
        /// fill it.
        /// </summary>
        private readonly Dictionary<string, string> _executableToProfileCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both cache fields. C# locks are re-entrant, so the build methods can take it
        /// again while InitializeCache or InitializeCacheAsync already holds it.
        /// </summary>
        private readonly object _cacheLock = new object();
        
        public NvidiaProfileService()
        {
            try
            {
                // 通过适配器层使用单例 SettingService
                _meta = DrsServiceLocator.MetaService;
                _drs = DrsServiceLocator.SettingService;
                _scanner = DrsServiceLocator.ScannerService;
                _helper = new NvidiaProfileHelper();
                // A service the locator has not set up aborts construction with
                // InvalidOperationException, so any instance that exists holds all three services.
                if (_meta == null) throw new InvalidOperationException("DrsSettingsMetaService 未初始化");
                if (_drs == null) throw new InvalidOperationException("DrsSettingsService 未初始化");
                if (_scanner == null) throw new InvalidOperationException("DrsScannerService 未初始化");
                
                // 不立即构建缓存，将在后台异步构建
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 异步初始化缓存 - 在后台线程构建完整的可执行文件缓存
        /// </summary>
        public async Task InitializeCacheAsync()
        {
            try
            {
                // The build runs on a thread-pool thread and the awaiting caller resumes once it
                // ends; any exception that escapes is swallowed here.
                await Task.Run(() =>
                {
                    // Shares _cacheLock with InitializeCache, so concurrent callers build once: a
                    // second caller waits for the lock, then sees _cacheBuilt set and returns.
                    lock (_cacheLock)
                    {
                        if (!_cacheBuilt)
                        {
                            BuildExecutableToProfileCache();
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 同步初始化缓存（保持向后兼容）
        /// </summary>
        public void InitializeCache()
        {
            try
            {
                // Builds on the caller's thread while holding the lock; export and parse may take
                // a while, and IsCacheBuilt and GetCacheStats block until they finish.
                lock (_cacheLock)
                {
                    if (!_cacheBuilt)
                    {
                        BuildExecutableToProfileCache();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 检查配置文件是否存在
        /// </summary>
        public bool ProfileExists(string profileName)
        {
            try
            {
                // GetProfileNames also reports the base profile's name through this reference;
                // only the returned list matters here.
                string baseProfileName = "";
                var profiles = _drs.GetProfileNames(ref baseProfileName);
                // The match ignores case, so "MyGame" finds a profile named "mygame". Any driver
                // error reports the profile as missing, which CreateProfile,
                // ApplyFrameTuningConfig and GetOrCreateGameProfile treat as a reason to create
                // it.
                return profiles.Any(p => p.Equals(profileName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 创建或获取运行时游戏配置文件
        /// </summary>
        public void CreateProfile(string profileName, string executableName)
        {
            try
            {
                
                // An existing profile is never recreated; it only gets the executable attached
                // when it lists no applications yet, so a profile already bound to other programs
                // is left as it is.
                if (ProfileExists(profileName))
                {
                    
                    // 检查是否已关联应用程序
                    var existingApps = GetProfileApplications(profileName);
                    if (existingApps.Count == 0 && !string.IsNullOrEmpty(executableName))
                    {
                        
                        // 使用多种方法尝试添加应用程序
                        TryAddApplicationWithMultipleMethods(profileName, executableName);
                        
                    }
                    return;
                }
                
                // 首先创建配置文件
                if (string.IsNullOrEmpty(executableName))
                {
                    // A null or empty executable creates the profile with null as its application,
                    // and the attach step below is then skipped.
                    _drs.CreateProfile(profileName, null);
                }
                else
                {
                    _drs.CreateProfile(profileName, executableName);
                }
                
                // 验证配置文件是否成功创建了应用程序关联
                var profileApps = GetProfileApplications(profileName);
                if (profileApps.Count == 0 && !string.IsNullOrEmpty(executableName))
                {
                    
                    // 使用多种方法尝试添加应用程序
                    TryAddApplicationWithMultipleMethods(profileName, executableName);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 读取帧生成相关配置
        /// </summary>
        public FrameTuningConfig ReadProfileConfig(string profileName)
        {
            try
            {
                // Starts from the defaults, multi-frame count 1 and both switches off; each
                // setting is read in its own try, so one unreadable setting keeps its default
                // without losing the others.
                var config = new FrameTuningConfig();
                
                // 读取 DLSS 帧生成开关
                try 
                {
                    uint dlssFGValue = _drs.GetDwordValueFromProfile(profileName, DlssFrameGenerationEnabledSettingId, true, false);
                    // Only a stored value of exactly 1 counts as on; 0 or any other value reads as
                    // off.
                    config.DlssFrameGenerationEnabled = dlssFGValue == 1;
                }
                catch (Exception)
                {
                }
                
                // 读取 DLSS 帧生成倍数（DLSS FG Override）
                try 
                {
                    uint multiFrameValue = _drs.GetDwordValueFromProfile(profileName, DlssFrameGenerationMultiFrameCountSettingId, true, false);
                    // Stored raw with no clamping, so a read can return values such as 0 or 1 that
                    // WriteProfileConfig would never store.
                    config.DlssFrameGenerationMultiFrameCount = multiFrameValue;
                }
                catch (Exception)
                {
                }
                
                // 读取丝滑移动状态
                try 
                {
                    uint smoothMotionValue = _drs.GetDwordValueFromProfile(profileName, SmoothMotionSettingId, true, false);
                    config.SmoothMotionEnabled = smoothMotionValue == 1;
                }
                catch (Exception)
                {
                }
                
                // 读取关联的游戏应用
                try
                {
                    // The same list GetProfileApplications builds, keyed by the text before the
                    // first '|'.
                    config.Applications = GetProfileApplications(profileName);
                }
                catch (Exception)
                {
                    config.Applications = new Dictionary<string, string>();
                }
                
                return config;
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 写入帧生成相关配置 - 直接使用硬编码的设置ID
        /// </summary>
        public void WriteProfileConfig(string profileName, FrameTuningConfig config)
        {
            try
            {
                // 使用硬编码的设置ID而不是依赖元数据
                var settings = new List<KeyValuePair<uint, string>>();
                
                // 设置 DLSS 帧生成开关
                uint dlssFGValue = config.DlssFrameGenerationEnabled ? 1u : 0u;
                // Values go to the driver as eight-digit hex strings: true becomes "0x00000001",
                // false "0x00000000".
                settings.Add(new KeyValuePair<uint, string>(DlssFrameGenerationEnabledSettingId, $"0x{dlssFGValue:X8}"));
                
                // 设置DLSS帧生成倍数（DLSS FG Override）
                uint multiFrameValue = config.DlssFrameGenerationMultiFrameCount;
                // 限制在允许的范围内 (2=2x, 3=3x)
                if (multiFrameValue < 2) multiFrameValue = 2;
                if (multiFrameValue > 3) multiFrameValue = 3;
                // After clamping, a requested 1 (the config default) is written as "0x00000002", 3
                // as "0x00000003" and 5 as "0x00000003", so the stored count lies in 2..3 even
                // when frame generation is switched off.
                settings.Add(new KeyValuePair<uint, string>(DlssFrameGenerationMultiFrameCountSettingId, $"0x{multiFrameValue:X8}"));
                
                // 设置丝滑移动开关 - 与 DLSS 帧生成逻辑相同
                // 当帧生成开启时，丝滑移动也应该开启；当帧生成关闭时，丝滑移动也应该关闭
                config.SmoothMotionEnabled = config.DlssFrameGenerationEnabled; // 强制同步状态
                
                // The sync line above changes the caller's own config object, so after this call
                // its SmoothMotionEnabled equals DlssFrameGenerationEnabled whatever it held
                // before.
                uint smoothMotionValue = config.SmoothMotionEnabled ? 1u : 0u;
                settings.Add(new KeyValuePair<uint, string>(SmoothMotionSettingId, $"0x{smoothMotionValue:X8}"));
                
                // All three settings are stored in one call, only after every value has been
                // clamped or synced.
                _drs.StoreSettingsToProfile(profileName, settings);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 应用帧生成调优配置
        /// </summary>
        public void ApplyFrameTuningConfig(string profileName, string executableName, FrameTuningConfig config)
        {
            // Steps run in a fixed order: create if missing, write the three settings, then reread
            // them; the reread pauses 200 ms, so a successful call blocks for about 200 ms, or
            // about 300 ms when the profile had to be created.
            try
            {
                // 1. 确保配置文件存在
                if (!ProfileExists(profileName))
                {
                    // Creation also attaches executableName when one is given; the 100 ms pause
                    // before writing is taken only on this path, not when the profile already
                    // existed.
                    CreateProfile(profileName, executableName);
                    System.Threading.Thread.Sleep(100); // 等待配置文件创建
                }
                
                // 2. 写入配置
                WriteProfileConfig(profileName, config);
                
                // 3. 强制刷新 - 重新读取确认设置生效
                ForceRefreshProfile(profileName);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 获取配置文件关联的应用程序
        /// </summary>
        public Dictionary<string, string> GetProfileApplications(string profileName)
        {
            try
            {
                // Filled by reference by GetSettingsForProfile; only the pairs in this dictionary
                // are read here and reported as applications.
                var allSettings = new Dictionary<string, string>();
                
                // 获取配置文件的所有设置
                _drs.GetSettingsForProfile(profileName, SettingViewMode.Normal, ref allSettings);
                
                // 应用程序名称可能被分割成多个变体
                var result = new Dictionary<string, string>();
                
                foreach (var kvp in allSettings)
                {
                    string originalAppKey = kvp.Key;
                    
                    try
                    {
                        // 应用程序名称可能包含多个变体（以|分隔）
                        string[] variants = originalAppKey.Split('|');
                        
                        // The kept key is the text before the first '|', e.g. "game.exe|launcher"
                        // becomes "game.exe", and a key with no '|' stays whole. Keys sharing that
                        // first part collapse into one entry, the later value overwriting the
                        // earlier.
                        if (variants.Length >= 1)
                        {
                            // 使用第一个变体作为主键
                            string primaryKey = variants[0];
                            
                            // 添加主键到结果中
                            result[primaryKey] = kvp.Value;
                        }
                        else
                        {
                            // 如果没有分割符，直接使用原始键
                            result[originalAppKey] = kvp.Value;
                        }
                    }
                    catch (Exception)
                    {
                        // 如果分割失败，保留原始键值对
                        result[originalAppKey] = kvp.Value;
                    }
                }
                
                return result;
            }
            catch (Exception)
            {
                // Any failure yields an empty dictionary, which every caller in this class reads
                // as "no applications attached".
                return new Dictionary<string, string>();
            }
        }
        
        /// <summary>
        /// 添加应用程序到配置文件
        /// </summary>
        public void AddApplicationToProfile(string profileName, string executableName)
        {
            try
            {
                
                // 确保配置文件存在
                if (!ProfileExists(profileName))
                {
                    // Existence is checked before the name, so a missing profile reports
                    // InvalidOperationException even when executableName is also empty.
                    throw new InvalidOperationException($"配置文件 {profileName} 不存在");
                }
                
                // 验证可执行文件名称
                if (string.IsNullOrEmpty(executableName))
                {
                    throw new ArgumentException("应用程序名称不能为空");
                }
                
                
                // 调用DRS服务添加应用程序
                _drs.AddApplication(profileName, executableName);
                
                // 验证应用程序是否成功添加
                GetProfileApplications(profileName);
                
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 完整路径版本：用户配置文件也添加完整路径 + 文件名
        /// </summary>
        public void AddApplicationToProfileWithFullPath(string profileName, string executableName, string fullPath, string userFriendlyName = null)
        {
            // Passes executableName straight to AddApplication with neither the existence check
            // nor the empty-name check of AddApplicationToProfile; driver errors propagate.
            try
            {
                // 用户配置文件总是使用原有的文件名，不修改
                _drs.AddApplication(profileName, executableName);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 检查是否支持帧生成功能（真实硬件检测）
        /// </summary>
        public bool IsFrameGenerationSupported()
        {
            try
            {
                
                // 直接尝试读取帧生成设置来测试支持性
                var baseProfile = "Base Profile";
                
                // 尝试读取帧生成设置
                _drs.GetDwordValueFromProfile(baseProfile, DlssFrameGenerationEnabledSettingId, true, false);
                
                // Support is inferred only from the read on the profile named "Base Profile"
                // completing without an exception; the value read plays no part.
                return true;
            }
            catch (Exception)
            {
                
                // 如果读取失败，说明可能不支持帧生成功能
                return false;
            }
        }
        
        /// <summary>
        /// 获取GPU兼容性信息
        /// </summary>
        public string GetGpuCompatibilityMessage()
        {
            try
            {
                // A version above zero is shown with two decimals (format F2); zero or less yields
                // the message listing possible causes.
                var driverVersion = _drs.DriverVersion;
                if (driverVersion > 0)
                {
                    return $"检测到 NVIDIA 驱动版本: {driverVersion:F2}\n" +
                           "正在检查帧生成功能支持...";
                }
                else
                {
                    return "无法获取 NVIDIA 驱动版本信息\n" +
                           "可能的原因：\n" +
                           "• 未安装 NVIDIA 驱动\n" +
                           "• 驱动版本过旧\n" +
                           "• 系统中没有 NVIDIA 显卡";
                }
            }
            catch (Exception ex)
            {
                // Errors never propagate from here; the exception's message is embedded in the
                // returned text instead.
                return $"GPU 兼容性检查失败: {ex.Message}";
            }
        }
        
        /// <summary>
        /// 使用多种方法尝试添加应用程序到配置文件
        /// </summary>
        private bool TryAddApplicationWithMultipleMethods(string profileName, string executableName)
        {
            // 如果是完整路径，优先尝试完整路径
            if (Path.IsPathRooted(executableName) && File.Exists(executableName))
            {
                // A rooted path naming an existing file is first added whole, then as its bare
                // file name, e.g. "C:\Games\Game.exe" then "Game.exe"; a path to a missing file
                // takes the else branch as raw text. Each step counts as success when the profile
                // lists any application at all, not necessarily the one just added.
                try
                {
                    AddApplicationToProfile(profileName, executableName);
                    var apps = GetProfileApplications(profileName);
                    if (apps.Count > 0) return true;
                }
                catch (Exception)
                {
                }
                
                // 如果完整路径失败，尝试只添加 exe 文件名
                try
                {
                    string justExeName = Path.GetFileName(executableName);
                    AddApplicationToProfile(profileName, justExeName);
                    var apps = GetProfileApplications(profileName);
                    if (apps.Count > 0) return true;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // 如果不是完整路径，直接尝试原始文件名
                try
                {
                    AddApplicationToProfile(profileName, executableName);
                    var apps = GetProfileApplications(profileName);
                    if (apps.Count > 0) return true;
                }
                catch (Exception)
                {
                }
            }
            
            // 如果原始方法失败，尝试其他变体
            var variations = new List<string>();
            
            // 如果是 exe 文件，尝试不同的变体
            if (executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // 尝试移除 .exe 后缀
                variations.Add(executableName.Substring(0, executableName.Length - 4));
            }
            else
            {
                // 如果没有 .exe 后缀，添加 .exe
                variations.Add(executableName + ".exe");
            }
            
            // 尝试大小写变体
            variations.Add(executableName.ToLowerInvariant());
            // For "Game.exe" the variations are "Game", "game.exe" and "GAME.EXE"; for "game" they
            // are "game.exe", "game" and "GAME". executableName must be non-null, since these
            // calls run outside any try; both callers check for empty first.
            variations.Add(executableName.ToUpperInvariant());
            
            foreach (var variation in variations)
            {
                // This comparison respects case, so in the "game" example the lower-case copy
                // equals the original and is skipped, while "GAME" is still tried.
                if (variation == executableName) continue; // 跳过相同的变体
                
                try
                {
                    AddApplicationToProfile(profileName, variation);
                    var apps = GetProfileApplications(profileName);
                    if (apps.Count > 0) return true;
                }
                catch (Exception)
                {
                }
            }
            
            // 最后尝试重新创建配置文件并添加
            try
            {
                // Deleting drops every setting already stored on the profile, not just its
                // applications, so only a profile that holds no settings of its own is
                // recreated. This step is reached only after all the add attempts above have
                // left the profile with no applications.
                var profileApps = new Dictionary<string, string>();
                if (!_drs.GetSettingsForProfile(profileName, SettingViewMode.Normal, ref profileApps)
                    .Any(s => s.State == SettingState.UserdefinedSetting || s.State == SettingState.NvidiaSetting))
                {
                    _drs.DeleteProfile(profileName);
                    // Pauses 100 ms between deletion and re-creation, as ApplyFrameTuningConfig
                    // does after creating a profile; this CreateProfile is the settings service's,
                    // which attaches executableName directly.
                    Thread.Sleep(100);
                    _drs.CreateProfile(profileName, executableName);
                }
                
                // Runs whether or not the profile was recreated, so a profile kept because it
                // holds settings gets one more check before the final retries.
                var apps = GetProfileApplications(profileName);
                if (apps.Count > 0) return true;
            }
            catch (Exception)
            {
            }
            
            // 终极方法：直接使用 DRS API 强制添加
            try
            {
                
                // 尝试多次添加
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // Three raw AddApplication calls, 50 ms apart, that skip
                        // AddApplicationToProfile's checks and pass the name unchanged; false is
                        // returned only after all three leave the profile with no applications.
                        _drs.AddApplication(profileName, executableName);
                        Thread.Sleep(50);
                        
                        var apps = GetProfileApplications(profileName);
                        if (apps.Count > 0)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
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
        /// 强制刷新配置文件
        /// </summary>
        private void ForceRefreshProfile(string profileName)
        {
            // Rereads all three settings and the application list through ReadProfileConfig, then
            // pauses 200 ms; any error is swallowed, so ApplyFrameTuningConfig cannot fail at this
            // step.
            try
            {
                // 重新读取配置确认设置生效
                ReadProfileConfig(profileName);
                
                // 等待DLL重新检测（200ms延迟）
                Thread.Sleep(200);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 删除配置文件
        /// </summary>
        public void DeleteProfile(string profileName)
        {
            try
            {
                
                // Deleting a missing profile returns quietly rather than failing; because
                // ProfileExists also answers false on a driver error, that case returns quietly
                // too.
                if (!ProfileExists(profileName))
                {
                    return;
                }
                
                // 执行删除操作（Driver会自动保存）
                _drs.DeleteProfile(profileName);
                
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 获取所有配置文件名称
        /// </summary>
        public List<string> GetProfileNames(ref string baseProfileName)
        {
            try
            {
                // On error the result is an empty list, so the callers that walk all profiles find
                // nothing to iterate.
                return _drs.GetProfileNames(ref baseProfileName);
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
        
        /// <summary>
        /// 检查配置文件是否是内建配置文件（NVIDIA预定义）
        /// </summary>
        public bool IsProfilePredefined(string profileName)
        {
            try
            {
                if (string.IsNullOrEmpty(profileName))
                {
                    return false;
                }

                // 使用NvidiaProfileHelper检查配置文件信息
                var profileInfo = _helper.GetProfileInformation(profileName);
                // No information for the name counts as user-created without trying the heuristic;
                // only an exception takes the heuristic route.
                if (!profileInfo.HasValue)
                {
                    return false;
                }

                // isPredefined字段：1表示内建配置文件，0表示用户自定义配置文件
                return profileInfo.Value.isPredefined == 1;
            }
            catch (Exception)
            {
                // 如果检查失败，尝试通过其他方法判断
                return IsProfilePredefinedHeuristic(profileName);
            }
        }
        
        /// <summary>
        /// 检查配置文件是否被修改过
        /// </summary>
        public bool IsProfileModified(string profileName)
        {
            try
            {
                if (string.IsNullOrEmpty(profileName))
                {
                    return false;
                }

                // Every profile not reported as predefined counts as modified, including one whose
                // predefined check fell back to the heuristic and came out false.
                if (!IsProfilePredefined(profileName))
                {
                    // 用户创建的配置文件视为"已修改"
                    return true;
                }

                // 对于内建配置文件，检查是否有实际的设置修改
                var allSettings = new Dictionary<string, string>();
                // Unlike GetProfileApplications, this uses the returned list of settings, each
                // carrying a State.
                var settings = _drs.GetSettingsForProfile(profileName, SettingViewMode.Normal, ref allSettings);
                
                // 检查是否有非默认的设置值
                int modifiedSettingsCount = 0;
                
                // Only UserdefinedSetting counts; settings in the NvidiaSetting state or any other
                // leave a built-in profile unmodified.
                foreach (var setting in settings)
                {
                    // 检查设置状态是否为用户修改过的状态
                    if (setting.State == SettingState.UserdefinedSetting)
                    {
                        modifiedSettingsCount++;
                    }
                }
                
                return modifiedSettingsCount > 0;
            }
            catch (Exception)
            {
                // 检查失败时，保守地认为没有修改
                return false;
            }
        }
        
        /// <summary>
        /// 获取配置文件的详细状态信息
        /// </summary>
        public ProfileStatusInfo GetProfileStatus(string profileName)
        {
            try
            {
                // Starts with every flag false and no applications, so a missing profile is
                // returned as this object untouched.
                var statusInfo = new ProfileStatusInfo
                {
                    ProfileName = profileName,
                    Exists = ProfileExists(profileName),
                    IsPredefined = false,
                    IsModified = false,
                    Applications = new Dictionary<string, string>()
                };

                if (!statusInfo.Exists)
                {
                    return statusInfo;
                }

                // 检查是否是内建配置文件
                statusInfo.IsPredefined = IsProfilePredefined(profileName);
                
                // 检查是否被修改
                statusInfo.IsModified = IsProfileModified(profileName);
                
                // 获取应用程序列表
                statusInfo.Applications = GetProfileApplications(profileName);
                
                
                // IsProfileModified calls IsProfilePredefined again itself, so the predefined
                // lookup runs twice for each status query.
                return statusInfo;
            }
            catch (Exception)
            {
                // Any failure reports the profile as not existing, even when the existence check
                // had already succeeded before the error.
                return new ProfileStatusInfo
                {
                    ProfileName = profileName,
                    Exists = false,
                    IsPredefined = false,
                    IsModified = false,
                    Applications = new Dictionary<string, string>()
                };
            }
        }

        /// <summary>
        /// 基于启发式方法判断配置文件是否为内建配置文件
        /// </summary>
        private bool IsProfilePredefinedHeuristic(string profileName)
        {
            // Name rules come first: "Base Profile" and "Global Profile" ignoring case, or any
            // name containing "_GLOBAL_DRIVER_PROFILE" with case respected.
            try
            {
                // 常见的内建配置文件名称模式
                if (profileName.Equals("Base Profile", StringComparison.OrdinalIgnoreCase) ||
                    profileName.Contains("_GLOBAL_DRIVER_PROFILE") ||
                    profileName.Equals("Global Profile", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // 有关联应用程序的配置文件视为内建配置文件
                var apps = GetProfileApplications(profileName);
                // Past the name rules, any profile listing at least one application counts as
                // predefined here, whatever its origin.
                if (apps.Count > 0)
                {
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
        /// 根据应用程序名称实时查找内建配置文件 - 替代缓存查找
        /// </summary>
        /// <param name="executableName">可执行文件名</param>
        /// <returns>找到的配置文件名称，如果没有找到返回null</returns>
        public string FindBuiltinProfileForExecutable(string executableName)
        {
            try
            {
                if (string.IsNullOrEmpty(executableName))
                {
                    return null;
                }
                
                // 使用 DrsScannerService 查找配置文件
                var searchPatterns = PrepareSearchPatterns(executableName);
                
                // Patterns are tried one at a time and the first one the scanner matches decides;
                // a scanner error on one pattern moves on to the next.
                foreach (string searchPattern in searchPatterns)
                {
                    try
                    {
                        string result = _scanner.FindProfilesUsingApplication(searchPattern);
                        if (!string.IsNullOrEmpty(result))
                        {
                            // result可能包含多个用分号分隔的结果
                            var profiles = result.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                            // The scanner returns its matches as one ';'-joined string; blank
                            // pieces are dropped and the first remaining name is returned
                            // untrimmed, e.g. "A;B" gives "A" and ";B" gives "B".
                            if (profiles.Count > 0)
                            {
                                // 返回第一个匹配的配置文件
                                return profiles[0];
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue; // 继续尝试下一个搜索模式
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 根据应用程序名称实时查找内建配置文件 - 原始的直接实现（备用）
        /// </summary>
        private string FindBuiltinProfileForExecutableRealtime(string executableName)
        {
            try
            {
                // 获取所有配置文件名称
                string baseProfileName = "";
                // Walks every profile name in the order the driver reports them and returns the
                // first one that lists a matching application.
                var profileNames = GetProfileNames(ref baseProfileName);
                
                // 准备搜索模式
                var searchPatterns = PrepareSearchPatterns(executableName);
                
                // 遍历所有配置文件，查找包含目标应用程序的内建配置文件
                foreach (string profileName in profileNames)
                {
                    try
                    {
                        // 跳过基础配置文件和全局配置文件
                        if (profileName.Equals(baseProfileName, StringComparison.OrdinalIgnoreCase) ||
                            profileName.Contains("_GLOBAL_DRIVER_PROFILE"))
                        {
                            // The base profile is skipped by the exact name GetProfileNames
                            // reported, global driver profiles by substring.
                            continue;
                        }
                        
                        // 获取配置文件中的应用程序
                        var apps = GetProfileApplications(profileName);
                        
                        if (apps.Count == 0)
                        {
                            continue; // 跳过没有关联应用程序的配置文件
                        }
                        
                        // 检查这个配置文件是否包含我们要找的应用程序
                        bool containsTarget = false;
                        foreach (var app in apps)
                        {
                            // 检查应用程序名称和路径 - 支持多种格式匹配
                            var searchTargets = new[] { app.Key, app.Value };
                            foreach (string target in searchTargets)
                            {
                                if (!string.IsNullOrEmpty(target))
                                {
                                    // 尝试提取文件名进行比较
                                    string extractedFileName = ExtractFileName(target);
                                    
                                    
                                    // 检查各种匹配方式
                                    foreach (string searchPattern in searchPatterns)
                                    {
                                        // Both the application key and its value are reduced to a
                                        // file name and compared, ignoring case, with each search
                                        // pattern; one hit ends all three loops through
                                        // containsTarget.
                                        if (string.Equals(extractedFileName, searchPattern, StringComparison.OrdinalIgnoreCase))
                                        {
                                            containsTarget = true;
                                            break;
                                        }
                                    }
                                    
                                    if (containsTarget) break;
                                }
                            }
                            
                            if (containsTarget) break;
                        }
                        
                        if (containsTarget)
                        {
                            return profileName;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 准备搜索模式集合，支持多种格式变体
        /// </summary>
        private List<string> PrepareSearchPatterns(string executableName)
        {
            // The set ignores case, so later case variants match entries already present: tracing
            // "C:\Games\Game.exe" gives exactly "C:\Games\Game.exe", "Game.exe" and "Game".
            var patterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            
            // 原始名称
            patterns.Add(executableName);
            
            // 提取文件名（去除路径）
            string fileName = Path.GetFileName(executableName);
            // For a bare name the file name equals the original, so the set keeps one entry for
            // both; a null name would pass through GetFileName and make EndsWith below throw.
            patterns.Add(fileName);
            
            // 去掉.exe的版本
            if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The suffix is toggled: "Game.exe" adds "Game", while "game" adds "game.exe".
                patterns.Add(fileName.Substring(0, fileName.Length - 4));
            }
            else
            {
                // 添加.exe版本
                patterns.Add(fileName + ".exe");
            }
            
            // 大小写变体
            patterns.Add(fileName.ToLowerInvariant());
            
            // 小写版本去除.exe
            string lowerName = fileName.ToLowerInvariant();
            patterns.Add(lowerName);
            if (lowerName.EndsWith(".exe"))
            {
                patterns.Add(lowerName.Substring(0, lowerName.Length - 4));
            }
            
            // 大写版本
            string upperName = fileName.ToUpperInvariant();
            patterns.Add(upperName);
            if (upperName.EndsWith(".EXE"))
            {
                patterns.Add(upperName.Substring(0, upperName.Length - 4));
            }
            
            // 首字母大写变体
            if (fileName.Length > 0)
            {
                // Upper-cases the first character and lower-cases the rest, e.g. "gAME.EXE"
                // becomes "Game.exe".
                string capitalized = char.ToUpper(fileName[0]) + fileName.Substring(1).ToLowerInvariant();
                patterns.Add(capitalized);
                if (capitalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    patterns.Add(capitalized.Substring(0, capitalized.Length - 4));
                }
            }
            
            
            // The list follows the set's enumeration order, which FindBuiltinProfileForExecutable
            // uses as its trial order.
            return patterns.ToList();
        }
        
        /// <summary>
        /// 从应用程序路径字符串中提取文件名
        /// </summary>
        private string ExtractFileName(string appPath)
        {
            // Separators are checked before '|': "C:\Games\a.exe" gives "a.exe", "a.exe|x" gives
            // "a.exe", and a bare "a.exe" comes back unchanged.
            if (string.IsNullOrEmpty(appPath))
                return "";
            
            // 处理可能的路径格式
            if (appPath.Contains("\\") || appPath.Contains("/"))
            {
                // 是路径，提取文件名
                return Path.GetFileName(appPath);
            }
            else if (appPath.Contains("|"))
            {
                // NVIDIA格式可能是多段的，取第一段
                var parts = appPath.Split('|');
                return parts[0];
            }
            else
            {
                // 直接是文件名
                return appPath;
            }
        }
        
        /// <summary>
        /// 获取或创建游戏配置文件
        /// </summary>
        public string GetOrCreateGameProfile(string gameName, string executableName)
        {
            try
            {
                
                // 首先尝试查找内建配置文件
                string builtinProfile = FindBuiltinProfileForExecutable(executableName);
                
                // A built-in match wins even over an existing profile named gameName, and nothing
                // is attached or created in that case.
                if (!string.IsNullOrEmpty(builtinProfile))
                {
                    return builtinProfile;
                }
                
                
                // 如果没有找到内建配置文件，检查是否已存在用户创建的配置文件
                if (ProfileExists(gameName))
                {
                    // 确保配置文件正确关联了应用程序
                    var existingApps = GetProfileApplications(gameName);
                    // An existing same-named profile gets the executable only when it lists no
                    // applications; a failed attach is ignored and the name is still returned.
                    if (existingApps.Count == 0 && !string.IsNullOrEmpty(executableName))
                    {
                        try
                        {
                            AddApplicationToProfile(gameName, executableName);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return gameName;
                }
                
                
                // 创建新的用户配置文件
                CreateProfile(gameName, executableName);
                return gameName;
            }
            catch (Exception)
            {
                // Any error still returns gameName, so the caller may receive the name of a
                // profile that was never created.
                return gameName; // 降级返回原始游戏名
            }
        }
        
        /// <summary>
        /// 构建可执行文件到配置文件的映射缓存 - 使用导出的配置文件定义文本
        /// </summary>
        private void BuildExecutableToProfileCache()
        {
            try
            {
                // 直接使用Driver的官方API生成完整的NVIDIA配置文件定义
                string outputPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 
                    "nvidia_profiles_debug.txt");
                
                try
                {
                    // The export file is written next to the executing assembly, so that folder
                    // must be writable; a failure in export or parse drops to the API-based
                    // fallback.
                    _drs.ExportAllProfilesToNvidiaTextFile(outputPath);
                    
                    File.ReadAllLines(outputPath);
                    
                    // 使用Driver生成的文件构建缓存
                    ParseNvidiaTextFileForCache(outputPath);
                    
                    // 标记缓存已构建
                    lock (_cacheLock)
                    {
                        // Reached only after a full parse; an exception before it leaves the flag
                        // for the fallback to set.
                        _cacheBuilt = true;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                // 降级到原来的API方法
                BuildExecutableToProfileCacheFallback();
            }
        }
        
        /// <summary>
        /// 解析NVIDIA文本格式文件来构建缓存
        /// </summary>
        private void ParseNvidiaTextFileForCache(string filePath)
        {
            try
            {
                // 读取原始字节数据
                byte[] fileBytes = File.ReadAllBytes(filePath);
                
                // Encoding.Default depends on the runtime and the system's settings, so profile
                // and executable names are decoded with whatever code page that is.
                string content = System.Text.Encoding.Default.GetString(fileBytes);
                
                // 使用正则表达式查找所有配置文件块
                // Neither the name nor the scope may run past its own quotes and EndProfile, so a
                // profile without executables does not take the next profile's.
                string profilePattern = @"\sProfile\s""(?<profile>[^""]*)""(?<scope>(?:(?!EndProfile).)*?Executable.*?)EndProfile";
                // The leading \s keeps "EndProfile" from starting a match, since its "Profile"
                // follows a letter; Singleline lets '.' cross line breaks so a multi-line block
                // matches whole. A block with no Executable line yields no match at all.
                var profileMatches = Regex.Matches(content, profilePattern, RegexOptions.Singleline);
                
                foreach (Match profileMatch in profileMatches)
                {
                    try
                    {
                        string profileName = profileMatch.Groups["profile"].Value;
                        string profileScope = profileMatch.Groups["scope"].Value;
                        
                        // 查找这个配置文件中的所有可执行文件条目
                        string execPattern = @"Executable\s""(?<app>.*?)""";
                        // Captures each Executable "name" in the block, stopping lazily at its
                        // closing quote.
                        var execMatches = Regex.Matches(profileScope, execPattern, RegexOptions.Singleline);
                        
                        
                        foreach (Match execMatch in execMatches)
                        {
                            try
                            {
                                string executableName = execMatch.Groups["app"].Value;
                                
                                // 跳过特殊条目和路径
                                if (executableName.StartsWith("0x") && executableName.Contains(":"))
                                {
                                    continue;
                                }
                                
                                if (string.IsNullOrWhiteSpace(executableName))
                                {
                                    continue;
                                }
                                
                                // 为这个可执行文件创建所有搜索变体
                                var searchPatterns = PrepareSearchPatterns(executableName);
                                
                                // 添加到缓存中
                                lock (_cacheLock)
                                {
                                    foreach (string searchPattern in searchPatterns)
                                    {
                                        // First writer wins: a pattern already mapped keeps the
                                        // profile that came earlier in the export, so "game.exe"
                                        // listed under profile A and then B stays mapped to A.
                                        if (!_executableToProfileCache.ContainsKey(searchPattern))
                                        {
                                            _executableToProfileCache[searchPattern] = profileName;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // 跳过这个可执行文件，继续处理其他的
                                continue;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // 跳过这个配置文件，继续处理其他的
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 备用的缓存构建方法 - 直接通过DRS API读取
        /// </summary>
        private void BuildExecutableToProfileCacheFallback()
        {
            try
            {
                // 获取所有配置文件名称
                string baseProfileName = "";
                // Goes through the wrapper, so a driver error gives an empty list, leaving the
                // cache empty but still marked built.
                var profileNames = GetProfileNames(ref baseProfileName);
                
                // 遍历所有配置文件构建缓存
                foreach (string profileName in profileNames)
                {
                    try
                    {
                        // 跳过基础配置文件
                        if (profileName.Equals(baseProfileName, StringComparison.OrdinalIgnoreCase) ||
                            profileName.Contains("_GLOBAL_DRIVER_PROFILE"))
                        {
                            continue;
                        }
                        
                        // 获取配置文件中的应用程序
                        var apps = GetProfileApplications(profileName);
                        
                        if (apps.Count == 0)
                        {
                            continue; // 跳过没有关联应用程序的配置文件
                        }
                        
                        // 将每个应用程序添加到缓存中
                        foreach (var app in apps)
                        {
                            // 为每个可执行文件创建多种键（原始名称、文件名、小写等）
                            var searchPatterns = PrepareSearchPatterns(app.Key);
                            
                            // 添加到缓存中
                            lock (_cacheLock)
                            {
                                foreach (string searchPattern in searchPatterns)
                                {
                                    // Same first-wins rule as the text parse, so patterns the
                                    // parse stored before it failed keep their profile.
                                    if (!_executableToProfileCache.ContainsKey(searchPattern))
                                    {
                                        _executableToProfileCache[searchPattern] = profileName;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                
                // 标记缓存已构建
                lock (_cacheLock)
                {
                    _cacheBuilt = true;
                }
            }
            catch (Exception)
            {
                // 极端降级：标记缓存已构建以避免重复尝试
                lock (_cacheLock)
                {
                    // Marking the cache built even on failure stops InitializeCache from retrying;
                    // it keeps whatever entries were added before the error.
                    _cacheBuilt = true;
                }
            }
        }
        
        /// <summary>
        /// 检查缓存是否已构建
        /// </summary>
        public bool IsCacheBuilt
        {
            get
            {
                // Blocks while InitializeCache or InitializeCacheAsync holds the lock for a build,
                // so it reports the state from before or after a whole build.
                lock (_cacheLock)
                {
                    return _cacheBuilt;
                }
            }
        }
        
        /// <summary>
        /// 获取缓存统计信息
        /// </summary>
        public (int entryCount, bool isBuilt) GetCacheStats()
        {
            lock (_cacheLock)
            {
                // Every pattern variant is its own entry, e.g. "Game.exe" contributes two keys,
                // "Game.exe" and "Game".
                return (_executableToProfileCache.Count, _cacheBuilt);
            }
        }


        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // DRS服务由适配器分发，不需要手动释放
        }
        
        /// <summary>
        /// 帧生成调优配置
        /// </summary>
        public class FrameTuningConfig
        {
            // DLSS 帧生成倍数
            public uint DlssFrameGenerationMultiFrameCount { get; set; } = 1;
            
            // DLSS 帧生成开关 (0 = 关, 1 = 开)
            public bool DlssFrameGenerationEnabled { get; set; } = false;
            
            // 丝滑移动状态 (0 = 关, 1 = 开)
            public bool SmoothMotionEnabled { get; set; } = false;
            
            // 关联的应用程序
            public Dictionary<string, string> Applications { get; set; } = new Dictionary<string, string>();
        }
        
        /// <summary>
        /// 配置文件状态信息类
        /// </summary>
        public class ProfileStatusInfo
        {
            /// <summary>
            /// 配置文件名称
            /// </summary>
            public string ProfileName { get; set; } = "";
            
            /// <summary>
            /// 配置文件是否存在
            /// </summary>
            public bool Exists { get; set; } = false;
            
            /// <summary>
            /// 是否为 NVIDIA 内建配置文件
            /// </summary>
            public bool IsPredefined { get; set; } = false;
            
            /// <summary>
            /// 是否被修改过
            /// </summary>
            public bool IsModified { get; set; } = false;
            
            /// <summary>
            /// 关联的应用程序
            /// </summary>
            public Dictionary<string, string> Applications { get; set; } = new Dictionary<string, string>();
            
            /// <summary>
            /// 获取配置文件类型描述
            /// </summary>
            public string GetProfileTypeDescription()
            {
                // Checked in order: missing, then built-in with or without modifications,
                // otherwise a user profile; IsModified changes the text only for built-in
                // profiles.
                if (!Exists)
                {
                    return "不存在";
                }
                
                if (IsPredefined)
                {
                    return IsModified ? "内建配置文件 (已修改)" : "内建配置文件";
                }
                else
                {
                    return "用户配置文件";
                }
            }
            
            /// <summary>
            /// 获取用于UI显示的颜色
            /// </summary>
            public System.Windows.Media.Brush GetDisplayColor()
            {
                // Modification outranks type: when filled by GetProfileStatus a user profile gets
                // IsModified true, so it shows orange just like a modified built-in one.
                if (!Exists)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                else if (IsModified)
                {
                    return System.Windows.Media.Brushes.Orange;
                }
                else
                {
                    return System.Windows.Media.Brushes.White; // 正常状态
                }
            }
        }
    }
}
