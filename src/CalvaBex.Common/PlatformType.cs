/*
 * Remote platform codes; CalvaBex_OS_Info and CredentialManager branch on these two values.
 */
namespace CalvaBex.Common
{
    public enum PlatformType
    {
        Windows = 0,
        Mac = 1
    }
}
