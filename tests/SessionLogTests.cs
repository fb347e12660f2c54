using System.IO;
using System.Linq;
using Xunit;

namespace CalvaBex.Tests
{
    public class SessionLogTests : HostTest
    {
        [Fact]
        public void SessionIsLoggedToTheWebApiFromStartToEnd()
        {
            StartSession();

            PlayApp("RpcCodec", "1008|{\"StartTime\":\"2026-12-11 10:00:00\",\"ConnectionType\":\"TCP\"}");
            string sessionId = (string)WaitForReply("passSessionId")["sessionId"];
            // The session id from the web API goes to the viewer as passSessionId and to the codec
            // as 2001.
            WaitForApp("RpcCodec", "received: 2001|" + sessionId);
            var start = ApiRecords("updateStartTime", r => (string)r["MachineID"] == HostId).Single();
            Assert.Equal("TCP", (string)start["ConnectionType"]);
            Assert.Equal("10.9.9.9", (string)start["ViewerIP"]);

            PlayApp("RpcCodec", "1009|{\"ConnectionType\":\"UDP\"}");
            WaitFor(() => ApiRecords("updateConnectionType", r => (string)r["SessionLogId"] == sessionId && (string)r["ConnectionType"] == "UDP").Any(), 15000);

            PlayApp("RpcCodec", "1014|{}");
            WaitFor(() => ApiRecords("updateEndTime", r => (string)r["LogSesionID"] == sessionId).Any(), 15000);
            // The access log file of the session is removed once the end time has been sent.
            WaitFor(() => Directory.GetFiles(Path.Combine(DataPath, "AccessLog")).Length == 0, 5000);
            // Only the 1009 change gives a connection type update; the start time does not add
            // one.
            Assert.Single(ApiRecords("updateConnectionType", r => (string)r["SessionLogId"] == sessionId));
        }

        [Fact]
        public void StartAndEndTimeAreSentFromTheAccessLogOnceTheWebApiAnswers()
        {
            StartSession();
            string apiUrl = (string)Settings["ApiUrl"];
            // With an API that cannot be reached, the start time stays queued in the access log.
            Settings["ApiUrl"] = "http://127.0.0.1:5099/api";
            WriteSettings();

            PlayApp("RpcCodec", "1008|{\"StartTime\":\"2026-12-11 10:00:00\",\"ConnectionType\":\"TCP\"}");
            WaitFor(() => ServiceLog().Contains("Exception in updateStartTime api call"), 15000);
            Assert.Single(Directory.GetFiles(Path.Combine(DataPath, "AccessLog")));

            // A 404 also leaves the entry queued; the next try is only logged.
            Settings["ApiUrl"] = apiUrl + "/down";
            WriteSettings();
            WaitFor(() => ServiceLog().Contains("Api updateStartTime answered 404"), 15000);

            Settings["ApiUrl"] = apiUrl;
            WriteSettings();
            // The viewer gets passSessionId only once the API has answered the start time. The
            // failed tries left no record, so there is exactly one.
            string sessionId = (string)WaitForReply("passSessionId")["sessionId"];
            Assert.Single(ApiRecords("updateStartTime", r => (string)r["MachineID"] == HostId));

            // The end time is retried the same way, after a 404, until the API answers again.
            Settings["ApiUrl"] = apiUrl + "/down";
            WriteSettings();
            PlayApp("RpcCodec", "1014|{}");
            WaitFor(() => ServiceLog().Contains("Api updateEndTime answered 404"), 15000);

            Settings["ApiUrl"] = apiUrl;
            WriteSettings();
            WaitFor(() => ApiRecords("updateEndTime", r => (string)r["LogSesionID"] == sessionId).Any(), 20000);
        }
    }
}
