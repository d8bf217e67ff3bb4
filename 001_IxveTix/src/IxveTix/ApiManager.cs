/*
 * Posts crash reports to a server and turns the reply into a BaseResponse. SendCrashReport
 * converts a SaveCrash to a JObject and hands it to MakeRequest. MakeRequest creates a new client
 * on each call, with a 30-second timeout and AppVersion and Platform headers. A success status
 * deserializes the body into T. A 400 whose JSON body has an appVersion key becomes OldAppVersion,
 * any other failing status becomes ServerError, and any exception inside the request becomes
 * NoInternet.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxveTix
{
    public class ApiManager
    {

        public const string ServerUrl = "https://api.example";
        /// <summary>
        /// Sent as the AppVersion header on every request that MakeRequest makes.
        /// </summary>
        public const string AppVersionHeader = "1.2";

        public static async Task<BaseResponse<string>> SendCrashReport(SaveCrash crash)
        {
            return await MakeRequest<string>(ServiceUrls.Resolve(@"https://api.example/api/errorHandle/saveCrash"),
            JObject.FromObject(crash));
        }
        /// <summary>
        /// Defaults to POST. Only Method.GET takes the GetAsync path, so any other value posts the
        /// body.
        /// </summary>
        static async Task<BaseResponse<T>> MakeRequest<T>(string url, JToken body, Method method = Method.POST)
        {
            try
            {
                CookieContainer cookieContainer = new CookieContainer();
                HttpClient httpClient = new HttpClient(new HttpClientHandler() { CookieContainer = cookieContainer });
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                // A null body still sends an empty string content with the POST. A GET never uses
                // this content.
                HttpContent httpContent = body == null ? new StringContent(string.Empty) :
                new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                httpClient.DefaultRequestHeaders.Add("AppVersion", AppVersionHeader);
                httpClient.DefaultRequestHeaders.Add("Platform", DeviceInfo.Platform.ToString());
                HttpResponseMessage response;
                if (method == Method.GET)
                {
                    response = await httpClient.GetAsync(url);
                }
                else
                {
                    response = await httpClient.PostAsync(url, httpContent);
                }
                if (response.IsSuccessStatusCode)
                {
                    // If the body cannot be converted to T, the exception is caught below and the
                    // result is NoInternet, not ServerError.
                    var data = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                    return new BaseResponse<T>()
                    {
                        Status = ResponseStatus.Ok,
                        Data = data
                    };
                }
                else
                {
                    var respObject = new BaseResponse<T>()
                    {
                        Status = ResponseStatus.ServerError
                    };
                    if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        string responseString = await response.Content.ReadAsStringAsync();
                        try
                        {
                            // If a 400 body is not a JSON object, ErrorData stays null and the
                            // status stays ServerError.
                            JObject errorData = JObject.Parse(responseString);
                            respObject.ErrorData = errorData;
                        }
                        catch { }
                        if (respObject.ErrorData is not null && respObject.ErrorData["appVersion"] is not null)
                        {
                            respObject.Status = ResponseStatus.OldAppVersion;
                        }
                    }
                    return respObject;
                }

            }
            catch (Exception)
            {
                // Timeouts, connection failures and any other exception thrown inside the try
                // block all end here with no Data.
                return new BaseResponse<T>()
                {
                    Status = ResponseStatus.NoInternet
                };
            }
        }
    }
}
