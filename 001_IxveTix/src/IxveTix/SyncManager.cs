/*
 * Keeps locally stored map features in step with a remote GeoDropBox SOAP service, one sync run at
 * a time. Start schedules a three-minute repeating timer and a one-off two-second timer that both
 * call DoSync, and asks the server for its clock. DoSync then runs on a background task in a fixed
 * order: upload changed features and their images, upload local deletions, send pending
 * intersection fixes, pull server-side deletions, page through viewport changes, and request the
 * status bar text. Most service calls are event-based: the method attaches a Completed handler
 * that sets an AutoResetEvent and blocks on WaitOne after each request, so requests go strictly
 * one after another. The isMakingSync flag and the shared CancellationTokenSource let a forced
 * DoSync cancel a running one and wait for it; OnSyncDone reports that a run has ended.
 */
using IxveTix.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using OsmSharp.Math.Geo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using XLabs.Platform.Device;
using XLabs.Platform.Services.Geolocation;
using IxveTix.Services.GeoLocation;
using DaldaDex.Localization;


namespace IxveTix{
    public class SyncManager{
        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static SyncManager _instance;
        /// <summary>
        /// Cleared by Stop; the three-minute timer callback returns this flag, so once it is false
        /// that callback neither syncs nor returns true.
        /// </summary>
        private bool isActive = true;
        /// <summary>
        /// True from the start of a run until the continuation or the catch in DoSync clears it; an
        /// unforced DoSync returns at once while it is set.
        /// </summary>
        private bool isMakingSync;
        public event EventHandler OnSyncDone;
        /// <summary>
        /// Supplies the current viewport and receives status texts; it is assigned only by Start,
        /// so DoSync needs Start to have been called first.
        /// </summary>
        private ISyncManagerHelper helper;
        private OsmSharp.Math.Geo.GeoCoordinateBox lastViewport;
        // Local time at which the last completed download of lastViewport started.
        private DateTime lastDownloadTime;
        private string deviceId;
        IToast toastHelper;

        /// <summary>
        /// Replaced at the start of every run; the steps check it between each other, and DoUpload
        /// also checks it before each feature.
        /// </summary>
        private CancellationTokenSource calcellationTokenSource;

        /// <summary>
        /// Server time minus local time; zero until the LoadServerOffset reply arrives, and added
        /// to local times when since-dates are built.
        /// </summary>
        TimeSpan serverOffset = TimeSpan.Zero;
        public static SyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SyncManager();
                }
                return _instance;
            }
        }

        private SyncManager(){
            // Both services are resolved once, when Instance is first read; deviceId goes with
            // every upload and delete request.
            deviceId = DependencyService.Get<IDevice>().Id;
            toastHelper = DependencyService.Get<IToast>();
        }

        public void Start(ISyncManagerHelper helper){
			this.isActive = true;
            this.helper = helper;

            // The repeating sync, which keeps running only while the callback returns true.
            Utils.StartTimer(TimeSpan.FromMinutes(3), () => {
                if(this.isActive)
                    DoSync();
                return this.isActive;
            });
            // The request is asynchronous, so the first sync two seconds later may still use a
            // zero offset if the reply has not come back yet.
            this.LoadServerOffset();

            // Returning false makes this a single early sync after Start.
            Utils.StartTimer(TimeSpan.FromSeconds(2), () => {
                DoSync();
                return false;
            });
        }

        public void Stop()
        {
            this.isActive = false;
        } 

        /// <summary>
        /// Being async void, callers cannot await it and learn about the end only through
        /// OnSyncDone. A forced call skips the busy check, cancels a running sync and asks for all
        /// changes since 2001-01-01.
        /// </summary>
        public async void DoSync(bool force = false)
        {
            if (isMakingSync && !force)
                return;
            
            // Если открыто списковое представление
            if (GlobalStorage.Config == null || GlobalStorage.Config.IsListViewExist())
                return;
            
            OsmSharp.Math.Geo.GeoCoordinateBox bbox = helper.CurrentViewPort;
            if (GlobalStorage.Config == null || !Utils.IsNetworkAvailible() || bbox == null)
                return;
            
            // The running task sees the cancellation only between its steps, so this loop polls
            // every 100 ms until that task's continuation or catch clears isMakingSync.
            if (isMakingSync && calcellationTokenSource != null)
            {
                calcellationTokenSource.Cancel();
                while (isMakingSync)
                {
                    await Task.Delay(100);
                }
            }
            isMakingSync = true;
            // Taken before any request, so server changes made while the download runs fall after
            // the stored time on the next run.
            DateTime downloadTime = DateTime.Now;
            string sinceDate = force ? "2001-01-01" : this.GetSinceDate(bbox);

            calcellationTokenSource = new CancellationTokenSource();
            
            // Passing the token means a task cancelled before it starts never runs its body, while
            // the continuation still runs.
            Task.Run(async () =>
            {
                try {
                    // Local edits and deletions are sent before anything is downloaded.
                    if (!calcellationTokenSource.IsCancellationRequested)
                        this.DoUpload();

                    if (!calcellationTokenSource.IsCancellationRequested)
                        this.DoUploadDeleted();

                    if (!calcellationTokenSource.IsCancellationRequested)
                        this.DoFixIntersections();

                    if (!calcellationTokenSource.IsCancellationRequested)
                        this.DoDownloadDeleted();

                    // The viewport and time are recorded only when every theme was downloaded, so
                    // a failed or cancelled download is asked for again from the same time.
                    if (!calcellationTokenSource.IsCancellationRequested && await this.DoDownloadPagging(bbox, sinceDate))
                    {
                        this.lastViewport = bbox;
                        this.lastDownloadTime = downloadTime;
                    }

                    if (!calcellationTokenSource.IsCancellationRequested) {
                        // The status bar text is requested only when the run was not cancelled.
                        this.LoadStatusBar();
                    }
                }
                catch (Exception e) {
                    Debug.WriteLine(e.ToString());
                    isMakingSync = false; 
                    // Raised here only for a cancelled sync; otherwise the continuation raises it.
                    if (OnSyncDone != null && calcellationTokenSource.IsCancellationRequested)
                    {
                        OnSyncDone(this, EventArgs.Empty);
                    }
                }
            }, calcellationTokenSource.Token).ContinueWith((task) => {
                // ContinueWith without options runs whether the task finished or was cancelled;
                // the flag is cleared in every case, but the status text is reset and OnSyncDone
                // raised only for a run that was not cancelled.
                isMakingSync = false;
                if (!calcellationTokenSource.IsCancellationRequested)
                {
                    helper.StatusMessage = string.Empty;
                    if (OnSyncDone != null)
                    {
                        OnSyncDone(this, EventArgs.Empty);
                    }
                }
            });
        }

        /// <summary>
        /// For each theme, pages through the features changed since sinceDate inside bbox. It
        /// returns false when cancelled, when any page reply is not OK, or when a theme throws, for
        /// example on a missing attribute or a MaxScale that int.Parse cannot read.
        /// </summary>
        private async Task<bool> DoDownloadPagging(OsmSharp.Math.Geo.GeoCoordinateBox bbox, string sinceDate)
        {
            bool isOk = true;
            List<XElement> themes = GlobalStorage.Config.GetGDropBoxThemes(true);
            string loginPart = GlobalStorage.Settings.G4MLogin;
            // Keeps the text after the first "/", so "a/b" gives "b"; with no "/" IndexOf returns
            // -1 and the whole login is kept. Each theme user below is then "GDBUserName/b".
            loginPart = loginPart.Substring(loginPart.IndexOf("/") + 1);
            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            foreach (var theme in themes){
                if (calcellationTokenSource.IsCancellationRequested)
                    return false;

                try {
                    string userId = theme.Attribute("GDBUserName").Value + "/" + loginPart;
                    string userPswd = theme.Attribute("GDBPW").Value;
                    // GDBThemeName is the name on the server and falls back to the local Name.
                    string themeName = theme.Attribute("GDBThemeName") != null ? theme.Attribute("GDBThemeName").Value : theme.Attribute("Name").Value;
                    string themeTitle = theme.Attribute("Title") != null ? theme.Attribute("Title").Value : theme.Attribute("Name").Value;
                    string themeLocalName = theme.Attribute("Name").Value;

                    int maxScale = int.Parse(theme.Attribute("MaxScale").Value);

                    int pageSize = 10000;
                    int pageIndex = 0;
                    int processTotalCount = 0;
                    int processCount;

                    // При большом масштабе грузим данные только текущего вьюпорта
                    if (((OsmSharp.Units.Unit)bbox.BottomLeft.DistanceReal(bbox.TopRight)).Value / 2 < maxScale)
                    {
                        // Paging continues while a page yields exactly 10000 saved features. When
                        // the last page holds exactly 10000, one more request returns fewer and
                        // ends the loop. The check uses the literal 10000, so it has to change
                        // together with pageSize.
                        do {
                            // download
                            ResponseData responseData = await wsClient.GetFeaturesSinceDatePagging(userId, userPswd, themeName, "TXTCSV", 4326, bbox.MinLon % 180.0, bbox.MinLat % 90.0, bbox.MaxLon % 180.0, bbox.MaxLat % 90.0, sinceDate, pageSize, pageIndex);
                            isOk &= responseData.Code == ResponseCode.OK;
                            // A reply that is not OK yields 0, which both ends the paging and has
                            // already cleared isOk.
                            processCount = this.ProcessDownloadResponse(themeTitle, themeLocalName, responseData);
                            processTotalCount += processCount;
                            pageIndex++;
                        } while (processCount == 10000);
                    }
                    
                    if (processTotalCount > 0)
                        helper.StatusMessage = string.Format(StringResource.syncEndDownload, themeTitle, processTotalCount);
                }
                catch (Exception e){
                    Debug.WriteLine(e.ToString());
                    isOk = false;
                }
            }
            return isOk;
        }
        /// <summary>
        /// Returns how many features Feature.ParseCsvAndSaveList saved for the local theme. It
        /// returns 0 without parsing when the reply is not OK or has no stream.
        /// </summary>
        private int ProcessDownloadResponse(string themeTitle, string themeLocalName, ResponseData response)
        {
            int count = 0;
            if (response.Code == ResponseCode.OK && response.ContentStream != null){
                count = Feature.ParseCsvAndSaveList(response, themeLocalName);
            }
            return count;
        }

        /// <summary>
        /// Sends every changed feature of every theme, one request at a time. A feature is saved
        /// back as NoChange only when the feature and all its images were accepted.
        /// </summary>
        public void DoUpload(bool isUploadWithMail = false)
        {
            List<XElement> themes = GlobalStorage.Config.GetGDropBoxThemes(true);
            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            AutoResetEvent loadEvent = new AutoResetEvent(false);

            // Обработчик который блокирует поток и разлочивает при получении завершения
			bool isUploadOk = false;
            // One handler serves all themes. It records success in isUploadOk and shows any
            // "status" text from the reply XML as a toast on the main thread.
            wsClient.SaveOrUpdateFeatureStrCompleted += delegate(object o, ResponseData arg) {
				if (arg.Code == ResponseCode.OK){
					isUploadOk = true;
					// Отображение статуса сохранения с сервера
					XDocument doc = XDocument.Parse(arg.Result);
					var toastmsg = doc.Descendants("status").FirstOrDefault();
					if (toastmsg != null){
						Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(()=>{
							if (toastHelper != null){
								toastHelper.Show(toastmsg.Value);
							}
						});
					}
				}
				else{
					isUploadOk = false;
					if (!Debugger.IsAttached){
						try{
							string msg = (DateTime.Now.ToString() + " Platform:" + DeviceInfo.Platform.ToString() + " Version:" + typeof(MainPage).GetTypeInfo().Assembly.GetName().Version.ToString() + " \n Error upload poi \n" + arg.Error.ToString());
							if (!string.IsNullOrEmpty(arg.Result))
							   msg += " \n postdata: " + arg.Result;
						}
						catch { }
					}
				}
                // The event is set on every reply, OK or not, so the WaitOne below always returns
                // once the service answers.
                loadEvent.Set();
            };

			foreach (var theme in themes)
			{ 
                string name = theme.Attribute("Name").Value;
                string userId = theme.Attribute("GDBUserName").Value;
                string userPswd = theme.Attribute("GDBPW").Value;
                string themeName = theme.Attribute("GDBThemeName") != null ? theme.Attribute("GDBThemeName").Value : theme.Attribute("Name").Value;
                List<Feature> features = DBManager.Instance.GetChangedFeatures(name);
                if (features.Count == 0)
                    continue;
                
                if (features.Count > 0)
                    helper.StatusMessage = string.Format(StringResource.syncStartUpload, features.Count, name);
                
                for (int i = 0; i < features.Count; i++){
                    // Если запрошена отмена синхронизации то прерываем процесс
                    if (calcellationTokenSource != null && calcellationTokenSource.IsCancellationRequested)
                        return;
                    Feature feature = features[i];
                    // Resetting before each request keeps a leftover signal from releasing WaitOne
                    // before this feature's reply.
                    loadEvent.Reset();
                    try{
                        // Отправка запроса на сохранение объекта
                        string data = XElement.Parse(feature.Data).Element(name).ToString();
                        wsClient.SaveOrUpdateFeatureWithMailXmlAsync(userId, userPswd, themeName, "gml", 4326, data, feature.ServerId, deviceId);
                    }
                    catch{
                        // Without this Set, WaitOne would block forever, because no reply will
                        // arrive for a request that was never sent.
                        loadEvent.Set();
						isUploadOk = false;
                    }
                    // Ждем обработчика
                    loadEvent.WaitOne();

                    // Если объект успешно выгружен то выгружаем картинки
					if (isUploadOk)
						isUploadOk = this.UploadImages(feature.Id, userId, userPswd, themeName, feature.ServerId);

                    if (isUploadOk){
                        // A failed feature keeps its Updated value and is saved nowhere.
                        feature.Updated = (int)SyncActions.NoChange;
                        DBManager.Instance.InsertOrUpdateFeature(feature);
                    }

                    // Shows the position within this theme, for example "3 OK" or "3 fail".
                    helper.StatusMessageUpload = (i + 1) + (isUploadOk ? " OK" : " fail");
				}
			}

            helper.StatusMessageUpload = null;
        }
        /// <summary>
        /// Выгрузка картинок. Если они есть в папке
        /// </summary>
        private bool UploadImages(string poiId, string userId, string userPswd, string themename, string serverId)
        {
            bool result = true;
            int imgSize = 0;
            IFileSaveLoad fileHelper = DependencyService.Get<IFileSaveLoad>();
            string path = "img\\" + poiId + "\\imageItems";
            Stream stream = fileHelper.OpenFile(path);
            if (stream.Length == 0)
            {
                stream.Dispose();
                return true;
            }
            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            AutoResetEvent loadEvent = new AutoResetEvent(false);
            EventHandler<ResponseData>  handler = delegate(object o, ResponseData args){
                // A reply counts as success only when it is OK and its text contains "true" in any
                // letter case; a failure is reported to the server unless a debugger is attached.
                if (args.Code != ResponseCode.OK || !args.Result.ToLower().Contains("true")){
                    result = false;
                    if (!Debugger.IsAttached){
                        try{
                            string msg = (DateTime.Now.ToString() + " Platform:" + DeviceInfo.Platform.ToString() + " Version:" + typeof(MainPage).GetTypeInfo().Assembly.GetName().Version.ToString() + " \n Error upload poi image. ImgSize: " + imgSize + " \n" + args.Error.ToString());
                            if (!string.IsNullOrEmpty(args.Result))
                                msg += " \n postdata: " + args.Result;
                            Utils.LogGlobalExceptionToServer(msg);
                        }
                        catch { }
                    }
                }
                loadEvent.Set();
            };
            // Both completion events share the handler, so whichever one the client raises
            // releases the wait.
            wsClient.SaveOrUpdateImageV2WithTextCompleted += handler;
            wsClient.SaveOrUpdateImageV2Completed += handler;
            XmlSerializer serializer = new XmlSerializer(typeof(List<ImageItem>));
            List<ImageItem> lst = (List<ImageItem>)serializer.Deserialize(stream);
            stream.Dispose();
            // Total for the progress text. With 2 deletions and 3 updates it is 5, and j counts
            // through both loops from 1 to 5.
            int changeCount = lst.Count(img=>img.Update == (int)SyncActions.DeleteOnServer || img.Update == (int)SyncActions.UpdateOnServer);
            int j = 0;
            for (int i = lst.Count - 1; i >= 0; i--)
            {
                loadEvent.Reset();
                if (lst[i].Update == (int)SyncActions.DeleteOnServer)
                {
                    j++;
                    helper.StatusImageUpload = String.Format("Uploading image {0}/{1} for {2}", j, changeCount, themename); 
                    // A deletion is sent with no bytes and empty text.
                    wsClient.SaveOrUpdateImageXMLAsync(userId, userPswd, themename, Guid.Parse(serverId), i, null, "", deviceId);
                    loadEvent.WaitOne();
                }
            }

            for (int i = 0; i < lst.Count; i++){
                loadEvent.Reset();
                if (lst[i].Update == (int)SyncActions.UpdateOnServer){
                    j++;
                    helper.StatusImageUpload = String.Format("Uploading image {0}/{1} for {2}", j, changeCount, themename); 
                    MemoryStream memStream = new MemoryStream();
                    Stream streamPhoto = fileHelper.OpenFile(lst[i].Url);
                    streamPhoto.CopyTo(memStream);
                   
                    byte[] photoBuffer = memStream.ToArray();
                    streamPhoto.Dispose();
                    memStream.Dispose();
                    imgSize = photoBuffer.Length;
                    // An empty photo file is sent as null bytes.
                    if (photoBuffer.Length == 0)
                        photoBuffer = null;
                    // PrintOnPhoto text goes out only together with photo bytes.
                    if (!string.IsNullOrEmpty(lst[i].PrintOnPhoto) && photoBuffer != null)
                        wsClient.SaveOrUpdateImageXMLAsync(userId, userPswd, themename, Guid.Parse(serverId), i, photoBuffer, lst[i].PrintOnPhoto, deviceId);
                    else
                        wsClient.SaveOrUpdateImageXMLAsync(userId, userPswd, themename, Guid.Parse(serverId), i, photoBuffer, "", deviceId);
                    loadEvent.WaitOne();
                }
            }

            helper.StatusImageUpload = null;
            // The whole img\<poiId> folder is removed only when every image request succeeded;
            // after any failure it stays for the next run.
            if (result)
                fileHelper.DeleteDirectory("img\\" + poiId, null);
            
            return result;
        }

        /// <summary>
        /// Отправка удаленных объектов
        /// </summary>
        private void DoUploadDeleted(){
            List<XElement> themes = GlobalStorage.Config.GetGDropBoxThemes(true);
            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            AutoResetEvent ev = new AutoResetEvent(false);
            wsClient.DeleteFeatureStrCompleted += delegate(object o, ResponseData args) {
                ev.Set();
            };

            foreach (var theme in themes){
                string name = theme.Attribute("Name").Value;
                string userId = theme.Attribute("GDBUserName").Value;
                string userPswd = theme.Attribute("GDBPW").Value;
                string themeName = theme.Attribute("GDBThemeName") != null ? theme.Attribute("GDBThemeName").Value : theme.Attribute("Name").Value;

                List<Feature> features = DBManager.Instance.GetDeletedFeatures(name);

                foreach(Feature feature in features){
                        ev.Reset();
                        wsClient.DeleteFeatureXMLAsync(userId, userPswd, themeName, feature.ServerId, deviceId);
                        ev.WaitOne();
                }
            }
        }

        /// <summary>
        /// For each theme, asks for the server ids deleted since the theme's stored time, minus a
        /// three-minute margin. Each id in the semicolon-separated reply is then deleted from the
        /// local database.
        /// </summary>
        public void DoDownloadDeleted()
        {
            List<XElement> themes = GlobalStorage.Config.GetGDropBoxThemes(true);
            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            AutoResetEvent ev = new AutoResetEvent(false);
            string themeName = null;
            string requestTime = null;
            // The handler reads the shared themeName and requestTime variables; this works because
            // each request is awaited with WaitOne before the loop assigns the next theme.
            wsClient.GetDeletedFeaturesSinceDateCompleted += delegate(object o, ResponseData args) {
                if (args.Code == ResponseCode.OK && args.Result != null){
                    foreach (string serverId in args.Result.Split(';')){
                        DBManager.Instance.DeleteFeature(serverId, themeName);
                    }
                }
                // The time is stored only once the server answered, so a failed request asks for
                // the same deletions again on the next run.
                if (args.Code == ResponseCode.OK)
                    GlobalStorage.SetKeyValue("lastTimeDelete" + themeName, requestTime);
                ev.Set();
            };
            foreach (var theme in themes){
                themeName = theme.Attribute("Name").Value;
                string userId = theme.Attribute("GDBUserName").Value;
                string userPswd = theme.Attribute("GDBPW").Value;
                string themeGDBName = theme.Attribute("GDBThemeName") != null ? theme.Attribute("GDBThemeName").Value : theme.Attribute("Name").Value;
                string caption = "lastTimeDelete" + themeName;
                // The default and the stored value are both written and parsed with the current
                // culture.
                string defVal2001 = new DateTime(2001, 1, 1).ToString();
                DateTime utcTime = DateTime.Parse(GlobalStorage.GetValueByKey(caption, defVal2001));
                // Example: a stored local 10:00 and an offset of +5 minutes give 10:05 in server
                // time, and the margin makes the request start at 10:02.
                utcTime = utcTime.Add(this.serverOffset);
                DateTime sinceDate = utcTime.AddMinutes(-3);
                // Сохраняем текущее время как время последней синхронизации
                caption = "lastTimeDelete" + themeName;
                // The local time is stored by the handler and then shifted by serverOffset when it
                // is read on the next run.
                requestTime = DateTime.Now.ToString();
                ev.Reset();
                wsClient.GetDeletedFeaturesSinceDateAsync(userId, userPswd, themeGDBName, sinceDate);
                ev.WaitOne();
            }
        }

        /// <summary>
        /// Lets callers replace the remembered viewport. Setting the box the helper currently
        /// reports makes the next sync ask only for changes since lastDownloadTime; null forces a
        /// full download.
        /// </summary>
        public OsmSharp.Math.Geo.GeoCoordinateBox ViewPort
		{
			set { lastViewport = value; }
		}

        /// <summary>
        /// Filled by callers and sent by DoFixIntersections during the next sync, which then sets
        /// it to null.
        /// </summary>
        public List<FixIntersectionsData> FixIntersectionsData { get; set; }

        /// <summary>
        /// Corners are compared for exact equality, so any change of either corner counts as a new
        /// viewport.
        /// </summary>
        private string GetSinceDate(OsmSharp.Math.Geo.GeoCoordinateBox viewport)
        {
            if (lastViewport == null || lastViewport.BottomLeft.Longitude != viewport.BottomLeft.Longitude
                || lastViewport.BottomLeft.Latitude != viewport.BottomLeft.Latitude
                || lastViewport.TopRight.Latitude != viewport.TopRight.Latitude
                || lastViewport.TopRight.Longitude != viewport.TopRight.Longitude)
            {
                // A moved or resized viewport asks for the whole history of the new area; DoSync
                // remembers it once that download has come through.
                return new DateTime(2001, 1, 1, 0, 0, 0).ToString("yyyy-MM-ddTHH:mm:ss");
            }
            // For an unchanged viewport the changes since its last download are requested: a
            // download at local 12:00 with offset +5 minutes gives 12:02 in server time.
            return (lastDownloadTime.Add(serverOffset)).AddMinutes(-3).ToString("yyyy-MM-ddTHH:mm:ss");
        }
        
        /// <summary>
        /// The offset is the server time minus local DateTime.Now. When the reply carries a zone
        /// and the clocks agree, a device at UTC+3 gets about -3 hours, so local times plus the
        /// offset come out in UTC. A failed or refused request leaves the offset at zero.
        /// </summary>
        private void LoadServerOffset()
        {
            if(Utils.IsNetworkAvailible())
            {
                GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            	wsClient.GetServerTimeCompleted += delegate(object o, ResponseData args) {
                    if (args.Code == ResponseCode.OK)
                        serverOffset = DateTime.Parse(args.Result, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - DateTime.Now;
                };

                try{
                    wsClient.GetServerTimeAsync();
                }
                catch { }
            }
        }

		/// <summary>
		/// Asks the server for a status text at the last known position and shows its "status"
		/// element in the bottom bar on the main thread. Nothing is requested while no position is
		/// known.
		/// </summary>
		private void LoadStatusBar()
        {
			GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
			wsClient.GetPosStatusXMLCompleted += delegate(object s, ResponseData args) {
				if (args.Code == ResponseCode.OK){
					XDocument doc = XDocument.Parse(args.Result);
					var statusNode = doc.Descendants("status").FirstOrDefault();
					if (statusNode != null){
						Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(()=>{this.helper.BottomStatusBarMessage = statusNode.Value;});
					}
				}
			};
            string deviceId = DependencyService.Get<IDevice>().Id;
			Position position = IxveTix.Services.GeoLocation.Geolocator.Instance.LastKnowPosition;
			if (position != null)
				wsClient.GetPosStatusXML(GlobalStorage.Settings.G4MLogin, GlobalStorage.Settings.G4MPassword, deviceId, position.Latitude, position.Longitude);
		}

        /// <summary>
        /// For each entry, sends its line ids for the entry's theme and waits for the reply, whose
        /// content is not inspected. If an exception is thrown, the reset at the end is skipped and
        /// the list is kept.
        /// </summary>
        private void DoFixIntersections()
        {
            if (FixIntersectionsData == null || FixIntersectionsData.Count == 0)
                return;

            GeoDropBoxSoapLient wsClient = new GeoDropBoxSoapLient();
            AutoResetEvent ev = new AutoResetEvent(false);
            wsClient.FixIntersectionsCompleted += delegate(object o, ResponseData args)
            {
                ev.Set();
            };

            foreach (var data in FixIntersectionsData)
            {
                var theme = GlobalStorage.Config.GetGDropBoxThemeByName(data.ThemeName);
                string name = theme.Attribute("Name").Value;
                string userId = theme.Attribute("GDBUserName").Value;
                string userPswd = theme.Attribute("GDBPW").Value;
                string themeName = theme.Attribute("GDBThemeName") != null ? theme.Attribute("GDBThemeName").Value : theme.Attribute("Name").Value;

                ev.Reset();
                wsClient.FixIntersections(userId, userPswd, themeName, data.LineIds);
                ev.WaitOne();
            }

            // Clearing the list means each set of fixes is sent only once.
            FixIntersectionsData = null;
        }
    }
}
