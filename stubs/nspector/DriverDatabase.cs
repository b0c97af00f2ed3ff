// 替身：代替 NVIDIA 驱动的配置文件（DRS）数据库，供 nspector 替身的各服务共用。
// 数据只在内存中；启动时从替身旁边的 nvidia_driver_profiles.txt 读入（与导出文件同一格式），
// 文件中的配置文件都算驱动预定义的；没有该文件时数据库为空，如同没有驱动。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace nspector.Common
{
    internal class DriverProfile
    {
        public string Name { get; set; }
        public bool IsPredefined { get; set; }
        public List<string> Applications { get; } = new List<string>();
        public Dictionary<uint, SettingItem> Settings { get; } = new Dictionary<uint, SettingItem>();
    }

    internal static class DriverDatabase
    {
        public const string BaseProfileName = "Base Profile";

        /// <summary>
        /// 所有读写都在这把锁内进行（缓存构建、检测循环和扫描都在后台线程调用）
        /// </summary>
        public static readonly object Sync = new object();
        public static readonly List<DriverProfile> Profiles = new List<DriverProfile>();
        /// <summary>
        /// Without the text file this stays 0, whereas the real settings service reports the
        /// installed driver's version.
        /// </summary>
        public static float DriverVersion;

        static DriverDatabase()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(DriverDatabase).Assembly.Location), "nvidia_driver_profiles.txt");
            if (!File.Exists(file))
                return;

            DriverProfile current = null;
            foreach (var rawLine in File.ReadAllLines(file))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("DriverVersion "))
                {
                    DriverVersion = float.Parse(line.Substring(14), CultureInfo.InvariantCulture);
                }
                else if (line.StartsWith("Profile \""))
                {
                    current = new DriverProfile { Name = Unquote(line.Substring(8)), IsPredefined = true };
                    Profiles.Add(current);
                }
                else if (line.StartsWith("Executable \"") && current != null)
                {
                    current.Applications.Add(Unquote(line.Substring(11)));
                }
                else if (line.StartsWith("Setting ") && current != null)
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    uint id = Convert.ToUInt32(parts[1], 16);
                    current.Settings[id] = new SettingItem { SettingId = id, Value = Convert.ToUInt32(parts[2], 16), State = SettingState.NvidiaSetting };
                }
                else if (line == "EndProfile")
                {
                    current = null;
                }
            }
        }

        private static string Unquote(string text)
        {
            return text.Trim().Trim('"');
        }

        /// <summary>
        /// 按名称查找配置文件（忽略大小写），没有则为 null；调用方须持有 Sync
        /// </summary>
        public static DriverProfile Find(string profileName)
        {
            return Profiles.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 按名称取配置文件，不存在时像驱动一样报错；调用方须持有 Sync
        /// </summary>
        public static DriverProfile Get(string profileName)
        {
            return Find(profileName) ?? throw new InvalidOperationException($"NVAPI_PROFILE_NOT_FOUND: {profileName}");
        }

        /// <summary>
        /// 以加载时的同一格式写出全部配置文件
        /// </summary>
        public static string Export()
        {
            lock (Sync)
            {
                var text = new StringBuilder();
                text.AppendLine($"DriverVersion {DriverVersion.ToString("F2", CultureInfo.InvariantCulture)}");
                foreach (var profile in Profiles)
                {
                    text.AppendLine();
                    text.AppendLine($"Profile \"{profile.Name}\"");
                    foreach (var app in profile.Applications)
                        text.AppendLine($"    Executable \"{app}\"");
                    foreach (var setting in profile.Settings.Values)
                        text.AppendLine($"    Setting 0x{setting.SettingId:X8} 0x{setting.Value:X8}");
                    text.AppendLine("EndProfile");
                }
                return text.ToString();
            }
        }
    }
}
