/*
 * Carries the end time, latency and session log id for the updateEndTime request, all as strings.
 */
namespace CalvaBexSuite.Model
{
    public class LogEndTimeInput
    {
        public string EndTime { get; set; }
        public string Latency { get; set; }
        public string LogSesionID { get; set; }
    }
}
