using System.IO;
using System.Threading;
using Xunit;

namespace CalvaBex.Tests
{
    public class RegisterTests : HostTest
    {
        [Fact]
        public void RegisterConnectsWithTheRegistrationUrl()
        {
            StartHost();

            Assert.Contains("PH_" + HostId, Get("/hosts"));
            Assert.Contains("machine_id=PH_" + HostId + "&host_os=1", ServiceLog());
        }

        [Fact]
        public void InvalidTokenStopsTheRetries()
        {
            Settings["Registration"]["Token"] = "wrong";
            StartHost(false);

            WaitFor(() => ServiceLog().Contains("Invalid token, the host will not reconnect"), 20000);
            // Leaves time for a retry that should not happen; the registration URL must be logged
            // exactly once.
            Thread.Sleep(6000);
            Assert.Equal(1, Count(ServiceLog(), "Registering host with url"));
        }
    }
}
