/*
 * Holds one request's result: the decoded data, the outcome status and the parsed error body.
 */
using Newtonsoft.Json.Linq;

namespace IxveTix
{
    public class BaseResponse<T>
    {
        public T Data { get; set; }
        public ResponseStatus Status { get; set; }
        public JObject ErrorData { get; set; }
        public bool IsLocal { get; set; }
    }
}
