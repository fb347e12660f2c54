/*
 * A plain record that pairs a set of launch parameters with a process id, an optional session
 * number and an exit flag.
 */
namespace CalvaBex.Host
{
    public class ProcessItem
    {
        public RpcAppStartParam StartParam { get; set; }
        public int? SessionStarted { get; set; }
        public bool IsNormalExit { get; set; }
        public int ProcessId { get; set; }
    }
}
