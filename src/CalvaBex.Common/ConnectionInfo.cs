/*
 * Per-machine connection record: failure count, last attempt time in epoch seconds, and
 * authentication state with credentials. SettingsStorage keeps it as a JSON entry keyed by machine
 * id.
 */
namespace CalvaBex.Common
{
    public class ConnectionInfo
    {
        public int FailCount { get; set; }
        public int LastTryEpochSeconds { get; set; }
        public bool Authenticated { get; set; }
        public bool WinAuth { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Clears the authentication state and credentials but keeps FailCount and
        /// LastTryEpochSeconds.
        /// </summary>
        public void ResetAuthParams()
        {
            Authenticated = false;
            WinAuth = false;
            UserName = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Password is left out of the text.
        /// </summary>
        public override string ToString()
        {
            return "FailCount: " + FailCount + ", LastTryEpochSeconds: " + LastTryEpochSeconds + ", Authenticated: " + Authenticated + ", WinAuth: " + WinAuth + ", UserName: " + UserName;
        }
    }
}
