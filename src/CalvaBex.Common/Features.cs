/*
 * Feature switches and policy ids read from the "Features" settings section by SettingsStorage.
 * When that section is missing or unreadable, a default instance is used, with every flag false,
 * the integer 0 and the strings null.
 */
namespace CalvaBex.Common
{
    public class Features
    {
        public bool EnableUDP { get; set; }
        public bool EnableFileTransfer { get; set; }
        public int EnableFileTransferMode { get; set; }
        public bool EnableBHS { get; set; }
        public bool EnableChat { get; set; }
        public bool EnableClipboard { get; set; }
        public bool EnableBlockInput { get; set; }
        public bool EnableTakeScreenshot { get; set; }
        public bool EnableWhiteboard { get; set; }
        public bool EnableRecording { get; set; }
        public bool EnableRestart { get; set; }
        public bool EnableRemoteSound { get; set; }
        public bool EnableRemotePrint { get; set; }
        public bool LockOnSessionEnd { get; set; }
        public bool ShowAccessDetails { get; set; }
        public string DeploymentId { get; set; }
        /// <summary>
        /// SystemUtils.PolicyPackageBlockFTU treats a non-blank policy id as a policy being
        /// applied.
        /// </summary>
        public string PolicyUniqueId { get; set; }
    }
}
