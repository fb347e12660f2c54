/*
 * Single-field model holding a session log id, with the property named like the one in
 * LogEndTimeInput.
 */
namespace CalvaBexSuite.Model
{
    public class LogStartTimeResponse
    {
        public string LogSesionID { get; set; }
    }
}
