/*
 * Runs address search for a SearchHelper autocomplete view through an address web service. When
 * the text has two or more characters, each change starts an asynchronous autocomplete request.
 * Its results refill placeList, mapping each suggestion text to an address id, and the list is
 * then shown on the main thread. Picking a suggestion looks up that id and reads the access point
 * coordinates. On the main thread it then centres the map there, pops the parent page and clears
 * the entry. An exception in either callback is caught and nothing further happens.
 */
#region

using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

#endregion

namespace IxveTix.Model.Searchers;

public class DawaSearcher : SearchHelper
{
    /// <summary>
    /// Only suggestions whose type equals this value keep an id; every other suggestion is stored
    /// with an empty string.
    /// </summary>
    private static readonly string AddressType = "adresse";

    public DawaSearcher(XLabs.Forms.Controls.AutoCompleteView entry, MainPage map, Page parent)
        : base(entry, map, parent)
    {
    }

    protected override void OnSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
    {
        var adgangsadresseid = placeList[(string)e.SelectedItem];
        // Suggestions that were not addresses were stored with an empty id, so selecting one sends
        // no request.
        if (adgangsadresseid.Equals(string.Empty)) return;

        var request = WebRequest.CreateHttp(ServiceUrls.Resolve($"http://dawa.aws.dk/adresser/{adgangsadresseid}"));
        request.BeginGetResponse(iar =>
        {
            try
            {
                // The request object was passed as the async state, which is how the callback gets
                // it back to end the call.
                var webRequest = (HttpWebRequest)iar.AsyncState;
                var webResponse = webRequest.EndGetResponse(iar);
                var strResult = string.Empty;
                using (var sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    strResult = sr.ReadToEnd();
                }

                // The coordinates are nested under adgangsadresse, adgangspunkt and koordinater as
                // a two-element array.
                var adressepunkt = JToken.Parse(strResult)["adgangsadresse"]["adgangspunkt"]["koordinater"];
                var coordinates = adressepunkt.Select(c => (string)c).ToArray();
                // Element 1 is passed as the first GeoCoordinate argument and element 0 as the
                // second, both parsed with Utils.EnCulture rather than the device culture.
                var pos = new OsmSharp.Math.Geo.GeoCoordinate(double.Parse(coordinates[1], Utils.EnCulture),
                    double.Parse(coordinates[0], Utils.EnCulture));


                // The response callback does not run on the UI thread, so the changes to the map,
                // navigation and entry are posted to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _map.MapControlExtention.MapCenter = pos;
                    _parent.Navigation.PopAsync();
                    _searchEntry.Clear();
                });
            }
            catch (Exception)
            {
            }
        }, request);
    }

    protected override void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // With fewer than two characters no request is made, and the previous suggestions stay as
        // they are.
        if (_searchEntry.Text.Length < 2) return;

        var request =
            WebRequest.CreateHttp(
                ServiceUrls.Resolve($"http://dawa.aws.dk/autocomplete?q={_searchEntry.Text}&type=adresse&fuzzy="));
        request.BeginGetResponse(iar =>
        {
            try
            {
                var webRequest = (HttpWebRequest)iar.AsyncState;
                var webResponse = webRequest.EndGetResponse(iar);
                var strResult = string.Empty;
                using (var sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    strResult = sr.ReadToEnd();
                }

                var jsonResult = JArray.Parse(strResult);
                // placeList is shared with the selection handler and with any other response still
                // in flight, so it is cleared and refilled under a lock.
                lock (placeList)
                {
                    placeList.Clear();
                    foreach (var v in jsonResult)
                    {
                        var tekst = (string)v["tekst"];
                        var vtype = (string)v["type"];
                        var vid = vtype.Equals(AddressType) ? (string)v["data"]["id"] : string.Empty;
                        // The display text is the dictionary key, so when texts repeat the first
                        // id seen is kept.
                        if (!placeList.ContainsKey(tekst)) placeList.Add(tekst, vid);
                    }

                    // ShowSearchResult updates the view, so it is posted to the main thread after
                    // the list has been rebuilt.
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
