/*
 * Builds a page for preparing offline data: it downloads map tiles for a fixed bounding box into a
 * local cache, deletes that cache, and downloads features for the checked themes within the
 * current viewport. The constructor reads background map entries and theme entries from the global
 * configuration, then fills a map picker, one checkbox row per theme, and two zoom pickers. The
 * chosen map is held in selectedMapValue and selectedMapIndex, which index into both mapDataList
 * and lyrses. Tile downloads and theme syncs run on background tasks that block on an
 * AutoResetEvent after each request, so requests go out one at a time, and UI updates are posted
 * back to the main thread.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services;
using DaldaDex.Controls;
using DaldaDex.Localization;
using OsmSharp.Math.Geo;
using OsmSharp.Osm.Tiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace IxveTix.Pages;

public partial class OfflineDataManagerPage : ContentPage
{
    /// <summary>
    /// Area whose tiles are cached; the theme sync uses the helper's current viewport instead.
    /// </summary>
    GeoCoordinateBox bbox;
    ICacheManagerHelper helper;
    List<XElement> gdbThemes;
    /// <summary>
    /// Filled in step with lyrses, so index i in both lists describes the same map; DoCacheDownload
    /// relies on this to pick the cache subdirectory.
    /// </summary>
    List<DCCustomPickerItem> mapDataList;
    List<XElement> bgMapThemes;
    Configuration config;
    List<string> lyrses;
    /// <summary>
    /// checkBoxList, checkBoxLabelsList and checkBoxThemes get one entry per gdbThemes element in
    /// the same order, so a single index refers to the same theme in all of them.
    /// </summary>
    List<CheckboxButton> checkBoxList;
    List<Label> checkBoxLabelsList;
    List<string> checkBoxThemes;

    /// <summary>
    /// URL template of the chosen map, also used as the storage key for its cache date.
    /// </summary>
    private string selectedMapValue;
    public int selectedMapIndex = 0;

    public OfflineDataManagerPage(GeoCoordinateBox bbox, ICacheManagerHelper helper)
    {
        PageHelper.SetupAreaPage(this);
        InitializeComponent();

        this.bbox = bbox;
        this.helper = helper;
        checkBoxList = new List<CheckboxButton>();
        checkBoxLabelsList = new List<Label>();
        checkBoxThemes = new List<string>();

        mapLabelName.Text = StringResource.mapLabelName;
        createCacheButton.Text = StringResource.createCacheButton;
        createCacheButton.Clicked += CreateCacheButton_Clicked;

        lyrses = new List<string>();
        config = GlobalStorage.Config;
        bgMapThemes = config.GetBgMapThemes();
        gdbThemes = config.GetGDropBoxThemes(false);
        mapDataList = new List<DCCustomPickerItem>();

        foreach (var bgMap in bgMapThemes)
        {
            string url = bgMap.Attribute("URL").Value;

            // Entries whose URL contains "here" or "google" are left out of the picker, so they
            // can never be chosen for caching.
            if (url.Contains("here") || url.Contains("google"))
                continue;

            // For any type other than "Params" the Lyrs value and tile placeholders are appended,
            // e.g. URL "A" with Lyrs "B" becomes "AB&x={x}&y={y}&z={z}"; "Params" URLs are used
            // unchanged.
            if (bgMap.Attribute("Type").Value != "Params")
            {
                url += bgMap.Attribute("Lyrs").Value + "&x={x}&y={y}&z={z}";
            }
            mapDataList.Add(new DCCustomPickerItem()
            {
                Title = bgMap.Attribute("Title").Value,
                Value = url
            });
            lyrses.Add(bgMap.Attribute("Lyrs").Value);

            // If several entries are marked visible, the last one wins.
            if (bgMap.Attribute("Visible").Value == "1")
                selectedMapValue = url;
        }

        // With no visible entry the first map is used; First throws if every entry was filtered
        // out.
        if (String.IsNullOrEmpty(selectedMapValue))
            selectedMapValue = mapDataList.First().Value;

        var selectedMap = mapDataList.Where(i => i.Value == selectedMapValue);
        // With duplicate URLs the index of the first match is kept.
        selectedMapIndex = mapDataList.FindIndex(i => i.Value == selectedMapValue);

        pickMapTheme.ItemSourse = mapDataList;
        pickMapTheme.SelectedItems = selectedMap;
        pickMapTheme.OnSelectClick += PickMapTheme_OnSelectClick;

        themesLayout.Orientation = StackOrientation.Vertical;

        foreach (var theme in gdbThemes)
        {
            CheckboxButton checkBox = new CheckboxButton();
            string themeName = theme.Attribute("Title").Value;

            checkBoxThemes.Add(themeName);

            // Right-aligned status label for this theme, later filled with sync progress or the
            // downloaded count.
            Label dateLabel = new MyLabel()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontSize = 18
            };

            checkBoxList.Add(checkBox);
            checkBoxLabelsList.Add(dateLabel);

            this.themesLayout.Children.Add(new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                Children= 
                {
                    checkBox,
                    new MyLabel()
                    {
                        Text = themeName,
                        TextColor = Colors.Black,
                        FontSize = 18,
                        VerticalOptions = LayoutOptions.Center
                    },
                    dateLabel
                }
            });
        }

        List<IntValueData> _valueSourse = new List<IntValueData>();

        // Zoom choices 1 to 20, with Index equal to the shown number.
        for (int i = 1; i <= 20; i++)
        {
            _valueSourse.Add(new IntValueData()
            {
                Index = i,
                Title = i.ToString()
            });
        }

        pickerFrom.ItemSourse = _valueSourse;
        // Defaults the start zoom to one below the truncated map zoom, e.g. 14.7 gives 14 and
        // selects 13; a result outside 1..20 matches nothing and leaves the selection empty.
        pickerFrom.SelectedItems = _valueSourse.Where(i => i.Index == (int)helper.CurrentMapZoom - 1);

        pickerTo.ItemSourse = _valueSourse;
        pickerTo.SelectedItems = _valueSourse.Where(i => i.Index == 17);

        progressBar.ProgressColor = UIConst.ActiveColor;
        progressBar.BackgroundColor = UIConst.LightColor;
        deleteCacheButton.BackgroundColor = UIConst.LightColor;
        deleteCacheButton.TextColor = UIConst.ActiveColor;
        deleteCacheButton.Text = StringResource.deleteCacheButton;
        createCacheButton.BackgroundColor = UIConst.LightColor;
        createCacheButton.TextColor = UIConst.ActiveColor;
        syncSelectedButon.BackgroundColor = UIConst.LightColor;
        syncSelectedButon.TextColor = UIConst.ActiveColor;
        percentLabel.TextColor = UIConst.ActiveColor;
        to.Text = StringResource.To;
        syncSelectedButon.Text = StringResource.syncSelectedButton;
        syncSelectedButon.Clicked += SyncSelectedButon_Clicked;

        // Cancel reacts to a tap gesture rather than a Clicked event.
        cancelButton.GestureRecognizers.Add(
            new TapGestureRecognizer()
            {
                Command = new Command(CancelButton_Clicked)
            });

        deleteCacheButton.Clicked += DeleteCacheButton_Clicked;
    }

    /// <summary>
    /// Takes the picker's first selected item, updates the index and URL together, then refreshes
    /// the date label and button states.
    /// </summary>
    void PickMapTheme_OnSelectClick(object sender, IEnumerable<object> message)
    {
        var selectedMap = pickMapTheme.SelectedItems.First() as DCCustomPickerItem;
        selectedMapIndex = mapDataList.IndexOf(selectedMap);
        selectedMapValue = selectedMap.Value;
        PickerMapTheme_SelectedIndexChanged(null, EventArgs.Empty);
    }

    
    void PickerMapTheme_SelectedIndexChanged(object sender, EventArgs e)
    { 
        // DoCacheDownload stores the completion time under the map URL; "-" is shown when nothing
        // is stored.
        string cacheDate = GlobalStorage.GetValueByKey(selectedMapValue, "-");
        cacheDateLabel.Text = StringResource.cacheDateMade + " " + cacheDate;

        if (selectedMapValue.Contains("here") || selectedMapValue.Contains("google"))
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                createCacheButton.IsEnabled = false;
            });
        }
        else
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                createCacheButton.IsEnabled = true;
            });
        }

        deleteCacheButton.IsEnabled = true;
        deleteCacheButton.Text = StringResource.deleteCacheButton;
    }

    /// <summary>
    /// index is the theme's position in the parallel lists, count the number of features saved.
    /// </summary>
    void ShowPoiDowloaded(int index, int count)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            checkBoxLabelsList[index].Text =  count.ToString() + StringResource.cacheSyncEndDownload;
        });
    }

    void ShowPoiSyncing(int index)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            checkBoxLabelsList[index].Text = StringResource.cacheSyncStartDownload;
        });
    }

    void DoSync()
    {
        // This local shadows the bbox field, so the sync covers the viewport at click time, not
        // the page's area.
        var bbox = helper.CurrentViewPort;

        // Returns without feedback when there is no configuration, no network or no viewport; the
        // button then stays enabled.
        if (GlobalStorage.Config == null ||
            !Utils.IsNetworkAvailible() ||
            bbox == null)
            return;

        syncSelectedButon.IsEnabled = false;
        // Fixed start date, so every feature since then is requested for each theme.
        string sinceDate = "2001-01-01";

        Task.Factory.StartNew(() =>
        {
            GeoDropBoxSoapLient client = new GeoDropBoxSoapLient();
            AutoResetEvent loadEvent = new AutoResetEvent(false);
            int currentIndex = 0;
            string themeLocalName = null;

            // One handler serves every request; it reads currentIndex and themeLocalName, which
            // still describe the pending request because the loop waits before changing them.
            client.GetFeaturesSinceDateStringMaxRecCompleted += (o, args) =>
            {
                if (args.Code == ResponseCode.OK && args.ContentStream != null)
                {
                    var cnt = Feature.ParseCsvAndSaveList(args, themeLocalName);
                    ShowPoiDowloaded(currentIndex, cnt);
                }

                // Signalled on failure too, so the loop moves on to the next theme.
                loadEvent.Set();
            };

            for (int i = 0; i < gdbThemes.Count; i++)
            {

                currentIndex = i;

                if (!checkBoxList[i].Checked)
                    continue;

                // Clears any leftover signal so WaitOne blocks until this request finishes.
                loadEvent.Reset();

                try
                {
                    var userName = gdbThemes[i].Attribute("GDBUserName").Value;
                    var password = gdbThemes[i].Attribute("GDBPW").Value;
                    // GDBThemeName is preferred for the server request; Name is always the local
                    // name used when saving.
                    var themeName = (gdbThemes[i].Attribute("GDBThemeName") != null) ? gdbThemes[i].Attribute("GDBThemeName").Value : gdbThemes[i].Attribute("Name").Value;
                    themeLocalName = gdbThemes[i].Attribute("Name").Value;

                    // 4326 is the WGS 84 latitude/longitude code; the box is passed as min lon,
                    // min lat, max lon, max lat, and the CSV text result is parsed in the
                    // completed handler.
                    client.GetFeaturesSinceDateStringMaxRecAsync(
                        userName, password,
                        themeName, "TXTCSV", 4326,
                        bbox.MinLon, bbox.MinLat,
                        bbox.MaxLon, bbox.MaxLat,
                        sinceDate, 0);

                    ShowPoiSyncing(currentIndex);
                }
                catch (Exception)
                {
                    // Reading the attributes or starting the call failed, so no completion will
                    // come; signalling keeps WaitOne from blocking forever.
                    loadEvent.Set();
                }

                loadEvent.WaitOne();
            }
        }).ContinueWith(task =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                syncSelectedButon.IsEnabled = true;
            });
        });
    }

    void SyncSelectedButon_Clicked(object sender, EventArgs e)
    {
        // Clears the status of every theme before a new run.
        foreach (var item in checkBoxLabelsList)
        {
            item.Text = "";
        }

        DoSync();
    }

    void CreateCacheButton_Clicked(object sender, EventArgs e)
    {
        List<TileRange> rangeList;
        int tilesCount;

        try
        {
            // Zoom values come from the selected items' text; an empty selection or unparsable
            // text throws and shows the error alert.
            int zoomFrom = int.Parse(pickerFrom.SelectedItems.First().ToString());
            int zoomTo = int.Parse(pickerTo.SelectedItems.First().ToString());

            rangeList = new List<TileRange>();
            tilesCount = 0;

            // Range is inclusive; if the start exceeds the end no ranges are made and the count
            // stays 0.
            for (int i = zoomFrom; i <= zoomTo; i++)
            {
                var range = TileRange.CreateAroundBoundingBox(this.bbox, i);
                rangeList.Add(range);
                tilesCount += range.Count;
            }

            string msg = String.Format(StringResource.cacheDownloadQuestion, tilesCount);

            // The result is true only when the user confirms; the continuation may run off the UI
            // thread, which is why DoCacheDownload posts its UI changes.
            DisplayAlert(StringResource.appTitle, msg,
                StringResource.ok, StringResource.cancel).ContinueWith(t =>
                {
                    if (t.Result)
                        DoCacheDownload(rangeList, tilesCount);
                });
        }
        catch (Exception)
        {
            DisplayAlert(StringResource.appTitle, StringResource.cacheError, StringResource.ok);
        }
    }

    void DoCacheDownload(List<TileRange> rangeList, int tilesCount)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            progressBar.Progress = 0;
            percentLabel.Text = "0%";
            createCacheButton.IsEnabled = false;
        });

        // Both values are read before the task starts, so the URL template and its matching Lyrs
        // directory stay paired.
        string urlTemplate = selectedMapValue;
        string directory = lyrses[selectedMapIndex];

        Task.Factory.StartNew(() =>
        {
            IFileSaveLoad fileSaveLoad = DependencyService.Get<IFileSaveLoad>();
            AutoResetEvent loadEvent = new AutoResetEvent(false);
            int tilesDownload = 0;

            foreach (TileRange range in rangeList)
            {
                var tiles = range.GetEnumerator();

                while (tiles.MoveNext())
                {
                    var tile = tiles.Current;
                    string url = urlTemplate.Replace("{x}", tile.X.ToString()).Replace("{y}", tile.Y.ToString()).Replace("{z}", tile.Zoom.ToString());
                    // Each tile URL maps to one file under cache/<Lyrs>, named by the URL's stable
                    // hash.
                    string fileName = System.IO.Path.Combine("cache", directory) + "\\" + url.GetStableHashCode().ToString() + ".cache";
                    var fileStream = fileSaveLoad.OpenFile(fileName);

                    // An empty file means the tile is not cached yet; existing tiles are skipped
                    // but still counted.
                    if (fileStream.Length == 0)
                    {
                        loadEvent.Reset();

                        var httpWebRequest = System.Net.WebRequest.CreateHttp(url);
                        // The request is passed as the async state so the callback can finish it.
                        httpWebRequest.BeginGetResponse((iar) =>
                        {
                            try
                            {
                                var response = (iar.AsyncState as System.Net.HttpWebRequest).EndGetResponse(iar);
                                var data = response.GetResponseStream();
                                data.CopyTo(fileStream);
                                data.Dispose();
                            }
                            catch
                            { }

                            loadEvent.Set();
                        }, httpWebRequest);
                        // Waiting keeps one request in flight and stops the stream being disposed
                        // before the copy ends.
                        loadEvent.WaitOne();
                    }

                    fileStream.Dispose();
                    // Counted whether the tile was downloaded, skipped or failed, so progress
                    // reaches 100%.
                    tilesDownload++;
                    ShowCacheProgress(tilesDownload, tilesCount);
                }
            }

            
        }).ContinueWith(t =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                createCacheButton.IsEnabled = true;
                // Stores the completion time under the map URL, then refreshes the label to show
                // it.
                GlobalStorage.SetKeyValue(selectedMapValue, DateTime.Now.ToString());
                PickerMapTheme_SelectedIndexChanged(null, EventArgs.Empty);
                deleteCacheButton.IsEnabled = true;
                deleteCacheButton.Text = StringResource.deleteCacheButton;
            });
        });
    }

    void ShowCacheProgress(int tilesDownload, int tilesCount)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            // E.g. 50 of 200 tiles gives 25, so the bar shows 0.25 and the label "25.00%".
            double percent = 100d / tilesCount * tilesDownload;

            progressBar.Progress = percent / 100d;
            percentLabel.Text = percent.ToString("0.00") + "%";
        });
    }

    void DeleteCacheButton_Clicked(object sender, EventArgs e)
    {
        deleteCacheButton.IsEnabled = false;
        deleteCacheButton.Text = StringResource.cacheDeleting;
        // Removes the whole cache folder, covering every map, and updates the button text once the
        // callback reports completion.
        DependencyService.Get<IFileSaveLoad>().DeleteDirectory("cache", (obj, arg) =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                deleteCacheButton.Text = StringResource.cacheDeleteComplete;
            });
        });
    }

    void CancelButton_Clicked()
    {
        // Leaves the page by popping it from the navigation stack.
        Navigation.PopAsync();
    }
}
