// Stand-in for the Windows session lock state query (WTSQuerySessionInformation WTSSessionInfoEx):
// Linux has no Windows lock screen for this service to see, so every session is Unlocked.
namespace CalvaBex.Common
{
    public static class WindowsUtil
    {
        public enum LockState
        {
            Unknown,
            Locked,
            Unlocked
        }

        public static LockState GetSessionLockState(uint sessionId)
        {
            return LockState.Unlocked;
        }
    }
}
