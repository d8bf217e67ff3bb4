/*
 * Wraps calls to a remote feature service. Each public method packs its arguments into a
 * dictionary keyed by the service's parameter names, then passes it to the inherited MakeRequest
 * with an action name, a callback and an optional timeout and flags. A result comes back in one of
 * three ways: a raised event, a Task completed through a TaskCompletionSource, or a captured
 * variable that is polled. Several methods share one event, so a subscriber cannot tell from the
 * event alone which call finished. The two URL overrides at the end return this client's GDBOX
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxveTix
{
	public class GeoDropBoxSoapLient : BaseSoapClient
	{

		/// <summary>
		/// Both GetFeaturesSinceDateStringMaxRecAsync and GetFeaturesSinceDateStringMaxRec3dAsync
		/// raise this event.
		/// </summary>
		public event EventHandler<ResponseData> GetFeaturesSinceDateStringMaxRecCompleted;

		/// <summary>
		/// Returns a Task instead of raising an event. The task completes when MakeRequest invokes
		/// the callback; if the callback never runs, the task stays pending. A fixed add3D value of
		/// 2 is always sent, and the paging keys are the lower-case pagesize and page.
		/// </summary>
		public Task<ResponseData> GetFeaturesSinceDatePagging(string UserID, string UserPWord, string Theme, string FeatureFormat, int CS, double BboxMinX, double BboxMinY, double BboxMaxX, double BboxMaxY, string SinceDate, int pageSize, int page)
		{
			var request = new Dictionary<string, string>
			{
				{"UserID",  UserID},
                {"UserPWord", UserPWord},
                {"Theme", Theme},
                {"FeatureFormat", FeatureFormat},
                {"CS",  CS.ToString()},
				{"add3D",  "2"},
                {"BboxMinX", BboxMinX.ToString(Utils.EnCulture)},
                {"BboxMinY", BboxMinY.ToString(Utils.EnCulture)},
                {"BboxMaxX", BboxMaxX.ToString(Utils.EnCulture)},
                {"BboxMaxY", BboxMaxY.ToString(Utils.EnCulture)},
                {"SinceDate", SinceDate},
				{"pagesize", pageSize.ToString()},
                {"page",page.ToString()}

            };

			var tcs = new TaskCompletionSource<ResponseData>();
			// Uses a 300 second timeout, compared with 120 seconds for the MaxRec variants below.
			MakeRequest("GetFeaturesSinceDateStringMaxRec3DPaging", request, r =>
			{
				tcs.SetResult(r);
			}, TimeSpan.FromSeconds(300), false, true);
			return tcs.Task;
		}

		/// <summary>
		/// Sends a record cap (MaxRec) instead of paging values. Unlike the 3D variant below, it
		/// sends no add3D key and calls the action without the 3D suffix.
		/// </summary>
		public void GetFeaturesSinceDateStringMaxRecAsync(string UserID, string UserPWord, string Theme, string FeatureFormat, int CS, double BboxMinX, double BboxMinY, double BboxMaxX, double BboxMaxY, string SinceDate, int MaxRec)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureFormat", FeatureFormat);
			request.Add("CS",  CS.ToString());

			// Coordinates are formatted with Utils.EnCulture instead of the current culture, so
			// the text does not change with the device's settings.
			request.Add("BboxMinX", BboxMinX.ToString(Utils.EnCulture));
			request.Add("BboxMinY", BboxMinY.ToString(Utils.EnCulture));
			request.Add("BboxMaxX", BboxMaxX.ToString(Utils.EnCulture));
			request.Add("BboxMaxY", BboxMaxY.ToString(Utils.EnCulture));
			request.Add("SinceDate", SinceDate);
			request.Add("MaxRec", MaxRec.ToString());

			MakeRequest("GetFeaturesSinceDateStringMaxRec", request, r =>
			{
				GetFeaturesSinceDateStringMaxRecCompleted?.Invoke(this, r);
			}, TimeSpan.FromSeconds(120), false, true);
		}

		/// <summary>
		/// Differs from the method above only in the add3D key and the action name. Both raise the
		/// same completed event, so when both are in flight their results cannot be told apart by
		/// event.
		/// </summary>
		public void GetFeaturesSinceDateStringMaxRec3dAsync(string UserID, string UserPWord, string Theme, string FeatureFormat, int CS, double BboxMinX, double BboxMinY, double BboxMaxX, double BboxMaxY, string SinceDate, int MaxRec)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureFormat", FeatureFormat);
			request.Add("CS",  CS.ToString());
			request.Add("add3D",  "2");

			request.Add("BboxMinX", BboxMinX.ToString(Utils.EnCulture));
			request.Add("BboxMinY", BboxMinY.ToString(Utils.EnCulture));
			request.Add("BboxMaxX", BboxMaxX.ToString(Utils.EnCulture));
			request.Add("BboxMaxY", BboxMaxY.ToString(Utils.EnCulture));
			request.Add("SinceDate", SinceDate);
			request.Add("MaxRec", MaxRec.ToString());


			MakeRequest("GetFeaturesSinceDateStringMaxRec3D", request, r =>
			{
				GetFeaturesSinceDateStringMaxRecCompleted?.Invoke(this, r);
			}, TimeSpan.FromSeconds(120), false, true);


		}

		/// <summary>
		/// Shared by SaveOrUpdateFeatureStrAsync, SaveOrUpdateFeatureWithMailStrAsync and
		/// SaveOrUpdateFeatureWithMailXmlAsync.
		/// </summary>
		public event EventHandler<ResponseData> SaveOrUpdateFeatureStrCompleted;

		[Obsolete]
		public void SaveOrUpdateFeatureStrAsync(string UserID,string UserPWord,string Theme,string FeatureFormat,int CS,string GeoFeature,string FeatureID)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureFormat", FeatureFormat);
			request.Add("CS",  CS.ToString());
			request.Add("GeoFeature", GeoFeature);
			request.Add("FeatureID", FeatureID);
			

			MakeRequest("SaveOrUpdateFeatureStr", request, r =>
			{
				SaveOrUpdateFeatureStrCompleted?.Invoke(this, r);
			}, false);
		}

	

		[Obsolete]
		public void SaveOrUpdateFeatureWithMailStrAsync(string UserID, string UserPWord, string Theme, string FeatureFormat, int CS, string GeoFeature, string FeatureID)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID", UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureFormat", FeatureFormat);
			request.Add("CS", CS.ToString());
			request.Add("GeoFeature", GeoFeature);
			request.Add("FeatureID", FeatureID);
			// mailaddr is sent as an empty string because the method has no parameter for it.
			request.Add("mailaddr", "");

			MakeRequest("SaveOrUpdateFeatureWithMailStr", request, r =>
			{
				SaveOrUpdateFeatureStrCompleted?.Invoke(this, r);
			}, false);
		}

		/// <summary>
		/// Unlike the two obsolete Str variants, this one adds the strEmei key. It also passes true
		/// as the final MakeRequest flag where those pass false.
		/// </summary>
		public void SaveOrUpdateFeatureWithMailXmlAsync(string UserID, string UserPWord, string Theme, string FeatureFormat, int CS, string GeoFeature, string FeatureID, string Emei)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei", Emei);
			request.Add("UserID", UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureFormat", FeatureFormat);
			request.Add("CS", CS.ToString());
			request.Add("GeoFeature", GeoFeature);
			request.Add("FeatureID", FeatureID);
			request.Add("mailaddr", "");

			MakeRequest("SaveOrUpdateFeatureXML", request, r =>
			{
				SaveOrUpdateFeatureStrCompleted?.Invoke(this, r);
			}, true);
		}

		public event EventHandler<ResponseData> SendEmailPOICompleted;

		/// <summary>
		/// Credentials go under the keys UID and PWD here, not UserID and UserPWord as in the other
		/// methods.
		/// </summary>
		public void SendEmailPOI(string strEmei, string UserID, string UserPWord, string Theme, string FeatureID, string senderEmailAddr, string mailaddr, string message)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei", strEmei);
			request.Add("UID", UserID);
			request.Add("PWD", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureID", FeatureID);
			request.Add("senderEmailAddr", senderEmailAddr);
			request.Add("mailaddr", mailaddr);
			request.Add("message", message);



			MakeRequest("SendEmailPOI", request, r =>
			{
				SendEmailPOICompleted?.Invoke(this, r);
			}, true);
		}



		/// <summary>
		/// Raised by both SaveOrUpdateImageV2WithTextAsync and SaveOrUpdateImageXMLAsync.
		/// </summary>
		public event EventHandler<ResponseData> SaveOrUpdateImageV2WithTextCompleted;

		[Obsolete]
		public void SaveOrUpdateImageV2WithTextAsync(string UserID, string UserPWord, string Theme, Guid FeatureID, int? PictureNum, byte[] Image, string Text)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			// Guid.ToString() gives the default 36-character form with hyphens.
			request.Add("FeatureID", FeatureID.ToString());
			// A null PictureNum or a null Image leaves its key out of the request entirely, so no
			// empty value is sent. Image bytes go as Base64, where every 3 bytes become 4
			// characters; a 300-byte image becomes 400 characters.
			if (PictureNum.HasValue)
				request.Add("PictureNum", PictureNum.Value.ToString());
			if (Image != null)
				request.Add("Image", Convert.ToBase64String(Image));
			request.Add("Text", Text);

			MakeRequest("SaveOrUpdateImageV2WithText", request, r =>
			{
				SaveOrUpdateImageV2WithTextCompleted?.Invoke(this, r);
			}, TimeSpan.FromSeconds(200), false);

		}

		/// <summary>
		/// Takes the same fields as SaveOrUpdateImageV2WithTextAsync plus strEmei. It uses a 300
		/// second timeout instead of 200 and passes true as the last flag.
		/// </summary>
		public void SaveOrUpdateImageXMLAsync(string UserID, string UserPWord, string Theme, Guid FeatureID, int? PictureNum, byte[] Image, string Text,string Emei)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei",  Emei);
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureID", FeatureID.ToString());
			if (PictureNum.HasValue)
				request.Add("PictureNum", PictureNum.Value.ToString());
			if (Image != null)
				request.Add("Image", Convert.ToBase64String(Image));
			request.Add("Text", Text);

			MakeRequest("SaveOrUpdateImageXML", request, r =>
			{
				SaveOrUpdateImageV2WithTextCompleted?.Invoke(this, r);
			}, TimeSpan.FromSeconds(300), true);


		}

		public event EventHandler<ResponseData> SaveOrUpdateImageV2Completed;

		/// <summary>
		/// Matches the WithText variant but sends no Text key and reports through its own event.
		/// </summary>
		[Obsolete]
		public void SaveOrUpdateImageV2Async( string UserID,  string UserPWord,  string Theme,  Guid FeatureID,  int? PictureNum,  byte[] Image)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureID", FeatureID.ToString());
			if (PictureNum.HasValue)
				request.Add("PictureNum", PictureNum.Value.ToString());
			if (Image != null)
				request.Add("Image", Convert.ToBase64String(Image));
			

			MakeRequest("SaveOrUpdateImageV2", request, r =>
			{
				SaveOrUpdateImageV2Completed?.Invoke(this, r);
			}, TimeSpan.FromSeconds(200), false);

		}



		/// <summary>
		/// Both DeleteFeatureStrAsync and DeleteFeatureXMLAsync raise this event.
		/// </summary>
		public event EventHandler<ResponseData> DeleteFeatureStrCompleted;

		[Obsolete]
		public void DeleteFeatureStrAsync(string UserID, string UserPWord, string Theme, string FeatureID)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureID", FeatureID);

			MakeRequest("DeleteFeatureStr", request, r =>
			{
				DeleteFeatureStrCompleted?.Invoke(this, r);
			}, false);
		}

		public void DeleteFeatureXMLAsync(string UserID, string UserPWord, string Theme, string FeatureID, string Emei)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei", Emei);
			request.Add("UserID", UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			request.Add("FeatureID", FeatureID);

			MakeRequest("DeleteFeatureXML", request, r =>
			{
				DeleteFeatureStrCompleted?.Invoke(this, r);
			}, true);
		}


		public event EventHandler<ResponseData> GetDeletedFeaturesSinceDateCompleted;

		public void GetDeletedFeaturesSinceDateAsync(string UserID, string UserPWord, string Theme, DateTime SinceDate)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			// The date is sent in 24-hour form without fractional seconds or an offset, so only
			// the clock value of SinceDate is sent, whatever its Kind.
			request.Add("SinceDate", SinceDate.ToString("yyyy-MM-ddTHH:mm:ss"));

			MakeRequest("GetDeletedFeaturesSinceDateString", request, r =>
			{
				GetDeletedFeaturesSinceDateCompleted?.Invoke(this, r);
			}, false);
		}

		public event EventHandler<ResponseData> GetServerTimeOffsetToUTCCompleted;

		public void GetServerTimeOffsetToUTCAsync()
		{
			// Takes no parameters, but an empty dictionary is still passed to MakeRequest.
			var request = new Dictionary<string, string>();

			MakeRequest("GetServerTimeOffsetToUTC", request, r =>
			{
				GetServerTimeOffsetToUTCCompleted?.Invoke(this, r);
			}, false);
		}



		public event EventHandler<ResponseData> GetServerTimeCompleted;

		public void GetServerTimeAsync()
		{
			var request = new Dictionary<string, string>();

			MakeRequest("GetServerTime", request, r =>
			{
				GetServerTimeCompleted?.Invoke(this, r);
			}, false);
		}

		public event EventHandler<ResponseData> GetPosStatusXMLCompleted;

		public void GetPosStatusXML(string userName, string password, string emeiNumber, double latidude, double longitude)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei", emeiNumber);
			request.Add("UserID", userName);
			request.Add("UserPWord", password);
			// x carries the longitude and y the latitude, the reverse of the parameter order.
			request.Add("x", longitude.ToString(Utils.EnCulture));
			request.Add("y", latidude.ToString(Utils.EnCulture));

			MakeRequest("GetPosStatusXML", request, r =>
			{
				GetPosStatusXMLCompleted?.Invoke(this, r);
			}, true);
		}


		public event EventHandler<ResponseData> FixIntersectionsCompleted;

		public void FixIntersections(string UserID, string UserPWord, string Theme, List<string> FeatureIDList)
		{
			var request = new Dictionary<string, string>();
			request.Add("UserID",  UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("Theme", Theme);
			// Ids are joined with semicolons, so a list of "a" and "b" becomes "a;b". An empty
			// list sends an empty string, and a null list makes string.Join throw before any
			// request is made.
			request.Add("FeatureIDList", string.Join(";",FeatureIDList));

			MakeRequest("FixIntersections", request, r =>
			{
				FixIntersectionsCompleted?.Invoke(this, r);
			}, false);
		}


		/// <summary>
		/// Returns a Task without a TaskCompletionSource: the callback stores its response in a
		/// captured local, and the method awaits until that local is set.
		/// </summary>
		public async Task<ResponseData> GetCalculatedValues(string UserID, string UserPWord, string Emei, string geometry, string valueCodeList)
		{
			var request = new Dictionary<string, string>();
			request.Add("strEmei", Emei);
			request.Add("UserID", UserID);
			request.Add("UserPWord", UserPWord);
			request.Add("geometry", geometry);
			request.Add("valueCodeList", valueCodeList);

			ResponseData resp = null;

			MakeRequest("GetCalculatedValues", request, r =>
			{
				resp = r;
			}, true);

			// Checks every 100 ms. The method returns only after the callback has stored a
			// non-null response, so a null response, or a callback that never runs, keeps it
			// waiting forever.
			while (resp == null)
			{
				await Task.Delay(100);
			}



			return resp;
		}

		/// <summary>
		/// These two overrides return the GDBOX constants. IxveTixSoapClient returns the GARTATRO
		/// constants from the same base class instead.
		/// </summary>
		protected override string GetActionUrl()
		{
			return GDBOX_ACTION_URL;
		}

		protected override string GetRequestUrl()
		{
			return GDBOX_REQUEST_URL;
		}


	}
}
