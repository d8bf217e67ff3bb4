/*
 * Holds a service call's outcome for the client events and tasks. It carries a ResponseCode plus
 * either a text Result, optionally with an Exception, or a ContentStream. Each constructor sets
 * only its own fields and leaves the rest null.
 */
using System;

namespace IxveTix
{
    public class ResponseData
    {
        public ResponseData(ResponseCode code, string result)
        {
            this.Code = code;
            this.Result = result;
        }

        /// <summary>
        /// Chains to the two-argument constructor, so Code and Result are set before Error.
        /// </summary>
        public ResponseData(ResponseCode code, string result, Exception error)
            : this(code, result)
        {
            this.Error = error;
        }

        public ResponseData(ResponseCode code, System.IO.Stream contentStream)
        {
            this.Code = code;
            this.ContentStream = contentStream;
        }

        public string Result { get; set; }
        public ResponseCode Code { get; set; }
        public Exception Error { get; set; }
        public System.IO.Stream ContentStream { get; set; }
    }
}
