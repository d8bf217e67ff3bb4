/*
 * Fills the same SearchHelper contract against a place autocomplete and place details XML service.
 * Typing two or more characters fetches predictions. Each prediction's description becomes the
 * suggestion text, and its place_id is kept as the value in placeList. Selecting a suggestion
 * requests that place's details. When the status element reads OK, the map centre moves to the
 * place's location and MakeSync is called on the main thread. The parent page is popped and the
 * entry cleared right after the details request starts, without waiting for the answer.
 */
#region

using System.Net;
using System.Xml.Linq;

#endregion

namespace IxveTix.Model.Searchers;

public class GoogleSearcher : SearchHelper
{
    public GoogleSearcher(XLabs.Forms.Controls.AutoCompleteView entry, MainPage map, Page parent)
        : base(entry, map, parent)
    {
    }

    protected override void OnSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
    {
        // The selected text is looked up in placeList to get the place_id stored by the
        // autocomplete callback.
        var placeId = placeList[(string)e.SelectedItem];
        var request =
            WebRequest.CreateHttp(
                ServiceUrls.Resolve($"https://maps.googleapis.com/maps/api/place/details/xml?placeid={placeId}&key=YOUR_GOOGLE_API_KEY"));
        request.BeginGetResponse(iar =>
        {
            try
            {
                var webRequest = (HttpWebRequest)iar.AsyncState;
                // The document's first node is taken as the response element, and its status child
                // decides whether the result is read.
                var xmlResult = (XElement)XDocument.Load(webRequest.EndGetResponse(iar).GetResponseStream()).FirstNode;
                if (xmlResult.Element("status").Value.Equals("OK"))
                {
                    var location = xmlResult.Element("result").Element("geometry").Element("location");
                    // lat becomes the first GeoCoordinate argument and lng the second, both parsed
                    // with Utils.EnCulture.
                    var pos = new OsmSharp.Math.Geo.GeoCoordinate(
                        double.Parse(location.Element("lat").Value, Utils.EnCulture),
                        double.Parse(location.Element("lng").Value, Utils.EnCulture));
                    // This callback runs on a background thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _map.MapControlExtention.MapCenter = pos;
                        // MakeSync is called after the centre changes, inside the same main-thread
                        // action.
                        _map.MakeSync();
                    });
                }
            }
            catch (Exception)
            {
            }
        }, request);
        // These lines run as soon as the request starts, so the page closes first and the map
        // moves later, when the callback completes.
        _parent.Navigation.PopAsync();
        _searchEntry.Clear();
    }

    protected override void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Below two characters no autocomplete request is sent.
        if (_searchEntry.Text.Length < 2) return;

        var request =
            WebRequest.CreateHttp(
                ServiceUrls.Resolve($"https://maps.googleapis.com/maps/api/place/autocomplete/xml?input={_searchEntry.Text}&types=address&key=YOUR_GOOGLE_API_KEY"));
        request.BeginGetResponse(iar =>
        {
            try
            {
                var webRequest = (HttpWebRequest)iar.AsyncState;
                var xmlResult = (XElement)XDocument.Load(webRequest.EndGetResponse(iar).GetResponseStream()).FirstNode;
                // If the status is not OK, or the request fails, the previous suggestions are kept.
                if (xmlResult.Element("status").Value.Equals("OK"))
                    lock (placeList)
                    {
                        placeList.Clear();
                        // Each prediction element becomes one entry; when descriptions repeat, the
                        // first place_id is kept.
                        foreach (var prediction in xmlResult.Elements("prediction"))
                        {
                            var description = prediction.Element("description").Value;
                            var vid = prediction.Element("place_id").Value;
                            if (!placeList.ContainsKey(description)) placeList.Add(description, vid);
                        }

                        // The suggestions are shown on the main thread once the rebuild under the
                        // lock is done.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ShowSearchResult();
                        });
                    }
            }
            catch (Exception)
            {
            }
        }, request);
    }
}
