/*
 * Numeric command codes in the 2000 range, most names ending with their code.
 */
namespace CalvaBex.Common
{
    public enum CalvaBexPerformanceGeneralCommands
    {
        CLOSE_APP = 2000,
        LOGSESSIONID2001 = 2001,
        ADMINCREDENTIALPROCESSOUTPUT2004 = 2004
    }
}
