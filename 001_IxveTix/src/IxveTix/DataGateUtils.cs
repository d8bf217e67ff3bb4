/*
 * Sends a form-encoded POST as a fire-and-forget call. The method returns as soon as the
 * request-stream step has started. Writing the body and reading the response happen later, in
 * nested callbacks, and neither the response nor any failure reaches the caller.
 */
using System;

using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace IxveTix
{
    public class DataGateUtils
    {

        public static void MakePostRequest(string url, string body)
        {
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            // The request is passed as the async state, so the callbacks can get it back from the
            // IAsyncResult.
            request.BeginGetRequestStream(iar =>
            {
                try
                {
                    var rs = (HttpWebRequest)iar.AsyncState;
                    Stream postStream = rs.EndGetRequestStream(iar);

                    StreamWriter w = new StreamWriter(postStream);
                    w.Write(body);
                    // Disposing the writer flushes the body and closes the request stream. That
                    // has to happen before BeginGetResponse is started below.
                    w.Dispose();

                    request.BeginGetResponse(iar2 =>
                    {
                        try
                        {
                            rs = (HttpWebRequest)iar.AsyncState;
                            WebResponse webResponse = rs.EndGetResponse(iar2);

                            StreamReader r = new StreamReader(webResponse.GetResponseStream());
                            // The response body is read to the end and then discarded.
                            r.ReadToEnd();
                            r.Dispose();
                        }
                        catch (Exception)
                        {
                            
                        }
                    }, request);
                }
                catch
                {

                }
            }, request);
        }

    }
}
