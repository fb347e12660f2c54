/*
 * Posts session log records to a configured HTTP API and turns each JSON reply into an
 * ApiResponse. One shared instance owns a single HttpClient with a 30-second timeout. Every public
 * Update method only picks an endpoint name and passes its input to PostAsync. PostAsync builds
 * the URL from the storage's API base, sends the input as JSON, logs the raw reply and lets
 * ToApiResponse parse it. When the reply's status is success, the result is a SuccessResponse that
 * carries the data token.
 */
using CalvaBex.Common;
using CalvaBexSuite.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaBexSuite.Service
{
    public class CommunicationManager
    {
        private const int RequestTimeoutSeconds = 30;

        /// <summary>
        /// Created eagerly by the static initializer, and the private constructor prevents any
        /// other instance, so all callers share one HttpClient.
        /// </summary>
        private static CommunicationManager singletonInstance = new CommunicationManager();
        private readonly HttpClient httpClient;

        public static CommunicationManager Instance
        {
            get
            {
                return singletonInstance;
            }
        }

        private CommunicationManager()
        {
            httpClient = new HttpClient();
            // Applies to every request. A request that runs longer ends in an exception, which
            // PostAsync logs and rethrows.
            httpClient.Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);
        }

        public Task<ApiResponse> UpdateStartTimeAsync(LogStartTimeInput input, CancellationToken cancellationToken)
        {
            return PostAsync("updateStartTime", input, cancellationToken);
        }

        public Task<ApiResponse> UpdateEndTimeAsync(LogEndTimeInput input, CancellationToken cancellationToken)
        {
            return PostAsync("updateEndTime", input, cancellationToken);
        }

        public Task<ApiResponse> UpdateConnectionTypeAsync(LogConnectionTypeInput input, CancellationToken cancellationToken)
        {
            return PostAsync("updateConnectionType", input, cancellationToken);
        }

        public Task<ApiResponse> UpdateEndTimeBrowserAsync(LogEndTimeBrowserInput input, CancellationToken cancellationToken)
        {
            return PostAsync("updateEndTimeBrowser", input, cancellationToken);
        }

        public Task<ApiResponse> UpdateFileTransferAsync(LogFileTransfer input, CancellationToken cancellationToken)
        {
            return PostAsync("updateFileTransfer", input, cancellationToken);
        }

        private async Task<ApiResponse> PostAsync(string endpoint, object input, CancellationToken cancellationToken)
        {
            try
            {
                // Trailing slashes are trimmed from the base so that exactly one slash joins it to
                // the endpoint; for example, base x/api/ and updateEndTime give
                // x/api/updateEndTime.
                string url = StorageFactory.DefaultStorage.GetApiUrl().TrimEnd('/') + "/" + endpoint;
                string body = JsonConvert.SerializeObject(input);
                // The reply body is read and logged whatever the HTTP status code is, because the
                // status field inside the JSON, not the HTTP code, decides success.
                using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage httpResponse = await httpClient.PostAsync(url, content, cancellationToken))
                {
                    string reply = await httpResponse.Content.ReadAsStringAsync();
                    LogWriter.Debug("Api " + endpoint + " answered " + (int)httpResponse.StatusCode + ": " + reply);
                    return ToApiResponse(reply, httpResponse);
                }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts, cancellation and URL errors are logged and then
                // rethrown, so callers must handle exceptions. A non-2xx reply does not come here;
                // it is returned as a response.
                LogWriter.Error("Exception in PostAsync " + endpoint + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps a reply to an ApiResponse. Unparsable or non-object JSON becomes status error with
        /// the HTTP code and reason, for example "HTTP 502 Bad Gateway". A success status yields a
        /// SuccessResponse with the data token, and any other status is copied as it is.
        /// </summary>
        private ApiResponse ToApiResponse(string reply, HttpResponseMessage httpResponse)
        {
            JObject json = null;
            try
            {
                // A JSON array or scalar parses but is not a JObject, so the as-cast leaves json
                // null and the reply is treated like unparsable text.
                json = JToken.Parse(reply) as JObject;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ToApiResponse: " + ex.Message);
            }

            if (json == null)
            {
                return new ApiResponse { status = "error", message = "HTTP " + (int)httpResponse.StatusCode + " " + httpResponse.ReasonPhrase };
            }

            // A missing key yields a null status or message, and a null status falls through to
            // the plain ApiResponse branch.
            string status = json.Value<string>("status");
            string message = json.Value<string>("message");
            if (status == ApiResponse.StatusSuccess)
            {
                // When the reply has no data key, json["data"] is null and GetResponse later
                // returns default(T).
                return new SuccessResponse { status = status, message = message, data = json["data"] };
            }
            return new ApiResponse { status = status, message = message };
        }
    }
}
