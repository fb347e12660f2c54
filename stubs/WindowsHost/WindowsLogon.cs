// Stand-in for the Windows logon check (advapi32 LogonUser): Linux has no Windows accounts, so the one
// account kept in the data folder's WindowsAccount.json ({"UserName":"..","Password":".."}) is the only
// one that logs on. User names compare without case (as Windows does), passwords exactly.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CalvaBex.Common
{
    public static class WindowsLogon
    {
        public static bool LogonUser(string userName, string password)
        {
            try
            {
                string accountFile = RpcAppDef.GetDataPath("WindowsAccount.json");
                if (!File.Exists(accountFile))
                {
                    LogWriter.Warning("Windows logon failed, no account file: " + accountFile);
                    return false;
                }

                JObject account = JObject.Parse(File.ReadAllText(accountFile));
                string accountUser = (string)account["UserName"];
                string accountPassword = (string)account["Password"];
                bool success = !string.IsNullOrEmpty(accountUser)
                    && string.Equals(accountUser, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(accountPassword ?? string.Empty, password ?? string.Empty, StringComparison.Ordinal);
                LogWriter.Info("Windows logon for user " + userName + ": " + (success ? "success" : "failed"));
                return success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in LogonUser: " + ex.Message);
            }
            return false;
        }
    }
}
