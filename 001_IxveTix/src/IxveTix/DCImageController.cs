/*
 * Shows a horizontally scrolling strip of photo thumbnails for one point record, with an add tile
 * and with tap-to-view and draw buttons on each photo. The ImageItem list is either loaded from an
 * XML file at img\<PoiId>\imageItems or, when no usable file exists, built as server entries whose
 * URLs end in an image number. The layout is rebuilt from that list each time the host page
 * appears, and again after adding, retaking or drawing. Server images are downloaded once,
 * downsized to 200 and cached as thumbnails, while local images are read from storage. Changes are
 * tracked in each item's Update field, and SaveImages writes the list back only when some item is
 * not NoChange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

using IxveTix;
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex;
using DaldaDex.Services.Media;
using DaldaDex.Localization;

namespace IxveTix
{
	public class DCImage : ScrollView
	{
		private StackLayout layout;
		private List<ImageItem> imageItems;
		private IFileSaveLoad fileManager;
		private Page parentPage;

		/// <summary>
		/// Holds the page for the currently opened image, so OnDeleteClick can unsubscribe from its
		/// OnDelete event.
		/// </summary>
		FullImagePage fullImagePage;

		/// <summary>
		/// Index of the image last opened full size; SaveImageLocal replaces the entry at this
		/// index when retaking.
		/// </summary>
		private int selectedIndex;

		/// <summary>
		/// The strip itself is built in OnAppearing, not here, so BuildImageList or LoadImages must
		/// fill the list before the page appears.
		/// </summary>
		public DCImage(Page page)
		{
			this.parentPage = page;

			this.Orientation = ScrollOrientation.Horizontal;
			this.HorizontalOptions = LayoutOptions.FillAndExpand;

			layout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 5
			};

			this.Content = layout;

			imageItems = new List<ImageItem>();

			this.fileManager = DependencyService.Get<IFileSaveLoad>();
			page.Appearing += OnAppearing;
		}

		public string ThemeName
		{
			get; 
			set;
		}

		public string PoiId
		{
			get; 
			set;
		}

        public string ServerPoiId
        {
            get;
            set;
        }

        /// <summary>
        /// Number of server images to request when no local list file exists.
        /// </summary>
        public int ImageCount
		{
			get; 
			set;
		}

		/// <summary>
		/// Upper limit for items not marked DeleteOnServer; AddImage checks it unless retaking.
		/// </summary>
		public int MaxImageCount
		{
			get; 
			set;
		}

		/// <summary>
		/// Checked case-insensitively for "datetime" or "date" when a photo is saved, so it must be
		/// non-null by then.
		/// </summary>
		public string PrintOnPhoto
		{
			get; 
			set;
		}

		public bool IsReadonly
		{
			get; 
			set;
		}

		/// <summary>
		/// Returns the live list, not a copy; LoadImages replaces the instance, so references taken
		/// before it runs no longer track the control.
		/// </summary>
		public List<ImageItem> ImageItems
		{
			get
			{
				return imageItems;
			}
		}

		/// <summary>
		/// Server URLs are numbered from 0 to ImageCount-1, e.g. ImageCount 3 gives URLs ending
		/// num=0, num=1 and num=2, all marked NoChange. Items are appended to the existing list.
		/// </summary>
		public void BuildImageList()
		{
			if (!LoadImages())
			{
				//import from server
				var gdropbox = GlobalStorage.Config.GetGDropBoxThemeByName(this.ThemeName);

                string url = ServiceUrls.Resolve("https://ws.fieldgis.example/geodropbox/getimg.ashx?user=")
					+ gdropbox.Attribute("GDBUserName").Value + "&pw=" 
					+ gdropbox.Attribute("GDBPW").Value + "&theme="
					+ this.ThemeName + "&id=" + this.ServerPoiId + "&num=";

				for (int i = 0; i < this.ImageCount; i++)
				{
					string itemUrl = url + i.ToString();
					imageItems.Add(new ImageItem() { Type = ImageItem.TYPE_SERVER, Url = itemUrl, Update = (int)SyncActions.NoChange });
				}
			}
		}

		private void BuildImageLayout()
		{
			// Old children are counted first and removed only after the new ones are appended. For
			// example, 4 old children and 3 new ones leave just the 3 new after RemoveAt(0) runs
			// four times.
			int childCount = layout.Children.Count;
			
			// The add tile comes first, and only when the control is editable.
			if (!this.IsReadonly)
			{
				StackLayout addLayout = new StackLayout
				{
					HeightRequest = 100,
					WidthRequest = 100,
					MinimumHeightRequest = 100,
					BackgroundColor = UIConst.LightColor
				};

				Image add = new Image
				{
					HeightRequest = 40,
					WidthRequest = 40,
					MinimumHeightRequest = 40,
					BackgroundColor = UIConst.LightColor,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					Source = "n_dc_photo_bottom.png"
				};

				addLayout.Children.Add(add);
				layout.Children.Add(addLayout);

				addLayout.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command(() => {
						this.AddImage(parentPage, false);
					})
				});
			}

			// Items marked DeleteOnServer stay in the list but get no tile. The tap and draw
			// commands carry the list index i rather than the tile position, so they always
			// address the right entry in imageItems.
			for (int i = 0; i < imageItems.Count; i++)
			{
				if (imageItems[i].Update != (int)SyncActions.DeleteOnServer)
				{
					AbsoluteLayout content = new AbsoluteLayout()
					{
						HeightRequest = 100,
						WidthRequest = 100,
						HorizontalOptions = LayoutOptions.Start,						
					};

					Image img = new Image
					{
						HeightRequest = 100,
						WidthRequest = 100,
						Aspect = Aspect.AspectFit
					};

                    TapGestureRecognizer tap = new TapGestureRecognizer();
                    tap.Command = new Command(OnImageClick);
                    tap.CommandParameter = i;
                    img.GestureRecognizers.Add(tap);

					AbsoluteLayout.SetLayoutBounds(img, new Rect(0, 0, 1, 1));
					AbsoluteLayout.SetLayoutFlags(img, AbsoluteLayoutFlags.All);

					content.Children.Add(img);
					
					ActivityIndicator spinner = new ActivityIndicator
					{
						IsVisible = true,
						IsRunning = true,
					};

					// Centres the spinner over the image until loading finishes.
					AbsoluteLayout.SetLayoutBounds(spinner, new Rect(0.5,0.5,AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					AbsoluteLayout.SetLayoutFlags(spinner, AbsoluteLayoutFlags.PositionProportional);

					content.Children.Add(spinner);

					this.AttachImage(img, imageItems[i], spinner);

					ImageButton ibDraw = new ImageButton();
					ibDraw.WidthRequest = 30;
					ibDraw.HeightRequest = 30;
					ibDraw.CornerRadius = 15;
					ibDraw.Padding = 6;
					ibDraw.Source = "n_menu_editmulti.png";
					ibDraw.BackgroundColor = Colors.LightGray;
					ibDraw.Command = new Command<int>(this.OnDrawClick);
					ibDraw.CommandParameter = i;
					// Pins the draw button to the tile's bottom-right corner.
					AbsoluteLayout.SetLayoutBounds(ibDraw, new Rect(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					AbsoluteLayout.SetLayoutFlags(ibDraw, AbsoluteLayoutFlags.PositionProportional);
					content.Children.Add(ibDraw);

					layout.Children.Add(content);
				}
			}

			//remove old children
			for (int i =0; i < childCount; i++)
			{
				layout.Children.RemoveAt(0);
			}

            base.ForceLayout();	
        }

		/// <summary>
		/// For server items the cache key is the URL's stable hash plus the size, e.g. hash 12345
		/// gives thumb/12345_200. A non-empty cached file is shown directly. Otherwise the image is
		/// downloaded, downsized, written to that file and rewound before it is shown. The work
		/// runs off the UI thread, and each UI change is sent back through MainThread.
		/// </summary>
		private void AttachImage(Image img, ImageItem item, ActivityIndicator spinner)
		{
			int maxSize = 200;
			if (item.Type == ImageItem.TYPE_SERVER)
			{
				//load progressive resized image
				//load from server
				Task.Run(async () =>
				{
					try
					{
						//check local cach
						var thumbKey = item.Url.GetStableHashCode().ToString() + "_" + maxSize.ToString();
						var thumbStream = fileManager.OpenFile("thumb/" + thumbKey);

						if (thumbStream != null && thumbStream.Length != 0)
						{
							MainThread.BeginInvokeOnMainThread(() => {
								// The factory copies the cache file into a MemoryStream and closes
								// the file, so the displayed image holds no file handle.
								img.Source = ImageSource.FromStream(() => {
									var ms = new MemoryStream();
									thumbStream.CopyTo(ms);
									thumbStream.Close();

									ms.Position = 0;
									return ms;
								});
							});
						}
						else
						{
							// Create new HttpClient stream for the image
							HttpClient httpClient = new HttpClient();
							var imageStream = await httpClient.GetStreamAsync(item.Url);

							//create small image
							var resizeImg = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(imageStream, ImageFormat.Jpeg).Downsize(maxSize);
							imageStream.Dispose();
							resizeImg.Save(thumbStream, ImageFormat.Jpeg, 0.7f);
							thumbStream.Flush();
							thumbStream.Seek(0, SeekOrigin.Begin);

							MainThread.BeginInvokeOnMainThread(() => {
								img.Source = ImageSource.FromStream(() => {
									var ms = new MemoryStream();
									thumbStream.CopyTo(ms);
									thumbStream.Close();

									ms.Position = 0;
									return ms;
								});
							});
						}

						MainThread.BeginInvokeOnMainThread(() => {
							//removing progress spinner
							spinner.IsVisible = false;
						});
					}
					catch (Exception)
					{
						MainThread.BeginInvokeOnMainThread(() => spinner.IsVisible = false);
					}
				});
			}
			else
			{
				// Create new MemoryStream so the images doesn't share streams
				img.Source = ImageSource.FromStream(() =>
				{
					// Local items read the file at Url only when the image source is loaded, and
					// the spinner is hidden once the copy is done.
					var stream = fileManager.OpenFile(item.Url);
					var memoryStream = new MemoryStream();
					stream.CopyTo(memoryStream);
					stream.Close();
					memoryStream.Position = 0;

					MainThread.BeginInvokeOnMainThread(()=> { 
						spinner.IsVisible = false;
					});
				
					return memoryStream;
				});
			}
		}

		private void OnImageClick(object obj)
		{
			// obj is the list index set as CommandParameter in BuildImageLayout.
			this.selectedIndex = (int)obj;
			fullImagePage = new FullImagePage(imageItems[(int)obj], (int)obj, this.IsReadonly, this);
			fullImagePage.OnDelete += OnDeleteClick;

            this.Navigation.PushAsync(fullImagePage);
		}

		/// <summary>
		/// e is the list index. Local items are removed outright, which shifts later indexes.
		/// Server items stay, marked DeleteOnServer so the removal can be synced, and their cached
		/// thumbnail is dropped. The next BuildImageLayout hides them.
		/// </summary>
		private void OnDeleteClick(object sender, int e)
		{
			if (imageItems[e].Type == ImageItem.TYPE_LOCAL)
			{
                //remove imageItem
                if(imageItems.Count > 0)
                {
					imageItems.RemoveAt(e);
				}
			}
			else
			{
				//mark to delete
				imageItems[e].Update = (int)SyncActions.DeleteOnServer;
				fileManager.DeleteImageCache(imageItems[e]);
			}

			fullImagePage.OnDelete -= OnDeleteClick;
		}

		private void OnDrawClick(int index)
		{
			// On save, the drawn result goes to a new local file. The item then points at it as
			// TYPE_LOCAL with UpdateOnServer, and the layout is rebuilt on the main thread.
			var item = imageItems[index];

			IxveTix.Controls.DrawingPage drawingPage = new IxveTix.Controls.DrawingPage();
			drawingPage.BackgroundImage = item;
			drawingPage.SaveClicked += (s, resultStream) =>
			{
				//save image
				var newFileName = "img\\" + this.PoiId + "\\" + Guid.NewGuid().ToString();
				var newPoiImageStream = fileManager.OpenFile(newFileName);
				resultStream.CopyTo(newPoiImageStream);
				newPoiImageStream.Dispose();
				resultStream.Dispose();

				item.Url = newFileName;
				item.Type = ImageItem.TYPE_LOCAL;
				item.Update = (int)SyncActions.UpdateOnServer;

				MainThread.InvokeOnMainThreadAsync(() => BuildImageLayout());
			};

			App.Navigation.PushModalAsync(drawingPage, false);
		}

		public async void AddImage(Page page, bool isRetake)
		{
            // The limit counts only items not marked DeleteOnServer, e.g. MaxImageCount 5 with
            // five items, one of them marked, still allows an add. Retakes skip the check because
            // they replace an entry.
            if(!isRetake)
			{
				int imageCount = this.imageItems.Where(i => i.Update != (int)SyncActions.DeleteOnServer).Count();

				if (imageCount >= this.MaxImageCount)
				{
					await parentPage.DisplayAlert(StringResource.appTitle, StringResource.dcMaxImages, StringResource.ok);
                    return;
                }
            }
            

			// The action sheet returns the text of the chosen button, which is compared with the
			// same localized strings.
			string action = await page.DisplayActionSheet(StringResource.dcImageChoose, StringResource.cancel, null, StringResource.dcImagePhoto, StringResource.dcImageAlbum);
			bool needToRefresh = false;

            try
			{
                if (action == StringResource.dcImagePhoto)
				{
					var mediaFile = await MediaPicker.Default.CapturePhotoAsync();

					if (mediaFile != null)
					{
						var fileName = await SaveImageLocal(page, isRetake, mediaFile);

                        // The saved, possibly resized file is read back in full, so the album
                        // receives the same bytes as local storage.
                        byte[] imageArray = null;
                        using (var stream = this.fileManager.OpenFile(fileName))
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                stream.CopyTo(memoryStream);
                                imageArray = memoryStream.ToArray();
                            }
                        }
                        if (imageArray != null)
                        {
                            DependencyService.Get<IMedia>().SavePictureToAlbum(imageArray, Path.GetFileName(fileName));
                        }
                        needToRefresh = true;
					}
				}
				else if (action == StringResource.dcImageAlbum)
				{
					FileResult imageFile = await MediaPicker.Default.PickPhotoAsync();

					if (imageFile != null)
					{
						// save the file into local storage
						await SaveImageLocal(page, isRetake, imageFile);
						needToRefresh = true;
					}
				}
			}
			catch (Exception)
			{
			}

			if (needToRefresh)
			{
				Device.BeginInvokeOnMainThread(() => {
					BuildImageLayout();
				});
			}
		}

		/// <summary>
		/// Reads the picked file and resizes it per the image-size setting, then rewinds it and
		/// copies it to img\&lt;PoiId&gt;\&lt;new GUID&gt;. A retake replaces the entry at
		/// selectedIndex, drops that entry's cache and refreshes a FullImagePage caller; otherwise
		/// a new item is appended. Either way the item is UpdateOnServer and carries the stamp
		/// text, if any.
		/// </summary>
		private async Task<string> SaveImageLocal(Page page, bool isRetake, FileResult mediaFile)
		{
			var pic = await mediaFile.OpenReadAsync();

			pic = ResizeImage(pic, (ImageSize)GlobalStorage.Settings.Imagesize);
			pic.Seek(0, SeekOrigin.Begin);

			//copy file to resource
			string filename = "img\\" + this.PoiId + "\\" + Guid.NewGuid().ToString();
			var poiImageStream = fileManager.OpenFile(filename);
			pic.CopyTo(poiImageStream);
			poiImageStream.Dispose();
			pic.Dispose();

			//check PrintOnPhoto


			string printValue = null;

			// "datetime" is tested first because it also contains "date": a value containing
			// "DateTime" gives date and time, one containing only "Date" gives the date, and
			// anything else leaves null.
			if (this.PrintOnPhoto.ToLower().Contains("datetime"))
			{
				printValue = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			}
            else if(this.PrintOnPhoto.ToLower().Contains("date"))
			{
				printValue = DateTime.Now.ToString("yyyy-MM-dd");
			}

			if(isRetake)
			{
				this.fileManager.DeleteImageCache(imageItems[this.selectedIndex]);
				imageItems[this.selectedIndex] = new ImageItem() { Type = ImageItem.TYPE_LOCAL, Url = filename, Update = (int)SyncActions.UpdateOnServer, PrintOnPhoto = printValue };

				var fimg = page as FullImagePage;
				if (fimg != null)
				{
					fimg.RefreshImageSource(imageItems[this.selectedIndex]);
				}
            }
			else
			{
				imageItems.Add(new ImageItem() { Type = ImageItem.TYPE_LOCAL, Url = filename, Update = (int)SyncActions.UpdateOnServer, PrintOnPhoto=printValue });
			}
			

			return filename;
		}

		/// <summary>
		/// Maps the size setting to the longest side passed to Downsize, e.g. IS800x600 gives 800.
		/// FullSize, or a value not listed, keeps -1 and returns the input stream untouched.
		/// Otherwise the input is disposed and a new JPEG at quality 0.7 is returned positioned at
		/// its end, which is why SaveImageLocal rewinds it.
		/// </summary>
		private Stream ResizeImage(Stream inStream, ImageSize imageSize)
		{
			

			float newImageSize = -1;
			switch (imageSize)
			{
				case ImageSize.IS400x300:
					newImageSize = 400;
					break;
				case ImageSize.IS800x600:
					newImageSize = 800;
					break;
				case ImageSize.IS1200x900:
					newImageSize = 1200;
					break;
				case ImageSize.IS1600x1200:
					newImageSize = 1600;
					break;
				case ImageSize.FullSize:
					newImageSize = -1;
					break;
			}

			if (newImageSize == -1)
			{
				return inStream;
			}

			var inImage = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(inStream, ImageFormat.Jpeg);
			var resizeImg = inImage.Downsize(newImageSize);
			inStream.Dispose();

			MemoryStream returnStream = new MemoryStream();
			resizeImg.Save(returnStream, ImageFormat.Jpeg, 0.7f);
			return returnStream;
		}

		/// <summary>
		/// Nothing is written when every item is NoChange.
		/// </summary>
		public void SaveImages()
		{
			bool changed = false;
			foreach (var item in imageItems)
			{
				if (item.Update != (int)SyncActions.NoChange)
				{
					changed = true;
					break;
				}
			};

			if (changed)
			{
				var fileName = "img\\" + this.PoiId + "\\imageItems";
				var stream = this.fileManager.OpenFile(fileName);
				// Truncating first keeps leftover bytes from a longer earlier list out of the
				// file.
				stream.SetLength(0);

				XmlSerializer serializer = new XmlSerializer(imageItems.GetType());
				serializer.Serialize(stream, imageItems);

				stream.Dispose();
			}
		}

		/// <summary>
		/// Returns true only when the list file exists and is non-empty, and in that case replaces
		/// imageItems with the deserialized list. A null stream or an empty file returns false, and
		/// BuildImageList then falls back to server URLs.
		/// </summary>
		public bool LoadImages()
		{
			bool loaded = false;
			var fileName = "img\\" + this.PoiId + "\\imageItems";
			var stream = this.fileManager.OpenFile(fileName);

            if(stream == null)
            {
				return false;
            }

			if (stream.Length != 0)
			{
				//deserilaze
				var serializer = new XmlSerializer(typeof(List<ImageItem>));

				this.imageItems = (List<ImageItem>)serializer.Deserialize(stream);
				loaded = true;
			}

            stream.Dispose();

            return loaded;
		}

		private void OnAppearing(object sender, EventArgs e)
		{
			this.BuildImageLayout();
		}
	}

	/// <summary>
	/// Serialized by XmlSerializer in SaveImages and LoadImages, so it relies on its public
	/// parameterless constructor and settable properties.
	/// </summary>
	public class ImageItem
	{
		/// <summary>
		/// The allowed values of Type: server images are fetched by URL, local ones are read from
		/// storage by file name.
		/// </summary>
		public const int TYPE_SERVER = 1;
		public const int TYPE_LOCAL = 2;

		public string Url
		{
			get; 
			set;
		}

		public int Type
		{
			get; 
			set;
		}

		/// <summary>
		/// Holds a SyncActions value stored as an int.
		/// </summary>
		public int Update
		{
			get; 
			set;
		}

		/// <summary>
		/// Date or date-time text chosen in SaveImageLocal, or null when none was chosen.
		/// </summary>
		public string PrintOnPhoto
		{
			get; 
			set;
		}
	}
}
