/*
 * Access-control options from the "AccessControlSettings" settings section. SettingsStorage
 * returns a default instance, with every flag false, number zero and string null, when the section
 * is absent or unreadable.
 */
namespace CalvaBex.Common
{
    public class HostAccessControlSettings
    {
        public bool EnableWindowsAuthentication { get; set; }
        public bool EnablePersonalKeyAuthentication { get; set; }
        public bool EnableRequestPermission { get; set; }
        public string PersonalKey { get; set; }
        public string PersonalKeyV2 { get; set; }
        public int RequestExpiryMode { get; set; }
        public int RequestExpiryTime { get; set; }
    }
}
