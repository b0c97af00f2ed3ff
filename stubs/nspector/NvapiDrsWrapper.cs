// 替身：代替 nspector.Native.NVAPI2 中经 NVAPI 调用驱动 DRS 会话的部分，只含程序调用的成员，
// 作用于 DriverDatabase 这一个内存中的驱动数据库。
using System;
using System.Collections.Generic;
using nspector.Common;

namespace nspector.Native.NVAPI2
{
    public enum NvAPI_Status
    {
        NVAPI_OK = 0,
        NVAPI_INVALID_HANDLE = -8,
        NVAPI_PROFILE_NOT_FOUND = -163
    }

    /// <summary>
    /// Only isPredefined is modelled, unlike NVAPI's NVDRS_PROFILE, which also carries version,
    /// profileName, gpuSupport, numOfApps and numOfSettings; GetProfileInfo here also skips the
    /// version check.
    /// </summary>
    public struct NVDRS_PROFILE
    {
        /// <summary>1 表示驱动预定义的配置文件，0 表示用户配置文件</summary>
        public uint isPredefined;
    }

    public static class NvapiDrsWrapper
    {
        /// <summary>
        /// 会话句柄 → 已载入时该会话的配置文件句柄表（未载入为 null）
        /// </summary>
        private static readonly Dictionary<IntPtr, List<DriverProfile>> Sessions = new Dictionary<IntPtr, List<DriverProfile>>();
        private static long _nextSession;

        public static NvAPI_Status CreateSession(ref IntPtr hSession)
        {
            lock (DriverDatabase.Sync)
            {
                hSession = new IntPtr(++_nextSession);
                Sessions[hSession] = null;
                return NvAPI_Status.NVAPI_OK;
            }
        }

        public static NvAPI_Status LoadSettings(IntPtr hSession)
        {
            lock (DriverDatabase.Sync)
            {
                if (!Sessions.ContainsKey(hSession))
                    return NvAPI_Status.NVAPI_INVALID_HANDLE;
                // Loads nothing from the driver's store, unlike NVAPI; it only gives the session
                // an empty handle list for FindProfileByName to fill.
                Sessions[hSession] = new List<DriverProfile>();
                return NvAPI_Status.NVAPI_OK;
            }
        }

        public static NvAPI_Status FindProfileByName(IntPtr hSession, string profileName, ref IntPtr hProfile)
        {
            lock (DriverDatabase.Sync)
            {
                if (!Sessions.TryGetValue(hSession, out var handles) || handles == null)
                    return NvAPI_Status.NVAPI_INVALID_HANDLE;

                var profile = DriverDatabase.Find(profileName);
                if (profile == null)
                    return NvAPI_Status.NVAPI_PROFILE_NOT_FOUND;

                handles.Add(profile);
                hProfile = new IntPtr(handles.Count);
                return NvAPI_Status.NVAPI_OK;
            }
        }

        public static NvAPI_Status GetProfileInfo(IntPtr hSession, IntPtr hProfile, ref NVDRS_PROFILE profileInfo)
        {
            lock (DriverDatabase.Sync)
            {
                if (!Sessions.TryGetValue(hSession, out var handles) || handles == null)
                    return NvAPI_Status.NVAPI_INVALID_HANDLE;

                int index = hProfile.ToInt32() - 1;
                if (index < 0 || index >= handles.Count)
                    return NvAPI_Status.NVAPI_INVALID_HANDLE;

                profileInfo.isPredefined = handles[index].IsPredefined ? 1u : 0u;
                return NvAPI_Status.NVAPI_OK;
            }
        }

        public static NvAPI_Status DestroySession(IntPtr hSession)
        {
            lock (DriverDatabase.Sync)
            {
                return Sessions.Remove(hSession) ? NvAPI_Status.NVAPI_OK : NvAPI_Status.NVAPI_INVALID_HANDLE;
            }
        }
    }
}
