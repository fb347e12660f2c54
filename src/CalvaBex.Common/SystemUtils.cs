/*
 * Host helpers: OS version text, a public IP lookup through a URL taken from settings,
 * file-transfer policy decisions, a Windows credential check, and paths to helper executables
 * beside the running application.
 */
using System;
using System.IO;
using System.Net.Http;

namespace CalvaBex.Common
{
    public static class SystemUtils
    {
        public static string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        public static string GetPublicIPAddress()
        {
            try
            {
                // The URL comes from the PublicIPUrl settings entry. A blank value means no lookup
                // is made.
                string url = StorageFactory.DefaultStorage.GetPublicIPUrl();
                if (string.IsNullOrWhiteSpace(url))
                {
                    LogWriter.Warning("Public ip url is not set");
                    return string.Empty;
                }

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // .Result blocks for up to the 10-second timeout. The trimmed response body is
                    // returned as the address.
                    string ip = client.GetStringAsync(url).Result.Trim();
                    LogWriter.Info("Public ip address fetched: " + ip);
                    return ip;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetPublicIPAddress: " + (ex.InnerException ?? ex).Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// True only for a viewer request when a policy id is present and the host has file
        /// transfer off. For example, ("p1", true, false) gives true, while ("", true, false) gives
        /// false.
        /// </summary>
        public static bool PolicyPackageBlockFTU(string policyUniqueId, bool requestFromViewer, bool enableFileTransfer)
        {
            return requestFromViewer && IsFileTransferBlockedByPolicy(!string.IsNullOrWhiteSpace(policyUniqueId), enableFileTransfer);
        }

        /// <summary>
        /// Returns 2 when policy blocks transfer, otherwise 1 if the viewer enabled it, otherwise
        /// 0. For example, (true, true, false) gives 2 even though the viewer asked for transfer.
        /// </summary>
        public static int SetEnableFileTransferMode(bool policyApplied, bool enableFromViewer, bool enableOnHost)
        {
            if (IsFileTransferBlockedByPolicy(policyApplied, enableOnHost))
            {
                return 2;
            }
            return enableFromViewer ? 1 : 0;
        }

        /// <summary>
        /// Blocked only when a policy applies and the host has not enabled transfer.
        /// </summary>
        private static bool IsFileTransferBlockedByPolicy(bool policyApplied, bool enableOnHost)
        {
            return policyApplied && !enableOnHost;
        }

        /// <summary>
        /// Any exception from the logon call is logged and counts as a failed authentication.
        /// </summary>
        public static bool AuthenticateWindowsCredentials(string userName, string password)
        {
            try
            {
                return WindowsLogon.LogonUser(userName, password);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in AuthenticateWindowsCredentials: " + ex.Message);
            }
            return false;
        }

        public static string GetRpcUtilityAppPath()
        {
            return GetAppPath("RpcUtility.exe");
        }

        public static string GetRpcStickyNotesFilepath()
        {
            return GetAppPath("RpcStickyNotes.exe");
        }

        public static string GetScribblerOverlayFilepath()
        {
            return GetAppPath("ScribblerOverlay.exe");
        }

        /// <summary>
        /// Resolves against the application's base directory, not the current working directory.
        /// </summary>
        private static string GetAppPath(string exeName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
        }
    }
}
