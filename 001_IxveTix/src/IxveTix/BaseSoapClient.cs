/*
 * Sends SOAP 1.1 calls over HTTP POST for subclasses that supply the endpoint and the action
 * namespace through GetRequestUrl and GetActionUrl. Each call wraps the dictionary's key/value
 * pairs as CDATA child elements of an element named after the method. It sets the SOAPAction
 * header to the namespace plus the method name and posts the envelope. Results come back only
 * through the callback as a ResponseData: OK with the text of the <method>Result element, its
 * first child as XML, or the raw stream; or Fail with the response body, the sent envelope or an
 * exception. MakeRequestOld does the same with HttpWebRequest's begin/end calls and its own
 * timeout flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Maui.Controls;
using System.Net.Http;

namespace IxveTix
{
    abstract public class BaseSoapClient
    {
        /// <summary>
        /// Endpoint and namespace pairs that subclasses can return from GetRequestUrl and
        /// GetActionUrl. The action value is also the namespace in which the &lt;method&gt;Result
        /// element is looked up.
        /// </summary>
        public const string GARTATRO_REQUEST_URL = "https://my.fieldgis.example/externals.asmx";
        public const string GARTATRO_ACTION_URL = "http://tempuri.org/";

        public const string GDBOX_REQUEST_URL = "https://ws.fieldgis.example/geodropbox/wsgdbox.asmx";
        public const string GDBOX_ACTION_URL = "http://www.geoservice.example/geodropbox/wsgdbox.asmx";

        /// <summary>
        /// Supplies the namespace of the method element and of its Result element, and the base of
        /// the SOAPAction header value.
        /// </summary>
        protected abstract string GetActionUrl();

        /// <summary>
        /// Supplies the endpoint, which is passed through ServiceUrls.Resolve before posting.
        /// </summary>
        protected abstract string GetRequestUrl();

        /// <summary>
        /// Uses a 120-second timeout and always parses the response, since useStream keeps its
        /// default of false.
        /// </summary>
        protected void MakeRequest(string method, Dictionary<string, string> data, Action<ResponseData> callback, bool isHandleXml = false)
        {
            this.MakeRequest(method, data, callback, TimeSpan.FromSeconds(120), isHandleXml);
        }

        /// <summary>
        /// Because this is async void the caller cannot await it, so every outcome, including a
        /// timeout, is reported only through callback. isHandleXml returns the Result element's
        /// first child node as markup instead of its concatenated text. useStream hands the
        /// response stream to the callback without parsing it.
        /// </summary>
        protected async void MakeRequest(string method, Dictionary<string, string> data, Action<ResponseData> callback, TimeSpan timeout, bool isHandleXml = false, bool useStream = false)
        {
            StringBuilder reqBuilder = new StringBuilder();
            reqBuilder.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>
				                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
				                  <soap:Body>");
            // The default namespace on the method element also puts its parameter children in the
            // action namespace, e.g. method GetData with namespace N gives <GetData xmlns="N">.
            reqBuilder.Append(string.Format(@"<{0} xmlns=""{1}"">", method, this.GetActionUrl()));

            foreach (var d in data)
            {
                // Keys become element names as they are, while values sit inside CDATA, so
                // characters like < and & in a value need no escaping.
                reqBuilder.Append("<" + d.Key + "><![CDATA[");
                reqBuilder.Append(d.Value);
                reqBuilder.Append("]]></" + d.Key + ">");
            }

            reqBuilder.Append(string.Format("</{0}></soap:Body></soap:Envelope>", method));


            // A slash is ensured between namespace and method, e.g. namespace "A" or "A/" with
            // method "GetData" both give "A/GetData".
            string strSoapAction = this.GetActionUrl();
            if (!strSoapAction.EndsWith("/"))
            {
                strSoapAction = strSoapAction + "/";
            }
            strSoapAction = strSoapAction + method;

            // The timeout is set on this per-call client, so it applies to this one POST only.
            var client = new HttpClient();
            var httpContent
                = new StringContent(reqBuilder.ToString(), System.Text.Encoding.UTF8, "text/xml");

            // The header value is wrapped in double quotes, as SOAP 1.1 expects.
            httpContent.Headers.Add("SOAPAction", "\"" + strSoapAction + "\"");
            client.Timeout = timeout;

            try
            {
                // On timeout HttpClient throws a TaskCanceledException, which reaches the outer
                // catch and is reported as Fail with the request envelope.
                var response = await client.PostAsync(ServiceUrls.Resolve(GetRequestUrl()), httpContent);

                if (response.IsSuccessStatusCode)
                {
                    
                    try
                    {
                        var stream = await response.Content.ReadAsStreamAsync();

                        if (!useStream)
                        {
                            // The Result element is searched at any depth by local name
                            // <method>Result in the action namespace, e.g. GetData gives
                            // GetDataResult, and the first match is used.
                            var doc = XDocument.Load(stream);
                            stream.Dispose();
                            var resultNode = doc.Descendants(XName.Get(method + "Result", this.GetActionUrl())).FirstOrDefault();
                            string result = (isHandleXml ? resultNode.FirstNode.ToString() : resultNode.Value);
                            callback(new ResponseData(ResponseCode.OK, result));
                        }
                        else
                        {
                            // The stream is not disposed here, so the callback is left to dispose
                            // it.
                            callback(new ResponseData(ResponseCode.OK, stream));
                        }

                    }
                    catch (Exception ex2)
                    {
                        // A WebException whose message mentions ConnectFailure is reported with a
                        // fixed marker text in place of the envelope.
                        if (ex2 is WebException && ex2.Message.Contains("ConnectFailure"))
                        {
                            callback(new ResponseData(ResponseCode.Fail, "try ignore ConnectFailure", ex2));
                        }
                        else
                        {
                            // Any other read or parse error reports the sent envelope as data,
                            // together with the exception.
                            callback(new ResponseData(ResponseCode.Fail, reqBuilder.ToString(), ex2));
                        }
                    }
                }
                else
                {
                    // A non-success status reports the response body as Fail data, or an empty
                    // string if reading the body throws.
                    string responseStr = "";
                    try
                    {
                        responseStr = await response.Content.ReadAsStringAsync();
                    }
                    catch { }

                    callback(new ResponseData(ResponseCode.Fail, responseStr));
                }
            }
            catch (Exception ex)
            {
                callback(new ResponseData(ResponseCode.Fail, reqBuilder.ToString(), ex));
            }
        }

        /// <summary>
        /// Variant of MakeRequest on HttpWebRequest callbacks. The envelope is first written to a
        /// MemoryStream, so it can be copied into the request stream and, on failure, read back as
        /// the error data.
        /// </summary>
        protected void MakeRequestOld(string method, Dictionary<string, string> data, Action<ResponseData> callback, TimeSpan timeout, bool isHandleXml = false, bool useStream = false)
        {
            // Shared by the response callback, the request-stream error path and the timer. The
            // timer and the response callback report only while it is true and clear it when they
            // do. The error path clears it so the timer stays silent.
            var isRunning = true;

            HttpWebRequest request = WebRequest.CreateHttp(ServiceUrls.Resolve(this.GetRequestUrl()));
            request.ContentType = "text/xml; charset=utf-8";

            string strSoapAction = this.GetActionUrl();
            if (!strSoapAction.EndsWith("/"))
            {
                strSoapAction = strSoapAction + "/";
            }
            strSoapAction = strSoapAction + method;

            request.Headers["SOAPAction"] = "\"" + strSoapAction + "\"";
            
            request.Method = "POST";
            request.BeginGetRequestStream(iar =>
            {
                MemoryStream reqStream;

                try
                {
                    reqStream = new MemoryStream();
                    // StreamWriter defaults to UTF-8, matching both the charset in ContentType and
                    // the XML declaration.
                    StreamWriter writer = new StreamWriter(reqStream);
                    writer.Write(@"<?xml version=""1.0"" encoding=""utf-8""?>
				                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
				                  <soap:Body>");
                    writer.Write(string.Format(@"<{0} xmlns=""{1}"">", method, this.GetActionUrl()));

                    foreach (var d in data)
                    {
                        writer.Write("<" + d.Key + "><![CDATA[");
                        writer.Write(d.Value);
                        writer.Write("]]></" + d.Key + ">");
                    }

                    writer.Write(string.Format("</{0}></soap:Body></soap:Envelope>", method));
                    writer.Flush();

                    // AsyncState is the request that was passed as state to BeginGetRequestStream.
                    var sr = ((HttpWebRequest)iar.AsyncState).EndGetRequestStream(iar);
                    // The buffer is rewound so the whole envelope is copied into the request
                    // stream.
                    reqStream.Seek(0, SeekOrigin.Begin);
                    reqStream.CopyTo(sr);
                    sr.Dispose();

                    request.BeginGetResponse(iar2 =>
                    {
                        // A request the timer aborted has been answered already.
                        if (!isRunning)
                            return;
                        isRunning = false;

                        try
                        {
                            var res = ((HttpWebRequest)iar.AsyncState).EndGetResponse(iar2);
                            var stream = res.GetResponseStream();

                            if (!useStream)
                            {
                                var doc = XDocument.Load(stream);
                                stream.Dispose();
                                var resultNode = doc.Descendants(XName.Get(method + "Result", this.GetActionUrl())).FirstOrDefault();
                                string result = (isHandleXml ? resultNode.FirstNode.ToString() : resultNode.Value);
                                callback(new ResponseData(ResponseCode.OK, result));
                            }
                            else
                            {
                                callback(new ResponseData(ResponseCode.OK, stream));
                            }
                        }
                        catch (Exception ex2)
                        {
                            if (ex2 is WebException && ex2.Message.Contains("ConnectFailure"))
                            {
                                callback(new ResponseData(ResponseCode.Fail, "try ignore ConnectFailure", ex2));
                            }
                            else
                            {
                                // The buffered envelope is rewound and read back, so it can be
                                // returned as the failure data.
                                reqStream.Seek(0, SeekOrigin.Begin);
                                var reader = new StreamReader(reqStream);
                                var str = reader.ReadToEnd();
                                reqStream.Dispose();
                                callback(new ResponseData(ResponseCode.Fail, str, ex2));
                            }
                        }
                    }, request);
                }
                catch (Exception ex)
                {
                    isRunning = false;
                    callback(new ResponseData(ResponseCode.Fail, null, ex));
                }
            }, request);

            // After timeout, if nothing has been reported yet, the request is aborted and a
            // TimeoutException is reported as Fail with null data.
            Utils.StartTimer(timeout, () =>
            {
                if (isRunning)
                {
                    isRunning = false;
                    request.Abort();
                    callback(new ResponseData(ResponseCode.Fail, null, new TimeoutException()));
                }
                return false;
            });
        }
    }
}
