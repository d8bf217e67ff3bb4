/*
 * Lets the user cache background map tiles for a fixed area over a chosen zoom range, delete that
 * cache, and fetch features for checked themes within the current viewport. BuildLayout turns the
 * configured themes into pickers, checkboxes and several lists that are kept parallel by index.
 * The later handlers rely on that index alignment. DoCacheDownload and DoSync each run on a
 * background task and fetch one request at a time, blocking on an AutoResetEvent until each
 * asynchronous callback signals. They send progress and button-state changes back through
 * Device.BeginInvokeOnMainThread.
 */
using CommunityToolkit.Maui.Views;
using IxveTix.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using OsmSharp.Math.Geo;
using OsmSharp.Osm;
using OsmSharp.Osm.Tiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Localization = DaldaDex.Localization;

namespace IxveTix
{
  /// <summary>
  /// Page built entirely in code: the constructor arguments fix the caching area and the source of
  /// the current map state.
  /// </summary>
  internal class CacheManagerPage : ContentPage
  {
    Configuration config;
    List<XElement> gdbThemes, bgMapThemes;

    private StackLayout mainLayout;
    private StackLayout header;
    ProgressBar progressBar;
    Label cacheDateLabel, percentLabel, headerLabel;
    ICacheManagerHelper helper;
    private Button syncSelectedButon;
    private Picker pickerMapTheme;
    private Picker pickerFrom;
    private Picker pickerTo;
    private Button createCacheButton;
    private Button deleteCacheButton;
    /// <summary>
    /// Lyrs value of each usable map theme, which also names that theme's cache subdirectory;
    /// index-aligned with urls and the map picker items.
    /// </summary>
    List<string> lyrses;
    /// <summary>
    /// Tile URL template for each usable map theme; after BuildLayout, non-Params entries end in
    /// {x}, {y} and {z} placeholders.
    /// </summary>
    List<string> urls;
    List<CheckBox> checkBoxList;
    List<Label> checkBoxLabelsList;
    /// <summary>
    /// Titles of the gdbThemes, in the same order as checkBoxList and checkBoxLabelsList.
    /// </summary>
    List<string> checkBoxThemes;
    /// <summary>
    /// Area whose tiles are cached; syncing uses the helper's current viewport instead.
    /// </summary>
    GeoCoordinateBox bbox;

    public CacheManagerPage(GeoCoordinateBox bbox, ICacheManagerHelper helper)
    {
      this.bbox = bbox;
      this.helper = helper;
      PageHelper.SetupAreaPage(this);
      BuildLayout();
    }

    private void BuildLayout()
    {
      config = GlobalStorage.Config;
      mainLayout = new StackLayout { Padding = new Thickness(20, 0, 20, 0) };
      header = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };

      checkBoxList = new List<CheckBox>();
      checkBoxLabelsList = new List<Label>();

      checkBoxThemes = new List<string>();

      lyrses = new List<string>();
      urls = new List<string>();

      bgMapThemes = config.GetBgMapThemes();
      gdbThemes = config.GetGDropBoxThemes(false);

      cacheDateLabel = new Label { Text = Localization.StringResource.cacheDateMade };
      percentLabel = new Label { Text = "0%", HorizontalOptions = LayoutOptions.Center };
      progressBar = new ProgressBar { Progress = 0 };
      headerLabel = new Label
      {
        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
        Text = Localization.StringResource.cacheManagerName,
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalOptions = LayoutOptions.CenterAndExpand
      };
      var cancelButton = new Button
      {
        Text = Localization.StringResource.cancel,
        HorizontalOptions = LayoutOptions.Start
      };
      cancelButton.Clicked += CancelButton_Clicked;

      createCacheButton = new Button { Text = Localization.StringResource.createCacheButton };
      createCacheButton.Clicked += CreateCacheButton_Clicked;

      deleteCacheButton = new Button { Text = Localization.StringResource.deleteCacheButton };
      deleteCacheButton.Clicked += DeleteCacheButton_Clicked;



      syncSelectedButon = new Button { Text = Localization.StringResource.syncSelectedButton };
      syncSelectedButon.Clicked += SyncSelectedButon_Clicked;


      pickerMapTheme = new Picker();

      // lyrses, urls and the map picker get one entry per theme not skipped here, in theme order.
      // DoCacheDownload reads the lists by the map picker's selected index, so they must keep the
      // same order.
      foreach (var mapTheme in bgMapThemes)
      {
        string url = mapTheme.Attribute("URL").Value;
        // Themes whose URL contains either substring get no list entry and no picker item, so list
        // indexes can differ from bgMapThemes indexes.
        if (url.Contains("here") || url.Contains("google"))
          continue;
        // Non-Params themes get their Lyrs value and x/y/z placeholders appended; DoCacheDownload
        // later replaces the placeholders per tile.
        if (mapTheme.Attribute("Type").Value != "Params")
          url += mapTheme.Attribute("Lyrs").Value + "&x={x}&y={y}&z={z}";

        lyrses.Add(mapTheme.Attribute("Lyrs").Value);
        urls.Add(url);
        pickerMapTheme.Items.Add(mapTheme.Attribute("Title").Value);
        bool visible = mapTheme.Attribute("Visible").Value == "1";
        // If several themes are visible, the last one stays selected.
        if (visible)
          pickerMapTheme.SelectedIndex = pickerMapTheme.Items.Count - 1;
      }
      // With no visible theme, the first usable theme is selected.
      if (pickerMapTheme.SelectedIndex < 0)
        pickerMapTheme.SelectedIndex = 0;

      pickerMapTheme.SelectedIndexChanged += PickerMapTheme_SelectedIndexChanged;
      pickerFrom = new Picker();
      pickerTo = new Picker();
      // Items are the strings "1" to "20", so a zoom level equals its index plus one.
      for (int i = 1; i <= 20; i++)
      {
        pickerFrom.Items.Add(i.ToString());
        pickerTo.Items.Add(i.ToString());
      }
      // The cast drops any fraction: a zoom of 12.7 gives 12, index 11, which shows "12".
      pickerFrom.SelectedIndex = (int)helper.CurrentMapZoom - 1;
      // Index 17 preselects zoom 18 as the upper bound.
      pickerTo.SelectedIndex = 17;
      pickerFrom.HorizontalOptions = LayoutOptions.FillAndExpand;
      pickerTo.HorizontalOptions = LayoutOptions.FillAndExpand;

      header.Children.Add(cancelButton);
      header.Children.Add(headerLabel);

      mainLayout.Children.Add(new Label { Text = Localization.StringResource.mapLabelName });
      mainLayout.Children.Add(pickerMapTheme);
      mainLayout.Children.Add(deleteCacheButton);

      mainLayout.Children.Add(new Label { Text = Localization.StringResource.zoomLabel });

      mainLayout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { new Label { Text = Localization.StringResource.From, VerticalOptions = LayoutOptions.Center }, pickerFrom, new Label { Text = Localization.StringResource.To, VerticalOptions = LayoutOptions.Center }, pickerTo } });
      mainLayout.Children.Add(createCacheButton);
      mainLayout.Children.Add(cacheDateLabel);
      mainLayout.Children.Add(new BoxView());
      mainLayout.Children.Add(progressBar);
      mainLayout.Children.Add(percentLabel);


      var gdbLayout = new StackLayout {  Orientation = StackOrientation.Vertical };

      // Builds one checkbox, title and status label per theme in gdbThemes order, so DoSync can
      // use the same index for the theme, its checkbox and its status label.
      foreach (var gdbTheme in gdbThemes)
      {
        var checkBox = new CheckBox();
        string title = gdbTheme.Attribute("Title").Value;


        
        checkBoxThemes.Add(title);
        var checkBoxLabel = new Label { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand };
        checkBoxList.Add(checkBox);
        checkBoxLabelsList.Add(checkBoxLabel);
        gdbLayout.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { checkBox, new Label { Text = title, VerticalOptions = LayoutOptions.Center }, checkBoxLabel } });
    
      }

      mainLayout.Children.Add(gdbLayout);
      mainLayout.Children.Add(syncSelectedButon);


      var layout = new StackLayout();
      layout.Children.Add(header);

      layout.Children.Add(new ScrollView { Content = mainLayout });

      if (DeviceInfo.Platform == DevicePlatform.iOS)
      {
        mainLayout.Padding = new Thickness(20);
        Utils.SetupPageContentForIOS(layout, header, new Layout[] { gdbLayout });
      }
      
      
      if (DeviceInfo.Platform == DevicePlatform.Android)
      {
        mainLayout.Padding = new Thickness(10);        
      }

      Content = layout;
    }

    private void PickerMapTheme_SelectedIndexChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Sets a theme row's status label to the feature count parsed for that row.
    /// </summary>
    private void ShowPoiDowloaded(int index, int count)
    {
      Device.BeginInvokeOnMainThread(() =>
      {        
        checkBoxLabelsList[index].Text = (count).ToString() +  Localization.StringResource.cacheSyncEndDownload;
      });
    }

    private void ShowPoiSyncing(int index)
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        checkBoxLabelsList[index].Text = Localization.StringResource.cacheSyncStartDownload;
      });
    }

    /// <summary>
    /// Fetches features for each checked theme inside the current viewport, one theme at a time,
    /// and writes each row's status as it goes.
    /// </summary>
    private void DoSync()
    {
      var bbox = helper.CurrentViewPort;

      // Nothing happens, and the button stays enabled, without config, network or a viewport.
      if (GlobalStorage.Config == null || !Utils.IsNetworkAvailible() || bbox == null)
        return;

      syncSelectedButon.IsEnabled = false;
      // A fixed early date, so the request covers features since then rather than only recent
      // changes.
      string sinceDate = "2001-01-01";

      Task.Factory.StartNew(() =>
      {
        GeoDropBoxSoapLient geoDropBoxSoapLient = new GeoDropBoxSoapLient();

        AutoResetEvent loadEvent = new AutoResetEvent(false);
        int currentIndex = 0;
        string themeLocalName = null;
        // The handler reads currentIndex and themeLocalName, which the loop sets before each
        // request. This works because the loop waits for the event before it moves on to the next
        // theme.
        geoDropBoxSoapLient.GetFeaturesSinceDateStringMaxRecCompleted += (object o, ResponseData args) =>
        {
          if (args.Code == ResponseCode.OK && args.ContentStream != null)
          {
            int count = Feature.ParseCsvAndSaveList(args, themeLocalName);

            ShowPoiDowloaded(currentIndex, count);
          }
          // Set even when the response fails, so the loop's WaitOne returns.
          loadEvent.Set();
        };

        for (int i = 0; i < gdbThemes.Count; i++)
        {
          currentIndex = i;

          if (checkBoxList[i].IsChecked)
          {
            loadEvent.Reset();
            try
            {
              string username =  gdbThemes[i].Attribute("GDBUserName").Value;
              string password = gdbThemes[i].Attribute("GDBPW").Value;
              // The theme name on the server is GDBThemeName when that attribute exists, otherwise
              // Name.
              string gdbTheme = gdbThemes[i].Attribute("GDBThemeName") != null ? gdbThemes[i].Attribute("GDBThemeName").Value : gdbThemes[i].Attribute("Name").Value;

                 
              themeLocalName = gdbThemes[i].Attribute("Name").Value;


              geoDropBoxSoapLient.GetFeaturesSinceDateStringMaxRecAsync(username, password, gdbTheme,
              "TXTCSV", 4326,
              bbox.MinLon, bbox.MinLat, bbox.MaxLon, bbox.MaxLat,
              sinceDate, 0);
              ShowPoiSyncing(currentIndex);
            }
            catch (Exception ex)
            {
              // A request that throws before it is sent never fires the completion handler, so the
              // event is set here to keep WaitOne from blocking.
              loadEvent.Set();
            }
            loadEvent.WaitOne();
          }
        }


        
      }).ContinueWith((task) =>
      {
        // Re-enables the button when the task ends, however the loop exits.
        Device.BeginInvokeOnMainThread(() =>
        {
          syncSelectedButon.IsEnabled = true;
        });
      }
      );
    }

    private void SyncSelectedButon_Clicked(object sender, EventArgs e)
    {
      // Clears every row's status label before a new sync starts.
      foreach (var label in checkBoxLabelsList)
        label.Text = "";
        
      DoSync();
    }

    private  void CreateCacheButton_Clicked(object sender, EventArgs e)
    {
      int fromZoom;
      int toZoom;
      List<TileRange> rangeList;
      int tilesCount;
      try
      {
        // Picker indexes map to zoom levels by adding one. If From is above To, the loop adds no
        // ranges and tilesCount stays 0.
        fromZoom = pickerFrom.SelectedIndex + 1;
        toZoom = pickerTo.SelectedIndex + 1;

        rangeList = new List<TileRange>();
        tilesCount = 0;
        for (int i = fromZoom; i <= toZoom; i++)
        {
          // Tile counts add up over levels: for example, ranges of 4, 9 and 30 tiles give
          // tilesCount 43, which the confirmation message shows.
          var range = TileRange.CreateAroundBoundingBox(bbox, i);
          rangeList.Add(range);
          tilesCount += range.Count;
        }

        string message = String.Format(Localization.StringResource.cacheDownloadQuestion, tilesCount);
        // DisplayAlert returns true when the accept button is pressed, so the download runs only
        // after the user confirms.
        DisplayAlert(Localization.StringResource.appTitle, message, Localization.StringResource.ok, Localization.StringResource.cancel).ContinueWith(t =>
         {
           if (t.Result)
           {
             DoCacheDownload(rangeList, tilesCount);
           }
         });
      }
      catch (Exception ex)
      {
        // Reached when building the tile ranges throws.
        DisplayAlert(Localization.StringResource.appTitle, Localization.StringResource.cacheError, Localization.StringResource.ok);
      }

      
    }

    /// <summary>
    /// Downloads every tile in rangeList that is not yet cached, one request at a time, and reports
    /// progress for each tile.
    /// </summary>
    void DoCacheDownload(List<TileRange> rangeList, int tilesCount)
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        progressBar.Progress = 0;
        percentLabel.Text = "0%";
        createCacheButton.IsEnabled = false;
      });
      // Theme URL and subdirectory come from the map picker index, using the index alignment set
      // up in BuildLayout.
      string urlTemplate = urls[pickerMapTheme.SelectedIndex];

      string directory = lyrses[pickerMapTheme.SelectedIndex];
      Task.Factory.StartNew(() =>
      {
        IFileSaveLoad fileSaveLoad = DependencyService.Get<IFileSaveLoad>();
        AutoResetEvent loadEvent = new AutoResetEvent(false);


        int tilesDownload = 0;

        foreach (var tileRange in rangeList)
        {
          foreach (var tile in tileRange)
          {
            string url = urlTemplate.Replace("{x}", tile.X.ToString()).Replace("{y}", tile.Y.ToString()).Replace("{z}", tile.Zoom.ToString());

            // The file name comes from the stable hash of the concrete tile URL, so the same tile
            // of the same theme always maps to the same file in that theme's subdirectory.
            string fileName = Path.Combine("cache", directory) + "\\" + url.GetStableHashCode() + ".cache";
            Stream fileStream = fileSaveLoad.OpenFile(fileName);
            // A zero-length stream counts as not yet cached; a tile whose file already has content
            // is skipped without a request.
            if (fileStream.Length == 0)
            {
              loadEvent.Reset();

              var httpWebRequest = WebRequest.CreateHttp(url);


              // The request is passed as AsyncState so the callback can call EndGetResponse. The
              // worker blocks at WaitOne until the callback finishes, so fileStream is still open
              // while the response is copied into it.
              httpWebRequest.BeginGetResponse(iar =>
              {

                try
                {
                  var response = (HttpWebRequest)iar.AsyncState;
                  Stream stream = response.EndGetResponse(iar).GetResponseStream();

                  stream.CopyTo(fileStream);
                  stream.Dispose();
                }
                catch
                {

                }

                // Set after both success and failure, so a failed tile also lets the loop
                // continue.
                loadEvent.Set();
              }, httpWebRequest);

              loadEvent.WaitOne();
            }

            fileStream.Dispose();
            // Every tile counts toward progress, whether it was already cached, downloaded or
            // failed.
            tilesDownload++;
            ShowCacheProgress(tilesDownload, tilesCount);
          }
        }
      }).ContinueWith((t) =>
      {
        Device.BeginInvokeOnMainThread(() =>
       {
         createCacheButton.IsEnabled = true;
         PickerMapTheme_SelectedIndexChanged(null, EventArgs.Empty);
         // Restores the delete button, which DeleteCacheButton_Clicked leaves disabled with a
         // changed text.
         deleteCacheButton.IsEnabled = true;
         deleteCacheButton.Text = Localization.StringResource.deleteCacheButton;
       });
      });
    }

    private void ShowCacheProgress(int tilesDownload, int tilesCount)
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        // Percent of tiles handled: 50 of 200 gives (100/200)*50 = 25, so the bar shows 0.25 and
        // the label shows "25.00%".
        double percent = ((100.0 / tilesCount) * tilesDownload);
        progressBar.Progress = (percent) / 100.0;
        percentLabel.Text = percent.ToString("0.00") + "%";
      });
    }

    private void DeleteCacheButton_Clicked(object sender, EventArgs e)
    {
      // The button stays disabled after the delete completes and is re-enabled only when a cache
      // download finishes.
      deleteCacheButton.IsEnabled = false;
      deleteCacheButton.Text = Localization.StringResource.cacheDeleting;
      // Deletes the whole cache directory, covering every map theme's subdirectory; the callback
      // only updates the button text.
      DependencyService.Get<IFileSaveLoad>().DeleteDirectory("cache", (o,args) =>
      {
        Device.BeginInvokeOnMainThread(() =>
        {
          deleteCacheButton.Text = Localization.StringResource.cacheDeleteComplete;
        });
      });

    }

    private void CancelButton_Clicked(object sender, EventArgs e)
    {
      Navigation.PopAsync();
    }
  }

}
