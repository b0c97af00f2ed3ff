// 替身：代替 NVIDIA Profile Inspector 的 nspector.Common 服务，只含程序调用的成员，
// 全部作用于 DriverDatabase 这一个内存中的驱动数据库。出错方式与驱动相同：抛出异常。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace nspector.Common
{
    public enum SettingViewMode
    {
        Normal
    }

    public enum SettingState
    {
        /// <summary>驱动自带的设置值</summary>
        NvidiaSetting,
        /// <summary>用户写入的设置值</summary>
        UserdefinedSetting
    }

    public class SettingItem
    {
        public uint SettingId { get; set; }
        public uint Value { get; set; }
        public SettingState State { get; set; }
    }

    public static class DrsServiceLocator
    {
        public static DrsSettingsMetaService MetaService { get; } = new DrsSettingsMetaService();
        public static DrsSettingsService SettingService { get; } = new DrsSettingsService();
        public static DrsScannerService ScannerService { get; } = new DrsScannerService();
    }

    /// <summary>
    /// Empty in this stub; the real meta service supplies setting names and metadata.
    /// </summary>
    public class DrsSettingsMetaService
    {
    }

    public class DrsSettingsService
    {
        public float DriverVersion => DriverDatabase.DriverVersion;

        public List<string> GetProfileNames(ref string baseProfileName)
        {
            lock (DriverDatabase.Sync)
            {
                baseProfileName = DriverDatabase.Find(DriverDatabase.BaseProfileName)?.Name ?? "";
                return DriverDatabase.Profiles.Select(p => p.Name).ToList();
            }
        }

        public void CreateProfile(string profileName, string applicationName = null)
        {
            lock (DriverDatabase.Sync)
            {
                if (DriverDatabase.Find(profileName) != null)
                    throw new InvalidOperationException($"NVAPI_PROFILE_NAME_IN_USE: {profileName}");

                DriverDatabase.Profiles.Add(new DriverProfile { Name = profileName, IsPredefined = false });
                if (!string.IsNullOrEmpty(applicationName))
                    AddApplication(profileName, applicationName);
            }
        }

        public void DeleteProfile(string profileName)
        {
            lock (DriverDatabase.Sync)
            {
                DriverDatabase.Profiles.Remove(DriverDatabase.Get(profileName));
            }
        }

        public void AddApplication(string profileName, string applicationName)
        {
            lock (DriverDatabase.Sync)
            {
                var profile = DriverDatabase.Get(profileName);
                // 驱动中一个应用程序只能属于一个配置文件
                if (DriverDatabase.Profiles.Any(p => p.Applications.Contains(applicationName, StringComparer.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"NVAPI_EXECUTABLE_ALREADY_IN_USE: {applicationName}");

                profile.Applications.Add(applicationName);
            }
        }

        public uint GetDwordValueFromProfile(string profileName, uint settingId, bool returnDefaultValue = false, bool forceDedicatedScope = false)
        {
            lock (DriverDatabase.Sync)
            {
                var profile = DriverDatabase.Get(profileName);
                if (profile.Settings.TryGetValue(settingId, out var setting))
                    return setting.Value;
                // This stub returns 0, unlike the real service, which returns the setting's driver
                // default value.
                if (returnDefaultValue)
                    return 0;
                throw new InvalidOperationException($"NVAPI_SETTING_NOT_FOUND: 0x{settingId:X8}");
            }
        }

        /// <summary>
        /// 值为十六进制字符串，如 "0x00000001"；写入的设置都是用户设置
        /// </summary>
        public void StoreSettingsToProfile(string profileName, List<KeyValuePair<uint, string>> settings)
        {
            lock (DriverDatabase.Sync)
            {
                var profile = DriverDatabase.Get(profileName);
                foreach (var setting in settings)
                {
                    profile.Settings[setting.Key] = new SettingItem
                    {
                        SettingId = setting.Key,
                        Value = Convert.ToUInt32(setting.Value, 16),
                        State = SettingState.UserdefinedSetting
                    };
                }
            }
        }

        /// <summary>
        /// viewMode is ignored in this stub; the real service uses it to choose which settings to
        /// list.
        /// </summary>
        public List<SettingItem> GetSettingsForProfile(string profileName, SettingViewMode viewMode, ref Dictionary<string, string> applications)
        {
            lock (DriverDatabase.Sync)
            {
                var profile = DriverDatabase.Get(profileName);
                applications = profile.Applications.ToDictionary(app => app, app => app);
                return profile.Settings.Values
                    .Select(s => new SettingItem { SettingId = s.SettingId, Value = s.Value, State = s.State })
                    .ToList();
            }
        }

        public void ExportAllProfilesToNvidiaTextFile(string fileName)
        {
            File.WriteAllText(fileName, DriverDatabase.Export());
        }
    }

    public class DrsScannerService
    {
        /// <summary>
        /// 列出该应用程序（忽略大小写）的所有配置文件名称，以 ';' 连接；没有时为空字符串
        /// </summary>
        public string FindProfilesUsingApplication(string applicationName)
        {
            lock (DriverDatabase.Sync)
            {
                return string.Join(";", DriverDatabase.Profiles
                    .Where(p => p.Applications.Contains(applicationName, StringComparer.OrdinalIgnoreCase))
                    .Select(p => p.Name));
            }
        }
    }
}
