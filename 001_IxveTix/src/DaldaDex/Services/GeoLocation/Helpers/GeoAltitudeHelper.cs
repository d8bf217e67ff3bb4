/*
 * Looks up terrain altitude for a point by trying two HTTP elevation services in turn, returning
 * null if both fail. The GML variant first parses the geometry through a DrawLinePolygonPage and
 * uses the center of its envelope.
 */
using IxveTix;
using Microsoft.Maui.Devices.Sensors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OsmSharp.Math.Geo;
using System.Globalization;
using System.Net.Http;

namespace DaldaDex.Services.GeoLocation.Helpers
{
    public class GeoAltitudeHelper
    {
        public static async Task<double?> GetAltitudeFromGmlString(string gml, DrawLinePolygonMode gmlMode)
        {
            if (string.IsNullOrEmpty(gml))
                return null;

            try
            {
                // The page is built only to parse the geometry; Mode is assigned before Position,
                // and then the envelope center is read.
                DrawLinePolygonPage page = new DrawLinePolygonPage(null);
                page.Mode = gmlMode;
                page.Position = gml;
                GeoCoordinate center = page.Envelope.Center;
                return await GetAltitude(center.Latitude, center.Longitude);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static async Task<double?> GetAltitude(double latitude, double longitude)
        {

            try
            {
                var link = $"https://services.datafordeler.dk/DHMTerraen/DHMKoter/1.0.0/GEOREST/HentKoter?format=json&username=YOUR_USERNAME&password=YOUR_PASSWORD&georef=EPSG:4326&geop=";
                // ToString uses the current culture, so a decimal comma is swapped for a dot, for
                // example 12,5 becomes 12.5. The point is written longitude first.
                link += $"POINT({longitude.ToString().Replace(',', '.')} {latitude.ToString().Replace(',', '.')})";
                var request = new HttpClient();
                var response = await request.GetStringAsync(ServiceUrls.Resolve(link));
                var jobj = JObject.Parse(response);
                // Takes the first result's value; any missing key, parse error or HTTP failure
                // falls through to the second service.
                return (double)jobj["HentKoterRespons"]["data"][0]["kote"];
            }
            catch (Exception)
            {
            }

            try
            {
                // Uses the invariant culture and puts latitude first.
                var link = $"https://maps.googleapis.com/maps/api/elevation/json?locations={latitude.ToString(CultureInfo.InvariantCulture)},{longitude.ToString(CultureInfo.InvariantCulture)}&key=YOUR_API_KEY";
                var request = new HttpClient();
                var response = await request.GetStringAsync(ServiceUrls.Resolve(link));
                var jobj = JObject.Parse(response);
                return (double)jobj["results"][0]["elevation"];
            }
            catch (Exception)
            {
            }

            // Reached only when both services failed.
            return null;
        }

    }
}
