/*
 * Looks up one profile in the NVIDIA driver settings through a short-lived NVAPI DRS session:
 * create, load settings, find by name, read info. Any status other than OK throws
 * InvalidOperationException naming the step, except profile-not-found, which returns null.
 */
using System;
using nspector.Native.NVAPI2;

namespace FrameTuning.Services
{
    /// <summary>
    /// 通过 NVAPI DRS 会话读取配置文件信息
    /// </summary>
    public class NvidiaProfileHelper
    {
        /// <summary>
        /// 获取配置文件信息，找不到配置文件时返回 null；会话总会被销毁
        /// </summary>
        public NVDRS_PROFILE? GetProfileInformation(string profileName)
        {
            // The handle starts at zero so the finally block destroys a session only if
            // CreateSession filled it in.
            IntPtr hSession = IntPtr.Zero;
            try
            {
                var status = NvapiDrsWrapper.CreateSession(ref hSession);
                if (status != NvAPI_Status.NVAPI_OK)
                    throw new InvalidOperationException($"创建 DRS 会话失败: {status}");

                status = NvapiDrsWrapper.LoadSettings(hSession);
                if (status != NvAPI_Status.NVAPI_OK)
                    throw new InvalidOperationException($"加载驱动设置失败: {status}");

                IntPtr hProfile = IntPtr.Zero;
                status = NvapiDrsWrapper.FindProfileByName(hSession, profileName, ref hProfile);
                // A missing profile is an expected case and returns null without throwing; the
                // finally block still runs.
                if (status == NvAPI_Status.NVAPI_PROFILE_NOT_FOUND)
                    return null;
                if (status != NvAPI_Status.NVAPI_OK)
                    throw new InvalidOperationException($"查找配置文件失败: {status}");

                var profile = new NVDRS_PROFILE();
                status = NvapiDrsWrapper.GetProfileInfo(hSession, hProfile, ref profile);
                if (status != NvAPI_Status.NVAPI_OK)
                    throw new InvalidOperationException($"读取配置文件信息失败: {status}");

                return profile;
            }
            finally
            {
                if (hSession != IntPtr.Zero)
                    NvapiDrsWrapper.DestroySession(hSession);
            }
        }
    }
}
