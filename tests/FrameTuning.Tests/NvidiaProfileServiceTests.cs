/*
 * Drives NvidiaProfileService against the stub driver database. The tests cover creating or
 * reusing a game profile and toggling frame generation as a hotkey press does. They also cover
 * matching an executable to a built-in profile and tracking its modified state, building the
 * executable cache from a driver export, and the defaults reported for a missing profile. xUnit
 * builds a new service for each test, but every test reads and writes the same stub database.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FrameTuning.Services;
using Xunit;

namespace FrameTuning.Tests
{
    /// <summary>
    /// NvidiaProfileService 经 stubs/nspector 替身（驱动数据库）运行；同一类中的测试依次执行
    /// </summary>
    public class NvidiaProfileServiceTests
    {
        /// <summary>
        /// New for each Fact because xUnit constructs the class per test, so the cache state starts
        /// over while driver profiles made by earlier tests remain.
        /// </summary>
        private readonly NvidiaProfileService _service = new NvidiaProfileService();

        [Fact]
        public void HotkeyToggle_CreatesUserProfileAndTogglesFrameGeneration()
        {
            // 与 MainWindow.HandleHotkeyAction 相同的调用顺序
            NvidiaProfileService.FrameTuningConfig PressHotkey(uint multiplier)
            {
                // Resolved again on every press, so the first press leaves TogglerGame as a user
                // profile and the second finds that same profile.
                string gameProfile = _service.GetOrCreateGameProfile("TogglerGame", "TogglerGame.exe");
                var current = _service.ReadProfileConfig(gameProfile);
                // Only the frame generation flag is flipped; smooth motion and the application
                // list are passed back exactly as just read.
                _service.ApplyFrameTuningConfig(gameProfile, "TogglerGame.exe", new NvidiaProfileService.FrameTuningConfig
                {
                    DlssFrameGenerationEnabled = !current.DlssFrameGenerationEnabled,
                    DlssFrameGenerationMultiFrameCount = multiplier,
                    SmoothMotionEnabled = current.SmoothMotionEnabled,
                    Applications = current.Applications
                });
                return _service.ReadProfileConfig(gameProfile);
            }

            var enabled = PressHotkey(4);
            Assert.True(enabled.DlssFrameGenerationEnabled);
            // The requested count 4 reads back as 3 once enabled, while the disabling press below
            // requests 2 and reads back 2.
            Assert.Equal(3u, enabled.DlssFrameGenerationMultiFrameCount);
            // Smooth motion is passed through unchanged, yet it reads true after enabling and
            // false after disabling, so it follows the frame generation flag when written.
            Assert.True(enabled.SmoothMotionEnabled);

            var status = _service.GetProfileStatus("TogglerGame");
            Assert.True(status.Exists);
            Assert.False(status.IsPredefined);
            Assert.Contains("TogglerGame.exe", status.Applications.Keys);

            var disabled = PressHotkey(2);
            Assert.False(disabled.DlssFrameGenerationEnabled);
            Assert.Equal(2u, disabled.DlssFrameGenerationMultiFrameCount);
            Assert.False(disabled.SmoothMotionEnabled);
        }

        [Fact]
        public void BuiltinProfile_FoundIgnoringCaseAndExtension_ReportedModifiedAfterWrite()
        {
            // The lookup ignores case and a missing .exe, so ALANWAKE2 resolves to the driver's
            // Alan Wake 2 profile.
            Assert.Equal("Alan Wake 2", _service.FindBuiltinProfileForExecutable("ALANWAKE2"));
            // With a built-in profile covering the executable, that profile's name comes back and
            // no user profile named AlanWake2 is created.
            string profile = _service.GetOrCreateGameProfile("AlanWake2", "AlanWake2.EXE");
            Assert.Equal("Alan Wake 2", profile);
            Assert.False(_service.ProfileExists("AlanWake2"));

            var status = _service.GetProfileStatus(profile);
            Assert.True(status.IsPredefined);
            Assert.False(status.IsModified);
            Assert.Equal("内建配置文件", status.GetProfileTypeDescription());

            // Writing any setting into the predefined profile makes it report as modified and
            // changes its type description.
            _service.WriteProfileConfig(profile, new NvidiaProfileService.FrameTuningConfig { DlssFrameGenerationEnabled = true });

            status = _service.GetProfileStatus(profile);
            Assert.True(status.IsPredefined);
            Assert.True(status.IsModified);
            Assert.Equal("内建配置文件 (已修改)", status.GetProfileTypeDescription());
            Assert.True(_service.ReadProfileConfig(profile).DlssFrameGenerationEnabled);
        }

        [Fact]
        public async Task InitializeCacheAsync_BuildsCacheFromDriverExport()
        {
            // A new service instance starts with no cache built.
            Assert.False(_service.GetCacheStats().isBuilt);

            await _service.InitializeCacheAsync();

            var (entryCount, isBuilt) = _service.GetCacheStats();
            Assert.True(isBuilt);
            // 替身数据库中的 6 个可执行文件，各有带与不带 .exe 两个键
            Assert.True(entryCount >= 12, $"缓存条目: {entryCount}");
            // Building the cache also writes nvidia_profiles_debug.txt beside the binaries, and
            // profile and executable names appear there in double quotes.
            string export = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nvidia_profiles_debug.txt"));
            Assert.Contains("Profile \"Black Myth: Wukong\"", export);
            Assert.Contains("Executable \"b1-win64-shipping.exe\"", export);
        }

        [Fact]
        public void FrameGenerationSupported_WhenDriverHasBaseProfile()
        {
            // GetProfileNames returns the profile list and hands back the base profile's name
            // through its ref argument.
            Assert.True(_service.IsFrameGenerationSupported());
            string baseProfile = "";
            Assert.Contains("Starfield", _service.GetProfileNames(ref baseProfile));
            Assert.Equal("Base Profile", baseProfile);
        }

        [Fact]
        public void CreateProfile_ExistingProfileWhoseApplicationCannotBeAdded_KeepsItsSettings()
        {
            // held.exe 与 held 已属于另一个配置文件，驱动拒绝把它们（忽略大小写）再加入别的配置文件
            _service.CreateProfile("HolderProfile", "held.exe");
            _service.AddApplicationToProfile("HolderProfile", "held");
            _service.CreateProfile("KeeperProfile", null);
            _service.WriteProfileConfig("KeeperProfile", new NvidiaProfileService.FrameTuningConfig { DlssFrameGenerationEnabled = true });

            // Re-creating an existing profile with an application the driver refuses must keep the
            // profile and its written settings and add no application.
            _service.CreateProfile("KeeperProfile", "held.exe");

            Assert.True(_service.ProfileExists("KeeperProfile"));
            Assert.True(_service.ReadProfileConfig("KeeperProfile").DlssFrameGenerationEnabled);
            Assert.Empty(_service.GetProfileApplications("KeeperProfile"));
        }

        [Fact]
        public void MissingProfile_ReadsDefaultsAndRejectsApplications()
        {
            // An unknown profile reads as defaults rather than failing: frame generation off,
            // multiplier 1, smooth motion off and an empty application list.
            var config = _service.ReadProfileConfig("NoSuchProfile");
            Assert.False(config.DlssFrameGenerationEnabled);
            Assert.Equal(1u, config.DlssFrameGenerationMultiFrameCount);
            Assert.False(config.SmoothMotionEnabled);
            Assert.Empty(config.Applications);

            Assert.False(_service.GetProfileStatus("NoSuchProfile").Exists);
            // Adding an application to a missing profile throws, while deleting a missing profile
            // passes quietly and leaves nothing behind.
            Assert.Throws<InvalidOperationException>(() => _service.AddApplicationToProfile("NoSuchProfile", "nosuch.exe"));
            _service.DeleteProfile("NoSuchProfile");
            Assert.False(_service.ProfileExists("NoSuchProfile"));
        }
    }
}
