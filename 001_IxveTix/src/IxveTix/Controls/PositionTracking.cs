/*
 * Records a GPS track in the background and turns it into saved line features.
 * TogglePositionTrackerTask starts a background loop (StartTracking) that keeps adding positions
 * to a main list and to one list per front-page theme. It redraws the track on the map on the UI
 * thread. Calling TogglePositionTrackerTask with false cancels the loop and calls SaveData.
 * SaveData saves each front-page theme's segment, then may start a sync that passes the saved line
 * ids along. pointsLock guards the lists the two threads share.
 */
using System;
using System.Collections.Generic;
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map;
using OsmSharp.UI.Map.Layers;
using System.Threading;
using IxveTix.Pages;
using IxveTix.Services.GeoLocation;
using System.Threading.Tasks;
using OsmSharp.UI.Map.Styles;
using IxveTix.Helpers;
using System.Xml.Linq;
using System.Linq;

namespace IxveTix.Controls
{
    public class PositionTracking
    {
        /// <summary>
        /// Created lazily by Instance, so every caller shares the same lists, token and layer.
        /// </summary>
        private static PositionTracking instance;
        /// <summary>
        /// Main track, and the one drawn by Refresh; it stays null until the first StartTracking,
        /// which PointCount and SaveData handle.
        /// </summary>
        private List<GeoCoordinate3d> geoCoordinatesList;
        // Held while the tracking task adds a point, and while the UI thread reads or saves the lists.
        private readonly object pointsLock = new object();
		private CancellationTokenSource cancelTokenSourceTracker;
		private CancellationToken tokenTracker;
        private LayerPrimitives trackingPoiLayer;
        private MainPage mainPage;
        private int POI_COLOR = BitConverter.ToInt32(new byte[] { 0xFF, 0x0, 0x0, 0xFF }, 0);
        private int LINE_WIDTH = 1;
        /// <summary>
        /// One entry per front-page theme, keyed by theme name, each with its own segment list that
        /// SaveData takes and resets. LoadDataCaptureFront rebuilds it at every tracking start.
        /// </summary>
        private Dictionary<string, DCFrontPageData> dataMapFrontPage = new Dictionary<string, DCFrontPageData>();
        private PositionTracking() { }

        public static PositionTracking Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PositionTracking();
                }
                return instance;
            }
        }

        /// <summary>
        /// True starts a new tracking run with a fresh cancellation source; false cancels the
        /// running loop and saves the track. The page passed on the first call is kept for all
        /// later calls.
        /// </summary>
        public void TogglePositionTrackerTask(MainPage mainPage, bool isTokenTracker)
        {
            if (this.mainPage == null)
            {
                this.mainPage = mainPage;
            }

            if (!isTokenTracker)
            {
                cancelTokenSourceTracker.Cancel();
                lock (pointsLock)
                    PositionTracking.Instance.SaveData(null, isFinishTracking: true);
                return;
            }

		    cancelTokenSourceTracker = new CancellationTokenSource();
		    tokenTracker = cancelTokenSourceTracker.Token;
            // StartTracking runs through the IBgTask service so its blocking waits stay off the UI
            // thread.
            DependencyService.Get<Services.IBgTask>().Start(() => { StartTracking(); });
        }

        private void StartTracking()
        {
            geoCoordinatesList = new List<GeoCoordinate3d>();
            trackingPoiLayer = new LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());

            LoadDataCaptureFront();

            // The starting point is taken from the last known position without the accuracy check
            // the loop applies.
            if (Geolocator.Instance.LastKnowPosition != null )
            {
                var geo3d = Geolocator.Instance.LastKnowPosition.ToGeoCoordinate3d();
                geoCoordinatesList.Add(geo3d);
                foreach (var dataItem in dataMapFrontPage.Values)
                {
                    dataItem.GeoCoordinatesList.Add(geo3d);
                }
            }
            // A do-while that checks the token only after each one-second wait, so at least one
            // iteration runs and cancellation takes effect up to one iteration late.
            do
			{
				//waiting before next point
				Task.Delay(1000).Wait();

				lock (pointsLock)
				if (Geolocator.Instance.LastKnowPosition != null && !(Geolocator.Instance.LastKnowPosition.Accuracy > GlobalStorage.Settings.TrackingGpsAccuracy))
				{
                    GeoCoordinate3d current = Geolocator.Instance.LastKnowPosition.ToGeoCoordinate3d();
                    // When no start point was seeded, the first accepted fix is added without a
                    // distance check.
                    if (geoCoordinatesList.Count == 0)
                    {
                        geoCoordinatesList.Add(current);
                        foreach (var dataItem in dataMapFrontPage.Values)
                        {
                            dataItem.GeoCoordinatesList.Add(current);
                        }
                    }
                    else
                    {
                        var last = geoCoordinatesList.Last();

                        double distGeo = current.DistanceReal(last).Value;
                        // Fixes closer than 2 (DistanceReal's value) to the previous point are
                        // dropped, so standing still doesn't pile up points. The map is redrawn
                        // only when a point is added.
                        if (distGeo >= 2)
                        {
                            geoCoordinatesList.Add(current);
                            foreach (var dataItem in dataMapFrontPage.Values)
                            {
                                dataItem.GeoCoordinatesList.Add(current);
                            }

                            Device.BeginInvokeOnMainThread(() => { mainPage.UpdateBottomTrackingBar(); Refresh(mainPage); });
                        }
                    }
				}
			} while (!tokenTracker.IsCancellationRequested);
			// After cancellation the track is drawn once more, then the layer is emptied.
			Device.BeginInvokeOnMainThread(() =>
											{
                                                Refresh(mainPage);
                                                trackingPoiLayer.Clear();
                                            });
		}

        /// <summary>
        /// The map stays empty if the front page isn't active, and then SaveData with
        /// isFinishTracking falls through to a single save of the main track.
        /// </summary>
        private void LoadDataCaptureFront()
        {
            dataMapFrontPage.Clear();
            if (mainPage.DataCaptureFrontContainer.IsFrontPageActive)
            {
                List<string> gDbFrontPageNames = GlobalStorage.Config.GetThemesAsFrontPageForm();
                foreach(string themeName in gDbFrontPageNames)
                {
                    var el = GlobalStorage.Config.GetDataCaptureAttributes(themeName);

                    string regThemeName = null;
                    // A theme without pathRegTheme saves into the theme visible with tracking.
                    if (el.Attribute("pathRegTheme") != null)
                    {
                        regThemeName = el.Attribute("pathRegTheme").Value;
                    }
                    else
                    {
                        regThemeName = GlobalStorage.Config.GetThemeVisibleWithTracking();
                    }

                    double shiftInMeters = 0;
                    if (el.Attribute("pathRegParallelShift") != null)
                    {
                        // A missing or unparsable value leaves the shift at 0, which means no
                        // parallel copy. The parse uses the current culture.
                        double.TryParse(el.Attribute("pathRegParallelShift").Value, out shiftInMeters);
                        // For example, an attribute of "250" gives 2.5.
                        shiftInMeters /= 100;   //convert to meters
                    }

                    DataCaptureFront dataCaptureFront = mainPage.DataCaptureFrontContainer.DataCaptureFrontByThemeName(themeName);
                    DCFrontPageData dataItem = new DCFrontPageData()
                    {
                        FrontThemeName = themeName,
                        RegThemeName = regThemeName,
                        ShiftInMeters = shiftInMeters,
                        Data = dataCaptureFront?.GetCurrentData(),
                        LineIds = new List<string>()
                    };
                    dataMapFrontPage.Add(themeName, dataItem);
                }
            }
        }

        public int PointCount
        {
            get 
            {
                if (geoCoordinatesList != null)
                {
                    return geoCoordinatesList.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        public async void SaveData(string themeName=null, bool isFinishTracking = false)
        {
            // At least two points are needed before anything is saved.
            if (geoCoordinatesList == null || geoCoordinatesList.Count <= 1)
            {
                //nothing to save - cancel
                return;
            }

            // Finishing saves every front-page theme's segment through the recursive call. Themes
            // that are both shifted and have more than one saved line are then queued for the
            // sync.
            if (isFinishTracking && dataMapFrontPage.Count > 0)
            {
                foreach (var dataItemKey in dataMapFrontPage.Keys)
                {
                    SaveData(dataItemKey);
                }
                SyncManager.Instance.FixIntersectionsData = new List<FixIntersectionsData>();
                foreach (var dataItem in dataMapFrontPage.Values)
                {
                    if (dataItem.LineIds.Count > 1 && dataItem.ShiftInMeters != 0)
                    {
                        SyncManager.Instance.FixIntersectionsData.Add(new FixIntersectionsData() { ThemeName = dataItem.RegThemeName, LineIds = dataItem.LineIds });
                    }
                }

                if (SyncManager.Instance.FixIntersectionsData.Count > 0)
                {
                    SyncManager.Instance.DoSync(false);
                }

                return;
            }

            List<GeoCoordinate3d> theGeoCoordinatesList = null;


            string finalThemeName = themeName;
            // With no theme given, the whole main track is saved into the theme visible with
            // tracking.
            if (themeName == null)
            {
                themeName = GlobalStorage.Config.GetThemeVisibleWithTracking();
                finalThemeName = themeName;
                theGeoCoordinatesList = geoCoordinatesList;
            }
            else
            {
                var dataItem = dataMapFrontPage[themeName];
                finalThemeName = dataItem.RegThemeName;
                theGeoCoordinatesList = dataItem.GeoCoordinatesList;
                // The segment is handed over and replaced by a fresh list.
                dataItem.GeoCoordinatesList = new List<GeoCoordinate3d>();
                if (Geolocator.Instance.LastKnowPosition != null)
                {
                    var currentGeo3d = Geolocator.Instance.LastKnowPosition.ToGeoCoordinate3d();
                    // The current position is appended to the main list and to every theme's list,
                    // so each following segment starts where this one ends. It is also appended to
                    // the taken segment unless its last point has the same latitude and longitude.
                    geoCoordinatesList.Add(currentGeo3d);
                    foreach (var c in dataMapFrontPage.Values)
                    {
                        c.GeoCoordinatesList.Add(currentGeo3d);
                    }
                    var last = theGeoCoordinatesList.Last();
                    if (last.Latitude != currentGeo3d.Latitude || last.Longitude != currentGeo3d.Longitude)
                    {
                        theGeoCoordinatesList.Add(currentGeo3d);
                    }
                }
                if (dataItem.ShiftInMeters != 0)
                {
                    // The shift is converted back to the attribute's units for CopyLine: 2.5
                    // becomes 250, and the int cast drops any remainder beyond that.
                    theGeoCoordinatesList = LineHelper.CopyLine(theGeoCoordinatesList, (int) (dataItem.ShiftInMeters * 100));
                }
                if (theGeoCoordinatesList == null)
                {
                    return;
                }
            }

            var el = GlobalStorage.Config.GetDataCaptureAttributes(finalThemeName);
            var elementsCount = el.Elements().Count();

            DataCapturePage dataCapturePage = new DataCapturePage(theGeoCoordinatesList, finalThemeName);
            dataCapturePage.DrawLinePolygonHelper = this.mainPage;

            // With more than one configured child element and no front container, the capture page
            // is opened for input. In all other cases the feature is saved directly.
            if (elementsCount > 1 && mainPage.DataCaptureFrontContainer == null)
            {
                mainPage.Navigation.PushAsync(dataCapturePage);
                dataCapturePage.OnPoiChanged += (o, arg) => { Utils.StartTimer(TimeSpan.FromMilliseconds(500), () => { mainPage.RefreshView(); return false; }); };
            }
            else
            {
                if (themeName == null || !dataMapFrontPage.ContainsKey(themeName))
				{
					await dataCapturePage.SaveDataAsync();
				}
				else
				{
					var dataItem = dataMapFrontPage[themeName];
					Feature save = await dataCapturePage.SaveDataAsync(null, dataItem.Data);
                    // The feature is saved with the data captured for this theme. The data is then
                    // reloaded for the next segment, and the server id is recorded for the
                    // intersection sync.
                    dataItem.Data = mainPage.DataCaptureFrontContainer.DataCaptureFrontByThemeName(themeName).GetCurrentData();
					dataItem.LineIds.Add(save.ServerId);
				}

                Refresh(mainPage);
                mainPage.RefreshView();
            }
        }


        private void Refresh(MainPage mainPage)
        {
            if (IsRefresh() == false)
            {
                return;
            }

            // The layer is rebuilt from a snapshot taken under pointsLock, so the background loop
            // can keep adding points while the line and the 12-sized point markers are drawn.
            trackingPoiLayer.Clear();

            GeoCoordinate3d[] pointsList;
            lock (pointsLock)
                pointsList = geoCoordinatesList.ToArray();

            trackingPoiLayer.AddPolyline(pointsList, LINE_WIDTH, POI_COLOR);

            foreach (var p in pointsList)
            {
                trackingPoiLayer.AddPoint(p, 12, POI_COLOR);
            }

            mainPage.mapControl.Map.AddLayer(trackingPoiLayer);
        }

        private bool IsRefresh()
        {
            // Drawing only happens when the theme visible with tracking is among the themes
            // returned by GetGDropBoxThemes(true), matched by their Name attribute.
            var xElements = GlobalStorage.Config.GetGDropBoxThemes(true);
            var theme = GlobalStorage.Config.GetThemeVisibleWithTracking();

            foreach (var dropBoxTheme in xElements)
            {
                if (dropBoxTheme.Attribute("Name").Value == theme)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
