/*
 * Builds a two-way, byte-mode named pipe server that allows only one connected client at a time
 * and supports asynchronous reads and writes.
 */
using System.IO.Pipes;

namespace CalvaBex.Host
{
    public static class PipeServerFactory
    {
        public static NamedPipeServerStream Create(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }
}
