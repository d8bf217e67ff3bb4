/*
 * Wraps the configuration, error-report, user-verification, licence, contact and file-upload calls
 * of a second service. Each method builds a parameter dictionary, calls the inherited MakeRequest
 * with an action name and raises a completed event from the callback. No method returns a value,
 * so results reach callers only through the events. This class differs from GeoDropBoxSoapLient
 * only in its methods and in the GARTATRO constants its URL overrides return.
 */
using System;
using System.Collections.Generic;

namespace IxveTix
{
    public class IxveTixSoapClient : BaseSoapClient
    {   

        /// <summary>
        /// Raised by both GetGIS4MConfigAsync and GetGIS4MConfigXmlAsync, so a handler cannot tell
        /// which request produced a given result.
        /// </summary>
        public event EventHandler<ResponseData> GetGIS4MConfigCompleted;
          
      

        /// <summary>
        /// Sends only the three login fields, with a 15 second timeout and false as the last flag.
        /// </summary>
        public void GetGIS4MConfigAsync(string strUserName, string strPassword, string strEmeiNumber)
        {
   
            var request = new Dictionary<string, string>();
            request.Add("strUserName", strUserName);
            request.Add("strPassword", strPassword);
            request.Add("strEmeiNumber", strEmeiNumber);

            MakeRequest("GetGIS4MConfig", request, r =>
            {
                GetGIS4MConfigCompleted?.Invoke(this, r);
            }, TimeSpan.FromSeconds(15), false);
        }

  

        /// <summary>
        /// Adds the device name, app name, version and language to the three login fields. It
        /// passes true as the last flag and keeps the same 15 second timeout.
        /// </summary>
        public void GetGIS4MConfigXmlAsync(string strUserName, string strPassword, string strEmeiNumber, string appVersion, string language, string deviceName, string appName)
        {
            var request = new Dictionary<string, string>();
            request.Add("strUserName", strUserName);
            request.Add("strPassword", strPassword);
            request.Add("strEmeiNumber", strEmeiNumber);
            request.Add("DeviceName", deviceName);
            request.Add("appName", appName);
            request.Add("appVersion", appVersion);
            request.Add("language", language);

            MakeRequest("GetGIS4MConfigV2Xml", request, r =>
            {
                GetGIS4MConfigCompleted?.Invoke(this, r);
            }, TimeSpan.FromSeconds(15), true);
        }

        public event EventHandler<ResponseData> ReportErrorAsyncCompleted;

        
        /// <summary>
        /// Uses the default MakeRequest overload without a timeout, and its completion comes
        /// through ReportErrorAsyncCompleted.
        /// </summary>
        public void ReportErrorAsync(string strUserName, string strPassword, string strEmeiNumber, string strErrorMessage)
        {
      
            var request = new Dictionary<string, string>();
            request.Add("strUserName", strUserName);
            request.Add("strPassword", strPassword);
            request.Add("strEmeiNumber", strEmeiNumber);
            request.Add("strErrorMessage", strErrorMessage);

            MakeRequest("ReportError", request, r =>
            {
                ReportErrorAsyncCompleted?.Invoke(this, r);
            }, false);
        }

        public event EventHandler<ResponseData> UserVerificationStep1Completed;

        /// <summary>
        /// The version key is the lower-case appversion here, while GetGIS4MConfigXmlAsync sends
        /// appVersion.
        /// </summary>
        public void UserVerificationStep1Async(string strMail, string phone, string initials, string strEmei, string appVersion, string language, string deviceName, string appName)
        {
            var request = new Dictionary<string, string>();
            request.Add("strEmei", strEmei);
            request.Add("strMail", strMail);
            request.Add("phone", phone);
            request.Add("initials", initials);
            request.Add("appversion", appVersion);
            request.Add("language",language);
            request.Add("DeviceName", deviceName);
            request.Add("appName", appName);

            MakeRequest("UserVerificationV2", request, r =>
            {
                UserVerificationStep1Completed?.Invoke(this, r);
            }, true);
        }

        public event EventHandler<ResponseData> UserVerificationStep2Completed;

        /// <summary>
        /// Sends its app value under strApp, whereas step 1 sends it under appName. It reports
        /// through its own event.
        /// </summary>
        public void UserVerificationStep2Async(string strEmei, string strMail, string strApp)
        {
            var request = new Dictionary<string, string>();
            request.Add("strEmei", strEmei);
            request.Add("strMail", strMail);
            request.Add("strApp", strApp);

            MakeRequest("UserVerificationCheckV2", request, r =>
            {
                UserVerificationStep2Completed?.Invoke(this, r);
            }, true);
        }

        public event EventHandler<ResponseData> UserLicenseCodeCompleted;

        /// <summary>
        /// Uses the str-prefixed keys strCode and strLanguage for the code and the language.
        /// </summary>
        public void UserLicenseCodeAsync(string strEmei, string code, string language)
        {
            var request = new Dictionary<string, string>();
            request.Add("strEmei", strEmei);
            request.Add("strCode", code);
            request.Add("strLanguage", language);

            MakeRequest("UserLicenseCode", request, r =>
            {
                UserLicenseCodeCompleted?.Invoke(this, r);
            }, true);
        }

        public event EventHandler<ResponseData> SendMailToG4MCompleted;

        public void SendMailToG4M(string strEmei, string firstName, string lastName, string email, string phone, string message)
        {
            var request = new Dictionary<string, string>();
            request.Add("strEmei", strEmei);
            request.Add("firstName", firstName);
            request.Add("lastName", lastName);
            request.Add("senderEmail", email);
            request.Add("senderPhone", phone);
            request.Add("message", message);

            MakeRequest("SendMailToG4M", request, r =>
            {
                SendMailToG4MCompleted?.Invoke(this, r);
            }, true);
        }

        public event EventHandler<ResponseData> SaveDBfileCompleted;

        /// <summary>
        /// Calls the SaveLogfile action. The credentials are not parameters: they come from a fixed
        /// user id and the local date.
        /// </summary>
        public void SaveDBfile(string companyAccount,string fileName, string fileData)
        {
            var request = new Dictionary<string, string>();
            request.Add("UserID", "upload");
            request.Add("UserPWord",DateTime.Now.ToString("yyyyMMdd"));
            // The folder is companyAccount followed by the eight-digit local date. DateTime.Now is
            // read separately here and for the password, so a call made across midnight can give
            // the two fields different dates.
            request.Add("folder", companyAccount+DateTime.Now.ToString("yyyyMMdd"));            
            request.Add("filename", fileName);
            request.Add("filedata", fileData);

            MakeRequest("SaveLogfile", request, r =>
            {
                SaveDBfileCompleted?.Invoke(this, r);
            }, TimeSpan.FromSeconds(30), false);
        }



        /// <summary>
        /// The two overrides return the GARTATRO constants. GeoDropBoxSoapLient returns GDBOX
        /// constants from the same base class.
        /// </summary>
        protected override string GetActionUrl()
        {
            return GARTATRO_ACTION_URL;
        }

        protected override string GetRequestUrl()
        {
            return GARTATRO_REQUEST_URL;
        }
    }
}
