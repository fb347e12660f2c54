/*
 * Holds the status and message of an API reply and reports success only when the status equals the
 * success constant exactly.
 */
namespace CalvaBexSuite.Model
{
    public class ApiResponse
    {
        public const string StatusSuccess = "success";

        public string status { get; set; }
        public string message { get; set; }

        public bool IsSuccess()
        {
            return status == StatusSuccess;
        }
    }
}
