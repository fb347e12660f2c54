/*
 * Registration fields read from the "Registration" settings section, or a blank instance if that
 * section is absent.
 */
namespace CalvaBex.Common
{
    public class RegistrationData
    {
        public string BrokerServer { get; set; }
        public string UserName { get; set; }
        public string MachineID { get; set; }
        public string Token { get; set; }
        public string TokenOwner { get; set; }

        /// <summary>
        /// Falls back to UserName when TokenOwner is null, empty or whitespace.
        /// </summary>
        public string GetTokenOwner()
        {
            return !string.IsNullOrWhiteSpace(TokenOwner) ? TokenOwner : UserName;
        }
    }
}
