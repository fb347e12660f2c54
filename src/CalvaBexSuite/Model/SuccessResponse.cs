/*
 * Adds the raw JSON data token to ApiResponse. GetResponse converts that token to T, or returns
 * default(T) when data is absent or JSON null.
 */
using Newtonsoft.Json.Linq;

namespace CalvaBexSuite.Model
{
    public class SuccessResponse : ApiResponse
    {
        public JToken data { get; set; }

        public T GetResponse<T>()
        {
            if (data == null || data.Type == JTokenType.Null)
            {
                return default(T);
            }
            return data.ToObject<T>();
        }
    }
}
