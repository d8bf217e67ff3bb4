/*
 * Builds a data-entry form for one map feature from the theme's data-capture attribute XML and
 * saves the entered values into the local database as a GML featureMember string. The constructors
 * choose a mode: a new feature, an existing one, several existing ones edited together, a new
 * feature from a recorded track, or a rebuild after the geometry drawing page closes. BuildLayout
 * creates one control per attribute and registers it in `parameters` under the attribute name.
 * GetValueOfControl and SetValueOfControl read and write those controls the same way for the save
 * paths, the saved-value files and the required check. On first appearing the page opens a
 * DrawLinePolygonPage whose OnClose pushes a fresh DataCapturePage carrying the drawn geometry,
 * and OK on that page writes the feature and raises OnPoiChanged or OnPoiListChanged.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using OsmSharp.Math.Geo;
using OsmSharp.Units;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DaldaDex;
using DaldaDex.Controls;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services.GeoLocation;
using Microsoft.Maui.Controls.Shapes;
using System.Xml.Schema;
using DaldaDex.Services.GeoLocation.Helpers;
using XLabs.Platform.Device;

namespace IxveTix
{
	public class DataCapturePage: ContentPage
	{

		/// <summary>
		/// Raised with type Changed after a single feature is saved and with type Deleted after a
		/// delete is confirmed. OnAppearing hands its subscribers on to the rebuilt page, so
		/// listeners also hear from the page that actually saves.
		/// </summary>
		public event EventHandler<PoiChangedArgs> OnPoiChanged;
		/// <summary>
		/// Raised after a multi-edit save and also when a multi-edit is cancelled; it carries no
		/// details about which features changed.
		/// </summary>
		public event EventHandler OnPoiListChanged;

		/// <summary>
		/// Height request shared by entries, pickers and date pickers. GetTextBox also compares the
		/// MaxLen limit against it when it decides whether to use an Editor.
		/// </summary>
		const int FieldHeight = 50;
		public const int FieldSpacing = 15;

		/// <summary>
		/// Attribute Name to the control whose value gets stored. For composite fields (today
		/// button, altitude button, read-only) this is the inner entry, not its layout.
		/// Dictionary.Add throws if the theme config repeats an attribute Name.
		/// </summary>
		Dictionary<string,View> parameters;
		/// <summary>
		/// Names of attributes marked RepeatValue="1". Their values are written to UserRepeatValues
		/// on save and become the starting values of the next new feature in the same theme.
		/// </summary>
		List<string> repeatValues;
		Button cancelButton;
		Button okButton;
		StackLayout mainLayout;
		StackLayout header;
		StackLayout imageButtons;
		DCImage dcImage;
		/// <summary>
		/// Theme config element. Each child element describes one field, and its own attributes
		/// (Geo, AllowDelete, AllowEditAttr, AllowEditPos, ForceGPS, EditOnlyNearGPS) control the
		/// page.
		/// </summary>
		XElement dcAttributes;
		/// <summary>
		/// Theme element parsed from the stored feature's Data, with one child per attribute plus
		/// extras such as PictureCount or Created. It is only loaded for existing features, and
		/// SaveDataMulti replaces it per id.
		/// </summary>
		XElement data;
		/// <summary>
		/// Stays false unless the new-feature or tracking constructor sets it; the copy constructor
		/// takes it from the source page.
		/// </summary>
		bool isNewPoi;
		/// <summary>
		/// New ids are a GUID, then "+", then the theme name. Every place that needs the
		/// server-side id splits on '+' and keeps the first part.
		/// </summary>
		string poiId;
		Feature poi;
		string themeName;

		/// <summary>
		/// Integer geometry type. For new features it comes from the theme's Geo attribute and for
		/// existing ones from the stored record; SaveDataAsync replaces it with the drawing page's
		/// type.
		/// </summary>
		int poiGeoType;

		/// <summary>
		/// Drawing page created in OnAppearing on the first show and passed on by the copy
		/// constructor. SaveDataAsync reads the position, geometry type and envelope from it.
		/// </summary>
		DrawLinePolygonPage dlpPage;

		/// <summary>
		/// Lets OnAppearing create the drawing page only once. The copy constructor sets it to
		/// false so a rebuilt page does not reopen drawing.
		/// </summary>
		bool isShowFisrtTime = true;
		/// <summary>
		/// GML geometry string of the feature as currently known. OnAppearing, the copy constructor
		/// and the tracking constructor set it, and ShowDrawLine and SaveDataAsync pass it to the
		/// drawing page.
		/// </summary>
		string currentPosition;

		/// <summary>
		/// The four permission flags start off and turn on only when the matching theme attribute
		/// is exactly "1". EditOnlyNearGPS can switch the two edit flags back off.
		/// </summary>
		bool allowDelete = false;
		bool allowEditAttr = false;
		bool allowEditPos = false;
		bool isForceGps = false;

		/// <summary>
		/// Labels of required text fields. Each label's Tag holds its input control so
		/// CheckRequired can test it.
		/// </summary>
		List<MyLabel> requiredList;

		AbsoluteLayout scrollWrapper;

		List<XElement> gdbThemes;

		CustomListPicker poitypePickerLayout;
	
		/// <summary>
		/// Icon size for the toolbar images; the load and save buttons get 5 more.
		/// </summary>
		public static int ImgHeightWidth = 25; // device independent pixels

		/// <summary>
		/// Set only by the geometry-list constructor. SaveDataAsync then takes currentPosition as
		/// is instead of reading it back from the drawing page, and OnAppearing neither seeds a
		/// point nor opens drawing.
		/// </summary>
		bool isTrackingMode = false;

		/// <summary>
		/// New feature in the given theme or, when none is given, in the theme currently selected
		/// in the config. BuildLayout makes the same choice again from the theme name passed in.
		/// </summary>
		public DataCapturePage (string selectTheme = null, GeoCoordinate mapCenter = null)
		{
			isNewPoi = true;
			if (selectTheme == null)
			{
				themeName = GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Name").Value;
			}
			else
			{
				themeName = selectTheme;
			}
			// For a theme named Trees the id becomes "<guid>+Trees".
			poiId = System.Guid.NewGuid().ToString() + "+" + themeName;
		
			BuildLayout(themeName);
			Disappearing += DataCapturePage_Disappearing;
		}

		void DataCapturePage_Disappearing (object sender, EventArgs e)
		{
		}

		List<string> poiIds;
		bool isMultiEdit = false;
		/// <summary>
		/// Multi-edit: the ids are copied, and the first one lets BuildLayout load a feature and
		/// take its theme. isNewPoi stays false, but every field starts blank so that a blank means
		/// "keep each feature's value". An empty list makes poiIds[0] throw.
		/// </summary>
		public DataCapturePage (List<string> poiIds)
		{
			this.poiIds = new List<string>(poiIds);

			isMultiEdit = true;
			poiId = poiIds[0];

			BuildLayout();
			Disappearing += DataCapturePage_Disappearing;
		}

		/// <summary>
		/// Edit of an existing feature. BuildLayout reads the record by this id and dereferences
		/// it, so the id must exist in the database.
		/// </summary>
		public DataCapturePage (string poiId)
		{
			isNewPoi = false;
			this.poiId = poiId;
			BuildLayout();
			Disappearing += DataCapturePage_Disappearing;

		}

		/// <summary>
		/// Used after DrawLine/DrawPolygon. Creating new DataCapture with geometry
		/// </summary>
		/// <param name="source">Source.</param>
		public DataCapturePage (DataCapturePage source, string position = null)
		{
			// Id, theme and drawing page carry over; setting isShowFisrtTime to false stops this
			// page's OnAppearing from opening the drawing page again.
			this.isNewPoi = source.isNewPoi;
			this.poiId = source.poiId;
			this.themeName = source.themeName;
			this.isShowFisrtTime = false;
			this.dlpPage = source.dlpPage;

			if (this.isNewPoi)
			{
				// A new feature keeps the source's theme. An existing one passes null so
				// BuildLayout reloads the record and its theme from the database.
				BuildLayout(themeName, source);
			}
			else
			{
				BuildLayout(null, source);
			}


			// This runs after BuildLayout because BuildLayout replaces poi with the stored record.
			// A drawn position then overrides the stored one on the in-memory feature.
			if (position != null)
			{
				this.currentPosition = position;
				if (this.poi != null)
				{
					this.poi.Position = position;
				}
			}
			Disappearing += DataCapturePage_Disappearing;
		}

		/// <summary>
		/// Tracking mode: the recorded coordinates are turned into a GML string before BuildLayout,
		/// and the drawing step in OnAppearing is skipped for this mode.
		/// </summary>
		public DataCapturePage(List<GeoCoordinate3d> geoCoordinates, string themeName)
		{
			isTrackingMode = true;
			isNewPoi = true;
			this.themeName = themeName;
			poiId = System.Guid.NewGuid().ToString() + "+" + themeName;
			this.currentPosition = DrawLinePolygonPage.GetGmlLinearRing(geoCoordinates, true);
			BuildLayout(this.themeName);
			Disappearing += DataCapturePage_Disappearing;
		}
	    /// <summary>
	    /// The creator must set this before the page appears. OnAppearing, theme switching and
	    /// tracking-mode saving use its Navigation, Page and map center.
	    /// </summary>
	    public IDrawLinePolygonHelper DrawLinePolygonHelper { get; set; }

		/// <summary>
		/// Rebuilds the whole page in order. It loads the feature or theme, reads the theme
		/// attributes, builds the header and icon row, applies the permission flags, creates one
		/// control per attribute, then adds photos, dates or GPS, disables fields if editing is
		/// off, and wraps everything in a scroll view. The permission flags must be known before
		/// button visibility and field disabling are set.
		/// </summary>
		void BuildLayout(string selectTheme = null, DataCapturePage source = null)
		{
			PageHelper.SetupAreaPage(this);
			var saveGetAttr = GlobalStorage.Config.Tools.Contains("AllowSaveGetAttr");

			// get info
			if (!isNewPoi) {
				// Existing feature: theme and geometry type come from the stored record. The cast
				// takes the first node of the parsed Data, so that node must be an element (the
				// theme element inside featureMember).
				poi = DBManager.Instance.GetFeatureById (poiId);
				themeName = poi.Theme;
				poiGeoType = poi.GeoType;
				data = (XElement)XElement.Parse (poi.Data).FirstNode;
			} else if (selectTheme != null) {
				themeName = selectTheme;
			} else {
				themeName = GlobalStorage.Config.GetGDropBoxThemeSelected ().Attribute ("Name").Value;
			}

			dcAttributes = GlobalStorage.Config.GetDataCaptureAttributes (themeName);
			if (isNewPoi) {
				// For new features the geometry type comes from the theme's Geo attribute, for
				// example "Point".
				poiGeoType = Feature.GetGeoTypeFromString (dcAttributes.Attribute ("Geo").Value);
			}

			// Collections are recreated on every build so a rebuilt page never keeps controls from
			// an earlier build.
			parameters = new Dictionary<string, View> ();
			repeatValues = new List<string>();

			requiredList = new List<MyLabel>();

			// Header with buttons
			var themeTitle = GlobalStorage.Config.GetGDropBoxThemeByName(themeName).Attribute("Title").Value;

			cancelButton = new MyButton {
				Text = DaldaDex.Localization.StringResource.cancel,
				TextColor = Colors.White,
				BackgroundColor = Colors.Transparent,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};

			okButton = new MyButton {
				Text = DaldaDex.Localization.StringResource.ok,
				TextColor = Colors.White,
				BackgroundColor = Colors.Transparent,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			var themeLabel = new MyLabel
			{
				Text = themeTitle,
				FontSize = 18,
				TextColor = Colors.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};

			// Tapping the theme title changes the theme only for new features. It builds a
			// title-to-name map (Dictionary.Add throws if two themes share a title), opens a
			// picker with the current theme preselected, and handles the choice in
			// OnThemeSelected.
			themeLabel.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (() => {
				if (isNewPoi) {
					// Selecting new theme
					var nameTitleDict = new Dictionary<String,String>();
					var items = new List<DCCustomPickerItem>();
					Configuration conf = GlobalStorage.Config;
					gdbThemes = conf.GetGDropBoxThemes (true);
					foreach (XElement el in gdbThemes) {
						string name = el.Attribute ("Name").Value;
						string title = el.Attribute ("Title").Value;
						nameTitleDict.Add (title, name);
						items.Add(new DCCustomPickerItem{Title=title,Value=name});
					}
					// Both checks end the tap quietly when the config lists no themes.
					if (nameTitleDict.Count == 0) {
						return;
					}
					var buttons = new List<String>(nameTitleDict.Keys).ToArray();
					if (buttons.Length == 0) {
						return;
					}

					var layerSelectPage = new CustomListPickerPage();
					layerSelectPage.ItemSourse = items;
					layerSelectPage.SelectedItems = items.Where(i=>i.Value==themeName);
					DaldaDex.App.Navigation.PushModalAsync(layerSelectPage, false);
					// The handler is attached after the push; the picker reports the selection
					// through OnSelect later.
					layerSelectPage.OnSelect+=OnThemeSelected;

				} // new
			} )});

			header = new StackLayout 
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Fill,
				BackgroundColor = UIConst.BlackColor,
				Padding = new Thickness (10, 10, 10, 10),
				Children = 
				{
					cancelButton, themeLabel, okButton
				}
			};

			okButton.Clicked+=OkButton_Clicked;
			
			cancelButton.Clicked+= CancelButton_Clicked;

			// Main layout - all fields
			mainLayout = new StackLayout {
				BackgroundColor = Colors.White
			};

			imageButtons = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Spacing = 35,
				Padding = new Thickness (0, 10, 0, 10),
				HorizontalOptions = LayoutOptions.Center,
			};
				
			// The load button gets the theme so it can list that theme's saved-value files. The
			// clicked file index comes back through OnButtonClicked.
			var getAttrBtn = new UserFilesButtonLoad (this,themeName) {
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			getAttrBtn.OnButtonClicked+= GetAttrBtn_OnButtonClicked;
			getAttrBtn.HeightRequest = ImgHeightWidth + 5; // device independent pixels
			getAttrBtn.WidthRequest = ImgHeightWidth + 5; // device independent pixels
				
			var saveAttrBtn = new UserFilesButtonSave (this) {
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			saveAttrBtn.OnButtonClicked+= SaveAttrBtn_OnButtonClicked;
			saveAttrBtn.HeightRequest = ImgHeightWidth + 5; // device independent pixels
			saveAttrBtn.WidthRequest = ImgHeightWidth + 5; // device independent pixels

			mainLayout.Children.Add(imageButtons);

			// The accuracy line appears only when a position is known, and it is hidden in
			// multi-edit. A ready-made AccuracyString is preferred; otherwise the numeric accuracy
			// is formatted, for example 4.5 becomes "4.50".
			if (Geolocator.Instance.LastKnowPosition != null) {
				// Location accuracy
				var locationLabel = new MyLabel {
					TextColor = Colors.Black,
					IsVisible = !isMultiEdit,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Margin = new Thickness (20, 10, 20, 10)
				};
				mainLayout.Children.Add (locationLabel);
				if (Geolocator.Instance.LastKnowPosition.AccuracyString != null) {
					locationLabel.Text = String.Format (DaldaDex.Localization.StringResource.dcAccuracy, Geolocator.Instance.LastKnowPosition.AccuracyString);
				} else {
					var acc = Geolocator.Instance.LastKnowPosition.Accuracy;
					if (acc != null) {
						locationLabel.Text = String.Format (DaldaDex.Localization.StringResource.dcAccuracy, acc.Value.ToString("0.00"));
					}
				}
			}

			// allow delete
			if (dcAttributes.Attribute ("AllowDelete") != null) {
				allowDelete = dcAttributes.Attribute("AllowDelete").Value == "1";
			}

			// allow edit attr
			if (dcAttributes.Attribute ("AllowEditAttr") != null) {
				allowEditAttr = dcAttributes.Attribute("AllowEditAttr").Value == "1";
			}

			// allow edit pos
			if (dcAttributes.Attribute ("AllowEditPos") != null) {
				allowEditPos = dcAttributes.Attribute("AllowEditPos").Value == "1";
			}

			// forced GPS
			if (dcAttributes.Attribute ("ForceGPS") != null) {
				isForceGps = dcAttributes.Attribute("ForceGPS").Value == "1";
			}

			// Applies only to existing features. Editing is switched off when no position is
			// known, or when the center of the feature's lat/lon bounding box is more than 200
			// away as measured by DistanceReal.
			if (dcAttributes.Attribute ("EditOnlyNearGPS") != null && !isNewPoi) {
				if (dcAttributes.Attribute ("EditOnlyNearGPS").Value == "1") {
					if (Geolocator.Instance.LastKnowPosition == null) {
						allowEditAttr = false;
						allowEditPos = false;
						// The alert is delayed 2 seconds so the page is on screen first. Returning
						// false makes the timer run once.
						Utils.StartTimer (TimeSpan.FromSeconds (2), () => {
							DisplayAlert (DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.dcTooFarFromGps, DaldaDex.Localization.StringResource.ok);  
							return false;
						});
					} else {
						var geo = Geolocator.Instance.LastKnowPosition.ToGeoCoordinate3d ();
						if ((new GeoCoordinateBox (new GeoCoordinate (poi.LatMin, poi.LonMin),
						     new GeoCoordinate (poi.LatMax, poi.LonMax)).Center.DistanceReal ((GeoCoordinate)geo))
						    .Value > 200) {
							allowEditAttr = false;
							allowEditPos = false;
							Utils.StartTimer (TimeSpan.FromSeconds (2), () => {
								DisplayAlert (DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.dcTooFarFromGps, DaldaDex.Localization.StringResource.ok);  
								return false;
							});
						}
					}
				}
			}

			// Load shows only when editing is allowed and a saved-values file exists for this
			// theme. Save also shows for new features but never in multi-edit.
			getAttrBtn.IsVisible = allowEditAttr && GlobalStorage.UserSavedValuesFiles.Contains(themeName);
			saveAttrBtn.IsVisible = allowEditAttr && !isMultiEdit;

			// add trash field
			if (!isNewPoi && allowDelete) {
				var deleteImage = new Image {
					IsVisible = !isMultiEdit,
					Source = "n_dc_clean.png"
				};
				deleteImage.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (OnDeleteClick) });
				deleteImage.Aspect = Aspect.AspectFit;
				deleteImage.HeightRequest = ImgHeightWidth; // device independent pixels
				deleteImage.WidthRequest = ImgHeightWidth; // device independent pixels
				deleteImage.HorizontalOptions = LayoutOptions.CenterAndExpand;
				imageButtons.Children.Add (deleteImage);
			}

			// A point theme gets the position icon; any other Geo value gets the line/path icon.
			// Both open ShowDrawLine.
			var positionImage = new Image { Source = (dcAttributes.Attribute ("Geo").Value.ToString ().Equals ("Point")) ? "n_dc_position.png" : "glyphicons98vectorpathlineblack.png" };

			positionImage.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (ShowDrawLine) });
			positionImage.Aspect = Aspect.AspectFit;
			positionImage.IsVisible = !isMultiEdit;
			positionImage.HeightRequest = ImgHeightWidth;
			positionImage.WidthRequest = ImgHeightWidth;

			if (allowEditPos) {
				imageButtons.Children.Add (positionImage);
			}
			imageButtons.Children.Add (saveAttrBtn);
			imageButtons.Children.Add (getAttrBtn);

			// Build fields
			XElement photoAttr = null;
			// Each attribute element must carry Type, Name and Title, since .Value is read without
			// a null check. Type is compared in lower case, so "TextBox" and "textbox" match.
			foreach (XElement attr in dcAttributes.Elements ()) {
				var type = attr.Attribute ("Type").Value.ToLower ();
				var name = attr.Attribute ("Name").Value;
				var title = attr.Attribute ("Title").Value;
				var val = "";
	
				var repeat = (attr.Attribute ("RepeatValue") != null && attr.Attribute ("RepeatValue").Value == "1");
				if (repeat) {
					repeatValues.Add (name);
				}

				// Set initial value
				if (!type.Equals ("photo")) {
					if (isNewPoi) {
						if (repeat) {
							if (GlobalStorage.UserRepeatValues.Contains (themeName, name)) {
								val = GlobalStorage.UserRepeatValues.GetValue (themeName, name);
							} else {
								val = (attr.Attribute ("Default") != null) ? attr.Attribute ("Default").Value : string.Empty;
							}
						} else {
							val = (attr.Attribute ("Default") != null) ? attr.Attribute ("Default").Value : string.Empty;
						}
					} else if (isMultiEdit) {
						val = string.Empty;
					} else {
						if (data.Element (name) != null) {
							val = data.Element (name).Value;
						} else if (attr.Attribute ("Default") != null) {
							val = attr.Attribute ("Default").Value;
						} else {
							val = string.Empty;
						}
					}

					// An attribute named gpsz in any case takes the current altitude as "0.00" in
					// the English culture, for example 312.456 becomes "312.46".
					if (name.ToLower () == "gpsz" && Geolocator.Instance.LastKnowPosition != null) {
						// A fix without an altitude keeps the value set above.
						val = Geolocator.Instance.LastKnowPosition.Altitude?.ToString ("0.00", Utils.EnCulture) ?? val;
					}
				}

				// Create parameter layout
				if (type.Equals ("textbox")) {
					MyLabel label;
					View parameter;
					GetTextBox (attr, name, title, val, out label, out parameter, isMultiEdit, requiredList);
					mainLayout.Children.Add (label);
					mainLayout.Children.Add (parameter);
					parameters.Add (name, parameter);
				} else if (type.Equals ("today_button")) {
					MyLabel label;
					MyEntry parameter;
					StackLayout nowLayout;
					GetTodayButton (title, val, out label, out parameter, out nowLayout);
					mainLayout.Children.Add (label);
					mainLayout.Children.Add (nowLayout);
					parameters.Add (name, parameter);
				} else if (type.Equals ("altitude")) {
					var position = Geolocator.Instance.LastKnowPosition;
					if (isNewPoi && position != null && position.IsValid) {
						val = position.Altitude?.ToString (Utils.EnCulture);
					}
					MyEntry parameter;
					GetHiddenField (val, out parameter);
					mainLayout.Children.Add (parameter);
					parameters.Add (name, parameter);
				} else if (type.Equals ("altitudebutton")) {
					MyLabel label;
					MyEntry parameter;
					StackLayout altitudeLayout;
					GetAltitudeButton (title, val, out label, out parameter, out altitudeLayout);
					mainLayout.Children.Add (label);
					mainLayout.Children.Add (altitudeLayout);
					parameters.Add (name, parameter);
				} else if (type.Equals ("hidden")) {
					MyEntry parameter;
					GetHiddenField (val, out parameter);
					mainLayout.Children.Add (parameter);
					parameters.Add (name, parameter);
				} else if (type.Equals ("readonly")) {
					MyEntry textBox; 
					Microsoft.Maui.Controls.Compatibility.RelativeLayout layout; 
					MyLabel label;

					BuildReadonlyField (title, val, out textBox, out layout, out label);

					mainLayout.Children.Add (label);
					mainLayout.Children.Add (layout);
					parameters.Add (name, textBox);
				} else if (type.Equals ("dropdown") || type.Equals ("dropdownmulti")) {
					// A "/" in the title selects the two-level DoubleListPicker, which has no
					// separate head label. Any other title gets a CustomListPicker with a label
					// above it.
					if (title.Contains ("/")) {
						DoubleListPicker picker;
						GetDropDownMulti (attr, title, val, out picker, isMultiEdit);

						mainLayout.Children.Add (picker);
						parameters.Add (name, picker);
					} else {
						CustomListPicker picker;
						MyLabel headLabel;
						GetDropDown (attr, type, name, title, val, out picker, out headLabel, this.themeName);
						mainLayout.Children.Add (headLabel);
						mainLayout.Children.Add (picker);
						parameters.Add(name, picker);
					}
				} else if (type.Equals ("checkbox")) {
					CheckboxButton checkBox;
					StackLayout checkBoxLayout;
					GetCheckbox (title, val, out checkBox, out checkBoxLayout);
					mainLayout.Children.Add (checkBoxLayout);
					parameters.Add (name, checkBox);
				} else if (type.Equals ("timestamp") && !isMultiEdit) {
					MyLabel label;
					MyEntry parameter;
					GetTimestamp (title, out label, out parameter);
					mainLayout.Children.Add (label);
					mainLayout.Children.Add (parameter);
					parameters.Add (name, parameter);
				} else if (type.Equals ("photo")) {
					photoAttr = attr;
				}
			}

			// photos
			var currentImageCount = 0;
			var maxImageCount = 0;
			var printOnPhoto = "";

			// Stored picture count of an existing feature; int.Parse throws if the element is not
			// a number.
			if (!isNewPoi && data.Element ("PictureCount") != null) {
				currentImageCount = int.Parse (data.Element ("PictureCount").Value);
			}

			if (photoAttr != null) {
				// A photo attribute must have PHOTOCOUNT; PrintDatePhoto is optional.
				maxImageCount = int.Parse (photoAttr.Attribute ("PHOTOCOUNT").Value);
				if (photoAttr.Attribute("PrintDatePhoto") != null) {
					printOnPhoto = photoAttr.Attribute ("PrintDatePhoto").Value;
				}
			}

			if (!isMultiEdit) {
				// The image list exists when the theme allows photos or the feature already has
				// pictures. Without a photo attribute, or without edit permission, the existing
				// pictures are view-only.
				if (photoAttr != null || currentImageCount!=0) {
					dcImage = new DCImage (this);
					dcImage.Margin = new Thickness (20, 0, 20, 0);
					mainLayout.Children.Add (dcImage);
					dcImage.ThemeName = themeName;
					dcImage.PoiId = poiId;
					if (poi!=null) {
						dcImage.ServerPoiId = poi.ServerId;
					}
					dcImage.ImageCount = currentImageCount;
					dcImage.MaxImageCount = maxImageCount;
					dcImage.PrintOnPhoto = printOnPhoto;
					dcImage.IsReadonly = (photoAttr == null);
					if (!allowEditAttr) {
						dcImage.IsReadonly = true;
					}
					// All properties are set before BuildImageList because that call builds from
					// them.
					dcImage.BuildImageList();
				}
			}

			// dates: created, edited
			if (!isNewPoi && !isMultiEdit) {
				var createdLabel = new MyLabel {
					Text = DaldaDex.Localization.StringResource.dcCreated,
					HorizontalOptions = LayoutOptions.End,
					FontSize = 12,
					TextColor = Colors.Black,
					Margin=new Thickness(20,0,20,0)
					};

				var editedLabel = new MyLabel {
					Text = DaldaDex.Localization.StringResource.dcEdited,
					HorizontalOptions = LayoutOptions.End,
					FontSize = 12,
					TextColor = Colors.Black,
					Margin=new Thickness(20,0,20,0)
				};

				string createdString = null;

				if (data.Element("Created") != null)
				{
					createdString = data.Element("Created").Value;
				}
				else if (data.Element("CreatedDT") != null)
				{
					createdString = data.Element("CreatedDT").Value;
				}

				if (createdString!=null)
				{
					createdLabel.Text+= Utils.GetFormatedLocalDateString(createdString);
				}

				string editedString = null;

				if (data.Element("RecordDT") != null)
				{
					editedString = data.Element("RecordDT").Value;
				}

				if (data.Element("Last_Edited") != null)
				{
					editedString = data.Element("Last_Edited").Value;
				}

				if (editedString != null) {
					editedLabel.Text+= Utils.GetFormatedLocalDateString(editedString);
				}

				mainLayout.Children.Add(createdLabel);
				mainLayout.Children.Add(editedLabel);
			} else {
				// New features and multi-edits show the current GPS instead: latitude and
				// longitude to 6 decimals and altitude to 2. A missing altitude leaves the end of
				// the text empty.
				if (Geolocator.Instance.LastKnowPosition != null) {
					// add gps
					var gpsString = string.Concat (
						Geolocator.Instance.LastKnowPosition.Latitude.ToString ("0.000000", Utils.EnCulture), " ", 
						Geolocator.Instance.LastKnowPosition.Longitude.ToString ("0.000000", Utils.EnCulture), " ", 
						Geolocator.Instance.LastKnowPosition.Altitude?.ToString ("0.00", Utils.EnCulture));
					var gpsLabel = new MyLabel {
						Text = "GPS (Lat,Lon,Z): " + gpsString,
						HorizontalOptions = LayoutOptions.End,
						FontSize = 12,
						TextColor = Colors.Black,
						Margin=new Thickness(20,0,20,0)
					};
					mainLayout.Children.Add (gpsLabel);

				}
			}

			// Disable atrributes
			if (!allowEditAttr) {
				foreach (View valView in parameters.Values) {
					if (valView is CustomListPicker) {
						(valView as CustomListPicker).IsEnabled = false;
					} else if (valView is MyEntry) {
						(valView as MyEntry).IsEnabled = false;
					} else {
						valView.IsEnabled = false;
					}
				}
			}

			// Mail image
			if (!isNewPoi) {
				var mailImage = new Image {
					IsVisible = !isMultiEdit,
					Source = "n_dc_mail.png"
				};
				mailImage.GestureRecognizers.Add (
					new TapGestureRecognizer {
						Command = new Command (SendMailViaWebservice)
					});
				mailImage.HeightRequest = ImgHeightWidth;
				mailImage.WidthRequest = ImgHeightWidth;
				mailImage.HorizontalOptions = LayoutOptions.CenterAndExpand;
				mailImage.Aspect = Aspect.AspectFit;
				imageButtons.Children.Add (mailImage);

				if (GlobalStorage.Config.AllowRouteGuide) {
					var navigateToImage = new Image {
						IsVisible = !isMultiEdit,
						Source = "n_dc_navigate.png"
					};
					navigateToImage.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (NavigateToButton_Clicked)});
					navigateToImage.HeightRequest = ImgHeightWidth;
					navigateToImage.WidthRequest = ImgHeightWidth;
					navigateToImage.HorizontalOptions = LayoutOptions.CenterAndExpand;
					navigateToImage.Aspect = Aspect.AspectFit;
					imageButtons.Children.Add (navigateToImage);
				}
			}

			if (!isMultiEdit) {
				// Camera & List
				if (photoAttr != null || currentImageCount != 0) {
					var cameraImage = new Image {
						Source = "n_dc_photo.png"
					};
					cameraImage.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (() => {
						dcImage.AddImage(this, false);
					} )
					});
					cameraImage.HeightRequest = ImgHeightWidth;
					cameraImage.WidthRequest = ImgHeightWidth;
					cameraImage.HorizontalOptions = LayoutOptions.CenterAndExpand;
					cameraImage.Aspect = Aspect.AspectFit;
					cameraImage.IsVisible = !isMultiEdit;
					imageButtons.Children.Add (cameraImage);


				}
			}



			var scrollView = new ScrollView {
				HorizontalOptions = LayoutOptions.FillAndExpand, 
				VerticalOptions = LayoutOptions.FillAndExpand, 
				Orientation = ScrollOrientation.Vertical,
				Content = mainLayout
			};
			// The header sits outside the scroll view, so Cancel/OK stay visible while the fields
			// scroll.
			var wrapper = new StackLayout {
				Spacing=0,
				BackgroundColor = Colors.White,
				Orientation = StackOrientation.Vertical,
				Children = { header, scrollView }
			};
			Content = wrapper;

		}

		/// <summary>
		/// The entry is disabled, so only the button changes it. The button writes the device's
		/// local time as yyyy-MM-ddTHH:mm:ss, with no zone. The entry travels to the callback in
		/// Tag.
		/// </summary>
		public static void GetTodayButton(string attrTitle, string attrValue, out MyLabel label, out MyEntry entry, out StackLayout layout )
		{
			label = new MyLabel {
				Text = attrTitle,
				TextColor = Colors.Black,
				Margin = new Thickness(20, 0, 20, 0)
			};				
			entry = new MyEntry { 
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			entry.Effects.Add (new BorderedEffect());
			entry.TextColor = Colors.Black;
			entry.BackgroundColor = Colors.White;
			entry.IsEnabled = false;
			entry.HeightRequest = FieldHeight;
			entry.Text = attrValue; 

			var buttonNow = new MyButton ();
			buttonNow.BackgroundColor = UIConst.ActiveColor;
			buttonNow.TextColor = Colors.White;
			// Nothing keeps a reference to this helper object; the button's Clicked subscription
			// holds it, which is enough to keep the callback alive.
			new ButtonClickExtention (buttonNow, (o, arg) => {
				(arg.Tag as Entry).Text = DateTime.Now.ToString ("yyyy-MM-ddTHH:mm:ss");
			}) { Tag = entry };
			buttonNow.Text = DaldaDex.Localization.StringResource.dcToday;
			layout = new StackLayout {
				Margin = new Thickness(20, 0, 20, 15),
				Orientation = StackOrientation.Horizontal
			};
			layout.Children.Add (entry);
			layout.Children.Add (buttonNow);
		}

		/// <summary>
		/// Same shape as GetTodayButton, but the button copies the current altitude to 2 decimals.
		/// A missing or invalid position leaves the text unchanged, and a null altitude clears it.
		/// </summary>
		public static void GetAltitudeButton(string attrTitle, string attrValue, out MyLabel label, out MyEntry entry, out StackLayout layout )
		{
			label = new MyLabel {
				Text = attrTitle,
				TextColor = Colors.Black,
				Margin = new Thickness(20, 0, 20, 0)
			};				
			entry = new MyEntry { 
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			entry.Effects.Add (new BorderedEffect());
			entry.TextColor = Colors.Black;
			entry.BackgroundColor = Colors.White;
			entry.IsEnabled = false;
			entry.HeightRequest = FieldHeight;
			entry.Text = attrValue; 

			var buttonNow = new MyButton ();
			buttonNow.BackgroundColor = UIConst.ActiveColor;
			buttonNow.TextColor = Colors.White;
			new ButtonClickExtention (buttonNow, (o, arg) => {
				var position = Geolocator.Instance.LastKnowPosition;
				if (position != null && position.IsValid) {
					(arg.Tag as Entry).Text = position.Altitude?.ToString ("0.00", Utils.EnCulture);
				}
			}) { Tag = entry };
			buttonNow.Text = "Get Z";
			layout = new StackLayout {
				Margin = new Thickness(20, 0, 20, 15),
				Orientation = StackOrientation.Horizontal
			};
			layout.Children.Add (entry);
			layout.Children.Add (buttonNow);
		}

		/// <summary>
		/// The timestamp is taken once, when the form is built, and the entry is disabled so the
		/// user cannot change it.
		/// </summary>
		public static void GetTimestamp(string attrTitle, out MyLabel label, out MyEntry entry)
		{
			label = new MyLabel {
				Text = attrTitle,
				TextColor = Colors.Black,
				Margin = new Thickness(20, 0, 20, 0)
			};
			entry = new MyEntry();
			entry.Effects.Add (new BorderedEffect());
			entry.TextColor = Colors.Black;
			entry.BackgroundColor = Colors.White;
			entry.HeightRequest = FieldHeight;
			entry.Margin = new Thickness(20, 0, 20, 15);
			entry.IsEnabled = false;
			entry.Text = DateTime.Now.ToString ("yyyy-MM-ddTHH:mm:ss");
		}

		/// <summary>
		/// Checked only when the value is "true" in any case, so "1" or "yes" start unchecked. The
		/// value must not be null.
		/// </summary>
		public static void GetCheckbox(string attrTitle, string attrValue, out CheckboxButton checkBox, out StackLayout layout )
		{
			checkBox = new CheckboxButton();
			checkBox.Checked = attrValue.ToLower().Equals("true");

			layout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(20, 0, 20, 15),
				Children = { checkBox, new MyLabel { Text = attrTitle,
						VerticalOptions = LayoutOptions.Center,
					TextColor = Colors.Black,
					Margin = new Thickness(20, 0, 0, 0)
				} }
			};
		}

		/// <summary>
		/// Builds the single or multi-select list. Items come from the attribute's child elements
		/// (Title, Value, optional Pic), followed by the user's own values for this theme and
		/// attribute.
		/// </summary>
		public static void GetDropDown(XElement attr, string type, string attrName, string attrTitle, string attrValue, out CustomListPicker cpl, out MyLabel headLabel, string themeName)
		{
			var userName = GlobalStorage.Settings.Initials;
			string selectedValue = "";
			var values = new List<string>();
			{
				selectedValue = attrValue;
				// Pre-select initials from profile
				if (attrName.ToLower().Contains ("initials") || attrTitle.ToLower().Contains ("initials")) {
					var userAlias = userName.ToLower ();
					foreach (XElement el in attr.Elements ()) {
						if (el.Attribute ("Value").Value.ToLower ().Equals (userAlias) || 
							el.Attribute ("Title").Value.ToLower ().Equals (userAlias)) {
							selectedValue = el.Attribute ("Value").Value;
							break;
						}
					}
				}
			}

			var items = new List<DCCustomPickerItem>();
			foreach (XElement el in attr.Elements ()) {
				items.Add(new DCCustomPickerItem
				{
					Title = el.Attribute ("Title").Value,
					Value= el.Attribute ("Value").Value,
					PictureName = el.Attribute("Pic")?.Value
				});
			}

			var ownValues = GlobalStorage.UserOwnPickerValues.GetValues(themeName, attrName);
			items.AddRange(ownValues);

			if (type.Equals("dropdownmulti"))
			{
				// Multi-select values are ';'-separated. Any value with no matching item becomes a
				// blank placeholder, so "a;x" with items a and b selects [a, blank].
				var selectedValues = selectedValue.Split(";".ToCharArray());
				var selectedList = new List<DCCustomPickerItem>();
				foreach (var item in selectedValues)
				{
					var selectedItem = items.FirstOrDefault(i => i.Value == item.ToString());
					if (selectedItem == null)
					{
						selectedItem = new DCCustomPickerItem { Title = "", Value = "" };
					} 
					selectedList.Add(selectedItem);
				}
				cpl = new CustomListPicker
				{
					IsMultiSelect = true,
					SelectedItems = selectedList,
					ItemSourse = items
				};
			}
			else
			{
				cpl = new CustomListPicker
				{
					ItemSourse = items,
					SelectedItems = items.Where(i => i.Value == selectedValue)
				};
				// When a single value matches no item, the raw value is kept in NotValidValue so
				// GetValueOfControl returns it unchanged instead of an empty string.
				if (cpl.SelectedItems.Count()==0)
				{
					// Value in custom reports
					cpl.NotValidValue = selectedValue;
				}
			}
			headLabel = new MyLabel { Text = attrTitle };
			headLabel.TextColor = Colors.Black;
			headLabel.Margin = new Thickness(20, 0, 20, 0);
			cpl.HeadLabel = headLabel;
			cpl.HeightRequest = FieldHeight;
			cpl.Margin = new Thickness(20, 0, 20, 15);

		}

		/// <summary>
		/// In multi-edit a blank item titled "/" is added and the value is cleared, so leaving the
		/// blank choice keeps each feature's stored value.
		/// </summary>
		public static void GetDropDownMulti(XElement attr, string attrTitle, string attrValue, out DoubleListPicker picker, bool isMultiEdit = false)
		{
			picker = new DoubleListPicker ();
			picker.Margin = new Thickness (20, 0, 20, 15);
			picker.Title = attrTitle;
			List<TitleValue> items = new List<TitleValue> ();
			foreach (XElement el in attr.Elements ()) {
				items.Add (new TitleValue (){ Value = el.Attribute ("Value").Value,
					Title = el.Attribute ("Title").Value,
					PictureName = el.Attribute("Pic")?.Value
				});
			}
			if (isMultiEdit) {
				items.Add (new TitleValue (){ Value = string.Empty, Title = "/" });
				attrValue = string.Empty;
			}
			picker.ItemSource = items;
			picker.SelectedValue = attrValue;
		}

		/// <summary>
		/// Read-only field: a disabled entry shows the value, and a transparent BoxView laid over
		/// it at full width and the entry's height catches taps.
		/// </summary>
		public static void BuildReadonlyField(string attrTitle, string attrValue, out MyEntry textBox, out Microsoft.Maui.Controls.Compatibility.RelativeLayout layout, out MyLabel label )
		{
				textBox = new IxveTix.Controls.MyEntry (); 
				textBox.IsEnabled = false;
				textBox.Text = attrValue;
				textBox.HeightRequest = FieldHeight;
				textBox.Margin = new Thickness (20, 0, 20, 15);
				textBox.TextColor = Colors.Black;
				layout = new Microsoft.Maui.Controls.Compatibility.RelativeLayout ();
				layout.HorizontalOptions = LayoutOptions.FillAndExpand;
				var box = new BoxView ();
				box.BackgroundColor = Colors.Transparent;
				box.GestureRecognizers.Add (new TapGestureRecognizer { Command = new Command (() => {
					try {
						// The tap handler finds the text as child 0 of the box's parent, so the
						// entry must be added to the layout before the box. Text starting with
						// "http" opens as a URL; anything else opens in a text popup. Errors are
						// swallowed.
						var valueString = ((box.Parent as Microsoft.Maui.Controls.Compatibility.RelativeLayout).Children [0] as Microsoft.Maui.Controls.Entry).Text;
						if (valueString.StartsWith ("http")) {
							DependencyService.Get<IURILauncher> ().OpenUrl (valueString);
						} else {
							IxveTix.Pages.TextPopupPage.Show (valueString);
						}
					} catch {
					}
				} )});
				layout.Children.Add (textBox,
					Microsoft.Maui.Controls.Compatibility.Constraint.Constant (0),
					Microsoft.Maui.Controls.Compatibility.Constraint.Constant (0),
					Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent (p => p.Width));
				layout.Children.Add (box,
					Microsoft.Maui.Controls.Compatibility.Constraint.Constant (0),
					Microsoft.Maui.Controls.Compatibility.Constraint.Constant (0),
					Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent (p => p.Width),
					Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToView (textBox, (p,v) => v.Height));


			label = new MyLabel { Text = attrTitle,
				TextColor = Colors.Black,
				Margin = new Thickness(20, 0, 20, 0)
			};
		}

		/// <summary>
		/// Invisible but still registered, so its value is saved like any other field.
		/// </summary>
		public static void GetHiddenField(string attrValue, out MyEntry textBox)
		{
			textBox = new IxveTix.Controls.MyEntry (); 
			textBox.HeightRequest = FieldHeight;
			textBox.IsVisible = false;

			textBox.Text = attrValue; 
			textBox.Effects.Add (new BorderedEffect());

			textBox.Margin = new Thickness (20, 0, 20, 15);
			textBox.TextColor = Colors.Black;
			textBox.BackgroundColor = Colors.White;

		}

		/// <summary>
		/// Picks the control for a textbox attribute. It starts with an Entry (numeric keyboard for
		/// xs:integer), switches to a date picker for xs:dateTime, and switches to an Editor for
		/// long content. Req="1" marks the label with "*" and links it to the chosen control.
		/// </summary>
		public static void GetTextBox(XElement attr, string attrName, string attrTitle, string attrValue, out MyLabel label, out View el, bool isMultiEdit = false, List<MyLabel> requiredList = null)
		{
			var textBox = new MyEntry (); 
			label = new MyLabel();
			textBox.Effects.Add (new BorderedEffect());
			label.TextColor = Colors.Black;
			label.Margin = new Thickness (20, 0, 0, 0);
			textBox.Text = attrValue; 

			textBox.Margin = new Thickness (20, 0, 20, 15);
			textBox.TextColor = Colors.Black;
			textBox.BackgroundColor = Colors.White;

			textBox.HeightRequest = FieldHeight;

			// -1 means no MaxLen limit; the Editor handler below checks for it.
			var maxLength = -1;

			var userName = GlobalStorage.Settings.Initials;
			// Pre-fill initials if needed
			if (attrName.ToLower().Contains ("initials") || attrTitle.ToLower().Contains ("initials")) {
				textBox.Text = userName;
			}

			// Max length
			if (attr.Attribute ("MaxLen") != null) {
				maxLength = int.Parse (attr.Attribute ("MaxLen").Value);
				// Setting Text raises TextChanged again, so one character is removed per pass
				// until the limit holds. With MaxLen 5, pasting "abcdefgh" ends as "abcde".
				textBox.TextChanged += (sender, e) => {
					if (textBox.Text.Length > maxLength) {
						textBox.Text = textBox.Text.Remove (textBox.Text.Length - 1);
					}
				};
			}

			// set type
			if (attr.Attribute("Varitype").Value.Trim() == "xs:integer") { // Numeric
				textBox.Keyboard = Keyboard.Numeric;
			}

			el = textBox;

			// An empty value shows today's date. A non-empty value is parsed, and if parsing fails
			// the date becomes DateTime.MinValue. In multi-edit the date is left unset so only a
			// user change counts.
			if (attr.Attribute ("Varitype").Value.Trim () == "xs:dateTime") { // Date
				var datePicker = new CustomDatePicker ();
				datePicker.HeightRequest = FieldHeight;
				datePicker.Margin = new Thickness (20, 0, 20, 15);
				datePicker.Format = "yyyy-MM-dd";
				datePicker.TextColor = Colors.Black;
				datePicker.BackgroundColor = Colors.White;
				var date = DateTime.Now;
				if (attrValue.Length > 0) {
					DateTime.TryParse (attrValue, out date);
				}
				if (!isMultiEdit) {
					datePicker.Date = date;
				}
				el = datePicker;
			}

			// The Editor replaces whichever control was chosen above, date picker included. It is
			// used when MaxLen is above FieldHeight or the starting value has at least 45
			// characters; for example MaxLen 100 gives an Editor, and MaxLen 30 with a short value
			// stays an Entry.
			if (maxLength > FieldHeight || attrValue.Length >= 45) {
					var editor = new Editor ();
					editor.FontFamily = UIConst.FontFamily;
					editor.HeightRequest = 65;
					editor.Effects.Add (new BorderedEffect());

					editor.Margin = new Thickness (20, 0, 20, 15);
					editor.Text = attrValue; 
					editor.TextColor = Colors.Black;
					editor.BackgroundColor = Colors.White;
					el = editor;
					editor.TextChanged += (sender, e) => {
						if (maxLength >= 0 && editor.Text.Length > maxLength) {
							editor.Text = editor.Text.Remove (editor.Text.Length - 1);
						}
					};
			}

			if (attr.Attribute("Req")!=null && attr.Attribute("Req").Value.Equals("1")) {
				attrTitle+="*";
				label.Tag = el;
				if (!isMultiEdit) requiredList?.Add (label); // in multi-edit a blank keeps each feature's own value
			}
			label.Text = attrTitle;
		}

		public string SelectedGeoType {
			get;
			private set;
		}


		async void OnThemeSelected(object sender, IEnumerable<object> theme)
		{
			// Only the first selected item is used. The current page is popped from the helper's
			// Page navigation before a fresh page for the chosen theme is pushed.
			var selectedThemeName = (theme.First() as DCCustomPickerItem).Value;
			await DrawLinePolygonHelper.Page.Navigation.PopAsync();
			var newPage = new DataCapturePage(selectTheme: selectedThemeName);
			newPage.DrawLinePolygonHelper = DrawLinePolygonHelper;
			await DrawLinePolygonHelper.Navigation.PushAsync (newPage);
		}

		async void GetAttrBtn_OnButtonClicked (object sender, int index)
		{
			// Only keys found in the chosen file for this theme are set. Hidden or disabled
			// entries are skipped, while pickers, editors and checkboxes are always filled.
			foreach (var pair in parameters) {

				if (pair.Value is Entry && !((pair.Value as Entry).IsVisible && (pair.Value as Entry).IsEnabled)) {
					continue;
				}
				if (GlobalStorage.UserSavedValuesFiles[index].Contains(themeName,pair.Key)) {
					var val = GlobalStorage.UserSavedValuesFiles[index].GetValue(themeName, pair.Key);
					SetValueOfControl(pair, val);
				}
			}
		}

		async void SaveAttrBtn_OnButtonClicked (object sender, int index)
		{
			// Writes every registered value except hidden or disabled entries into the chosen
			// file, then saves the file once at the end.
			foreach (var pair in parameters) {
				var value = GetValueOfControl (pair, isMultiEdit);
				if (pair.Value is Entry && !((pair.Value as Entry).IsVisible && (pair.Value as Entry).IsEnabled)) {
					continue;
				}
				GlobalStorage.UserSavedValuesFiles[index].UpdateValue(themeName, pair.Key, value);
			}
			GlobalStorage.UserSavedValuesFiles[index].SaveValues();
		}

		void NavigateToButton_Clicked()
		{
			// Opens navigation to the bounding box's upper corner (LatMax, LonMax); for a point
			// feature min and max are the same spot.
			var lat = poi.LatMax;
			var lon = poi.LonMax;
			DependencyService.Get<IShowGmaps>().ShowGmaps(lat, lon);
		}
	
		/// <summary>
		/// Action-sheet version of theme switching. The sheet returns the tapped title, which
		/// nameTitleDict maps back to the theme name before the page is swapped.
		/// </summary>
		async void OnLayerSelect(View arg1, object arg2)
		{

			if (isNewPoi) {
				// Selecting new theme
				var nameTitleDict = new Dictionary<String,String>();
				Configuration conf = GlobalStorage.Config;
				gdbThemes = conf.GetGDropBoxThemes (true);
				foreach (XElement el in gdbThemes) {
					string name = el.Attribute ("Name").Value;
					string title = el.Attribute ("Title").Value;
					nameTitleDict.Add (title, name);
				}
				if (nameTitleDict.Count == 0) {
					return;
				}
				var buttons = new List<String>(nameTitleDict.Keys).ToArray();
				if (buttons.Length == 0) {
					return;
				}
				var action = await DisplayActionSheet (DaldaDex.Localization.StringResource.themeSelect, DaldaDex.Localization.StringResource.cancel, null, buttons);
				if (action != null && !action.Equals (DaldaDex.Localization.StringResource.cancel)) { // Save pressed
					await DrawLinePolygonHelper.Page.Navigation.PopAsync();
					var newPage = new DataCapturePage (selectTheme: nameTitleDict [action]);
					newPage.DrawLinePolygonHelper = DrawLinePolygonHelper;
					await DrawLinePolygonHelper.Navigation.PushAsync (newPage);
				}
			} // new
		}

		void SendMailViaWebservice()
		{
			// The sender address comes from settings and must be filled in before the web service
			// is called.
			if (string.IsNullOrEmpty(GlobalStorage.Settings.Email))
			{
				DisplayAlert(DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.dcEmailValidationAlert,
					DaldaDex.Localization.StringResource.ok);
				return;
			}

			EmailSendDialog.ShowEmailSendDialog(this, (toEmail,msg) =>
			{

				var ws = (new GeoDropBoxSoapLient());
				// The web service answers with XML. Only an "alert" element is shown to the user,
				// and parse errors are ignored.
				ws.SendEmailPOICompleted += (sender, arg) =>
				{
					try
					{
						var doc = XDocument.Parse(arg.Result);
						var result = doc.Descendants("result").FirstOrDefault();
						var alert = doc.Descendants("alert").FirstOrDefault();
						if (alert != null)
						{
							DisplayAlert(DaldaDex.Localization.StringResource.appTitle, alert.Value, DaldaDex.Localization.StringResource.ok);
						}
					}
					catch
					{
					}
				};
				var device = DependencyService.Get<IDevice>();
				// Only the GUID part of the id before '+' is sent.
				var pid = poiId.Split('+')[0];

				var cfgData = GlobalStorage.Config.GetUserData();
				var username = cfgData.Attribute("login").Value;
				var password = cfgData.Attribute("pw").Value;
					
				ws.SendEmailPOI(device.Id, username, password, themeName, pid, GlobalStorage.Settings.Email, toEmail, msg);
			}	);
		}


		/// <summary>
		/// Builds an HTML e-mail body with the id, time, position and every field value. It adds
		/// server image URLs, a map link made from the GUID part and encoded account settings with
		/// the theme, and image links from the stored "images" element. The body is handed to the
		/// platform e-mail draft service. It reads poi and data, so it needs a stored feature.
		/// </summary>
		void SendMail_Clicked(View v)
		{
			var sb = new StringBuilder ();
			sb.Append ("<b>ID</b>: ");
			sb.Append (poiId);
			sb.Append ("<br/>");

			sb.Append ("<b>Time</b>: ");
			sb.Append (DateTime.Now);
			sb.Append ("<br/>");

			sb.Append ("<b>Position</b>: ");
			sb.Append (poi.LatMin.ToString() + " " + poi.LonMin.ToString());

			sb.Append ("<br/>");

			foreach (KeyValuePair<string,View> pair in parameters) {
				sb.Append ("<b>");
				sb.Append (pair.Key);
				sb.Append ("</b>: ");
				sb.Append (GetValueOfControl (pair, isMultiEdit));
				sb.Append ("<br/>");
			}

			sb.Append ("<b>Images</b>: ");

			if (dcImage!=null) {
				foreach (var i in dcImage.ImageItems) {
					if (i.Type == ImageItem.TYPE_SERVER) {
						sb.Append (i.Url);
						sb.Append (";");
					}
				}
			}
			sb.Append ("<br/>");

			var pId = poiId.Split('+')[0];

			var linkData = Utils.EncodeTo64(GlobalStorage.Settings.G4MLogin + "+" + GlobalStorage.Settings.G4MPassword + "+" + themeName);

			var link = "https://maps.fieldmaps.example?pid=" + pId + "&data=" + linkData;

			sb.Append ("<a href=\"");
			sb.Append (link);
			sb.Append ("\">See on map</a>");

			if (data.Element("images") != null) {
				foreach (var el in data.Element("images").Elements()) {
					sb.Append ("<br/>");
					sb.Append ("<a href=\"");
					sb.Append (el.Value);
					sb.Append ("\">Image</a>");
				}
			}

			try {
				DependencyService.Get<XLabs.Platform.Services.Email.IEmailService> ().ShowDraft ("IxveTix POI data", sb.ToString (), true, GlobalStorage.Settings.Email, null);
			} catch (Exception) {
				DisplayAlert (DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.emailProblem,
					DaldaDex.Localization.StringResource.ok);
			}
		}

		void OnDeleteClick()
		{
			// DisplayAlert completes with true for OK. ContinueWith may run off the UI thread, so
			// navigation and the event are sent back to the main thread.
			DisplayAlert (DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.dcDeleteConfirm + " " + themeName + "?", DaldaDex.Localization.StringResource.ok, DaldaDex.Localization.StringResource.cancel).ContinueWith(t=>
			{
				if (t.Result)
				{
					if (poi != null)
					{
						// The record is not removed locally; it is marked DeleteOnServer and saved
						// so that sync carries out the delete.
						poi.Updated = (int)SyncActions.DeleteOnServer;
						DBManager.Instance.InsertOrUpdateFeature(poi);
					}

					Device.BeginInvokeOnMainThread(() =>
					{
						Navigation.PopAsync();
						if (OnPoiChanged != null) {
							var args = new PoiChangedArgs {
								Type = PoiChangedType.Deleted,
								FeatureId = poiId,
								OldData = poi,
								NewData = null
							};
							OnPoiChanged(this, args);
						}
					});
			}});
		}

		async void OkButton_Clicked(object sender, EventArgs e)
		{
			// Saving stops here if a required field is empty or a list still shows a placeholder.
			if (!CheckRequired()) {
				return;
			}
			if (isMultiEdit) {
				var savedFeatures = new List<Feature>();
				// Ids whose record is missing are skipped. The rest are written in one batch call.
				foreach (var pId in poiIds) {
					var feature = SaveDataMulti (pId);
					if (feature != null) {
						savedFeatures.Add (feature);
					}
				}
				DBManager.Instance.InsertOrUpdateFeatureList (savedFeatures, true);
				Navigation.PopAsync ();
				if (OnPoiListChanged != null) {
					OnPoiListChanged (this, EventArgs.Empty);
				}
			} else {
					// A null result means the geometry was invalid and an alert was shown, so the
					// page stays open.
					var feature = await SaveDataAsync ();
						if (feature != null) {
							Navigation.PopAsync ();
							if (OnPoiChanged != null) {
								var args = new PoiChangedArgs {
									Type = PoiChangedType.Changed,
									FeatureId = poiId,
									OldData = poi,
									NewData = feature
								};
								OnPoiChanged (this, args);
							}
					}
				}
		}
			
		/// <summary>
		/// Checks every field instead of stopping at the first miss, so all problems turn red at
		/// once. Only labels whose Tag is an Entry or Editor are tested.
		/// </summary>
		bool CheckRequired(){
			var result = true;
			foreach (MyLabel label in requiredList) {
				if (label.Tag is Entry) {
					if (string.IsNullOrEmpty (((Entry)label.Tag).Text)) {
						result = false;
						label.TextColor = Colors.Red;
				}
				} else if (label.Tag is Editor) {
					if (string.IsNullOrEmpty (((Editor)label.Tag).Text)) {
						result = false;
						label.TextColor = Colors.Red;
				}
			}
			}
			foreach (var pair in parameters) {
				if (pair.Value is CustomListPicker)
				{
					var customListPicker = (CustomListPicker)pair.Value;
					// Any CustomListPicker whose value contains "---" counts as unanswered,
					// whether or not it is marked required.
					if (GetValueOfControl (pair, false).Contains("---"))
					{
					result = false;
						if (customListPicker.HeadLabel != null) {
							customListPicker.HeadLabel.TextColor = Colors.Red;
						}
					}
				}
				if (pair.Value is DoubleListPicker)
				{
					// For DoubleListPicker, three or more dashes in a row mean nothing was chosen.
					var regex = new System.Text.RegularExpressions.Regex("-{3,}");
					var doubleListPicker = (DoubleListPicker)pair.Value;
					if (regex.IsMatch (doubleListPicker.SelectedValue)) {
						result = false;
						if (doubleListPicker.HeadLabel != null) {
							doubleListPicker.HeadLabel.TextColor = Colors.Red;
						}
					}
				}
			}

			if (!result) {
				DisplayAlert (DaldaDex.Localization.StringResource.appTitle,
					DaldaDex.Localization.StringResource.dcRequiredAlert,
					DaldaDex.Localization.StringResource.ok);
			}
			return result;
		}


		void CancelButton_Clicked(object sender, EventArgs e)
		{
			Navigation.PopAsync ();
			if (isMultiEdit) {
				if (OnPoiListChanged != null) {
					OnPoiListChanged (this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Assembles a new Feature from the form: geometry from the drawing page (or the recorded
		/// track), bounding box from its envelope, and Data as a featureMember holding the theme
		/// element with the position and one element per field. It then saves images and repeat
		/// values and writes the feature to the database.
		/// </summary>
		public async Task<Feature> SaveDataAsync(string id = null, Dictionary<string,string> extraData = null)
		{
			var poi = new Feature();
			poi.GeoType = poiGeoType;
			poi.Theme = themeName;
			poi.Updated = (int)SyncActions.UpdateOnServer;
			poi.Id = poiId;

			// Position
			if (isTrackingMode)
			{
				// In tracking mode the recorded geometry is taken as is. A drawing page is created
				// if none exists yet so that its envelope can be read below.
				poi.Position = currentPosition;
				if (dlpPage == null)
				{
					dlpPage = new DrawLinePolygonPage(this.DrawLinePolygonHelper);
				}
				dlpPage.Position = currentPosition;
			}
			else
			{
				// The drawing page parses currentPosition; its normalized position and geometry
				// type then replace the page's values. Without coordinates an alert is shown and
				// nothing is saved.
				dlpPage.Position = currentPosition;
				poi.Position = dlpPage.Position;
				poiGeoType = dlpPage.PoiGeoType;
				poi.GeoType = poiGeoType;
				if (!dlpPage.HasCoordinates)
				{
					this.DisplayAlert(DaldaDex.Localization.StringResource.appTitle, DaldaDex.Localization.StringResource.dcGeometryNotValid, DaldaDex.Localization.StringResource.ok);
					return null;
				}
			}

			var envelope = dlpPage.Envelope;

			poi.LatMax = envelope.MaxLat;
			poi.LatMin = envelope.MinLat;
			poi.LonMax = envelope.MaxLon;
			poi.LonMin = envelope.MinLon;
			
			// Save data
			var sb = new StringBuilder ();

			// Produces, for theme Trees, "<gml:featureMember …><Trees>POSITION" followed by the
			// field elements.
			sb.Append ($"<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\"><{themeName}>{poi.Position}");
			
			foreach (KeyValuePair<string,View> pair in parameters) {
				var value = GetValueOfControl (pair,isMultiEdit);
				// A field named g4mlink in any case is always overwritten with a map link built
				// from the GUID part and encoded account settings plus the theme.
				if (pair.Key.ToLower().Equals("g4mlink"))
				{
					var pId = poiId.Split('+')[0];

					var linkData = Utils.EncodeTo64(GlobalStorage.Settings.G4MLogin + "+" + GlobalStorage.Settings.G4MPassword + "+" + themeName);
					value = "https://maps.fieldmaps.example?pid=" + pId + "&data=" + linkData;
				}
				if (extraData != null && extraData.ContainsKey(pair.Key))
				{
					value = extraData[pair.Key];
				}
				// XElement escapes the value, so text with "<" or "&" stays valid XML. A null
				// value gives an empty element.
				sb.Append (new XElement	(pair.Key, value).ToString());
				// The remembered repeat value is the control's own value, not an extraData
				// override.
				if (repeatValues.Contains(pair.Key)) {
					GlobalStorage.UserRepeatValues.UpdateValue (themeName, pair.Key, GetValueOfControl (pair,isMultiEdit));
				}
			}
			if (!isNewPoi) {
				// Existing features keep their stored PictureCount element; appending a null
				// element adds nothing.
				sb.Append (data.Element ("PictureCount"));
			}
			sb.Append ($"</{themeName}></gml:featureMember>");

			poi.Data = sb.ToString ();

			if (dcImage!=null) {
				dcImage.SaveImages();
			}

			GlobalStorage.UserRepeatValues.SaveValues ();

			DBManager.Instance.InsertOrUpdateFeature(poi);
				return poi;
		}

		/// <summary>
		/// Fills fields that carry a CalculateValue code. "area" and "length" are computed locally
		/// from the geometry, "gpsacc" comes from the last GPS accuracy, and "terr_z" from the
		/// altitude helper. All other codes are gathered and sent to the web service in one
		/// request. It always returns true.
		/// </summary>
		async Task<bool> LoadCalculateValue(string geometry = null){

			string codeList = "";
			// Reloads the theme attributes from the config into a local variable that hides the
			// field of the same name.
			var dcAttributes = GlobalStorage.Config.GetDataCaptureAttributes(themeName);

			var dcAttr = dcAttributes.Elements();
			var calculatedViews = new Dictionary<String,View>();

			foreach (var pair in parameters)
			{
				// Errors are caught per field, so one bad attribute does not stop the rest. A code
				// that repeats makes calculatedViews.Add throw, which drops that field.
				try
				{
					var calcAttr = dcAttr.FirstOrDefault(e => e.Attribute("Name").Value == pair.Key);
					var calcValue = calcAttr?.Attribute("CalculateValue")?.Value;
					if (!string.IsNullOrEmpty(calcValue))
					{
						if (calcValue.ToLower() == "area" && geometry!=null)
						{
							var value = DrawLinePolygonPage.GetPolygonAriaFromGml(geometry);
							if (pair.Value is Editor)
							{
								((Editor)pair.Value).Text = value.ToString("0.00");
							}
							else if (pair.Value is Entry)
							{
								((Entry)pair.Value).Text = value.ToString("0.00");
							}
						}
						else if (calcValue.ToLower() == "length" && geometry != null)
						{
							var value = DrawLinePolygonPage.GetLineLengthFromGml(geometry);
							if (pair.Value is Editor)
							{
								((Editor)pair.Value).Text = value.ToString("0.00");
							}
							else if (pair.Value is Entry)
							{
								((Entry)pair.Value).Text = value.ToString("0.00");
							}
						}
						else if (calcValue.ToLower() == "gpsacc")
						{
							var accuracy = Geolocator.Instance.LastKnowPosition?.Accuracy;
							if (accuracy != null)
							{
								if (pair.Value is InputView)
								{
									((InputView)pair.Value).Text = accuracy.Value.ToString("0.00");
								}

							}
						}
						else if (calcValue.ToLower() == "terr_z")
						{
							var zValue = await GeoAltitudeHelper.GetAltitudeFromGmlString(geometry, dlpPage.Mode);
							if (zValue != null)
							{
								if (pair.Value is InputView)
								{
									((InputView)pair.Value).Text = zValue.Value.ToString("0.00");
								}
							}
						}
						else
						{
							// Codes are collected ';'-separated and the trailing ';' is removed
							// before the call, so "SOIL" and "ZONE" are sent as "SOIL;ZONE".
							codeList+=calcValue+";";
							calculatedViews.Add(calcValue.ToLower(), pair.Value);
						}
					}

				}catch(Exception)
				{}
			}

			try {
				if (!string.IsNullOrEmpty (codeList)) {
					codeList = codeList.Substring (0, codeList.Length - 1);
					var device = DependencyService.Get<IDevice>();
					var ws = new GeoDropBoxSoapLient();
					var response = await ws.GetCalculatedValues(GlobalStorage.Settings.G4MLogin, GlobalStorage.Settings.G4MPassword, device.Id, geometry, codeList);
					if (!string.IsNullOrEmpty (response.Result)) {
						var doc = XDocument.Parse (response.Result);

						// Each child of the response root carries a key attribute. It is matched
						// case-insensitively to a collected code, and its text is written into
						// that field.
						foreach (var el in doc.Root.Elements()) {
							var key = el.Attribute("key")?.Value?.ToLower();

							if (calculatedViews.ContainsKey(key)) {
							var parametr = calculatedViews[key];
								if (parametr is Editor) {
								((Editor)parametr).Text = el.Value;

								} else if (parametr is Entry) {
								((Entry)parametr).Text = el.Value;
							}
						}
					}
					}
				}
			} catch {
			}
			return true;
		}

		/// <summary>
		/// Rebuilds one stored feature with the multi-edit values. It sets the poiId, poi and data
		/// fields to this id, so after the loop in OkButton_Clicked they refer to the last id.
		/// Position and bounding box are copied unchanged from the stored record.
		/// </summary>
		Feature SaveDataMulti(string id)
		{
			poiId = id;
			poi = DBManager.Instance.GetFeatureById (poiId);
			if (poi == null) {
				return null;
			}
			data = (XElement)XElement.Parse (poi.Data).FirstNode;

			var feature = new Feature();
			feature.GeoType = poiGeoType;
			feature.Theme = themeName;
			feature.Updated = (int)SyncActions.UpdateOnServer;
			feature.Id = poiId;

			feature.Position = poi.Position;

			feature.LatMax = poi.LatMax;
			feature.LatMin = poi.LatMin;
			feature.LonMax = poi.LonMax;
			feature.LonMin = poi.LonMin;

			// Save data
			var sb = new StringBuilder ();
			sb.Append("<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\"><" + themeName + ">");
			sb.Append (feature.Position);
			foreach (KeyValuePair<string,View> pair in parameters) {
				var value = GetValueOfControl (pair,isMultiEdit);
				// A blank control keeps this feature's stored value, or falls back to the
				// attribute Default when the feature has none.
				if (isMultiEdit && string.IsNullOrEmpty(value)) {
					if (data.Element (pair.Key) != null) {
						value = data.Element (pair.Key).Value;
					} else {
						value = GetAttrDefaultValue(pair.Key);
					}
				}
				if (pair.Key.ToLower().Equals("g4mlink"))
				{
					var pId = poiId.Split('+')[0];

					var linkData = Utils.EncodeTo64(GlobalStorage.Settings.G4MLogin + "+" + GlobalStorage.Settings.G4MPassword + "+" + themeName);
					value = "https://maps.fieldmaps.example?pid=" + pId + "&data=" + linkData;
				}
				sb.Append (new XElement (pair.Key, value).ToString ());
				if (!isMultiEdit && repeatValues.Contains (pair.Key)) {
					GlobalStorage.UserRepeatValues.UpdateValue (themeName, pair.Key, GetValueOfControl (pair,isMultiEdit));
				}
			}
			if (!isNewPoi) {
				sb.Append (data.Element ("PictureCount"));
			}
			sb.Append ("</" + themeName + ">");
			sb.Append ("</gml:featureMember>");
			feature.Data = sb.ToString ();

			return feature;
		}

		/// <summary>
		/// Returns the Default of the first attribute with this Name, or an empty string when no
		/// such attribute has a Default.
		/// </summary>
		string GetAttrDefaultValue(string name)
		{
			foreach (XElement attr in dcAttributes.Elements ()) {
				if (attr.Attribute("Name").Value == name) {
					if (attr.Attribute ("Default") != null) {
						return attr.Attribute ("Default").Value;
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Turns any registered control into the string that is saved. DoubleListPicker is tested
		/// first. Checkboxes give "true"/"false", dates give yyyy-MM-dd, and list pickers give
		/// selected values joined by ';'. Any other control type gives "".
		/// </summary>
		public static string GetValueOfControl(KeyValuePair<string,View> pair, bool isMultiEdit)
		{
			if (pair.Value is DoubleListPicker) {
				return ((DoubleListPicker)pair.Value).SelectedValue;
			}

			if (pair.Value is Entry) {
				var e = (Entry)pair.Value;
				// Text without ASCII letters has commas turned into dots, so "12,5" becomes "12.5"
				// and "1,234" becomes "1.234", while "12,5 m" stays as typed.
				if (!string.IsNullOrEmpty (e.Text) && !System.Text.RegularExpressions.Regex.IsMatch (e.Text, @"[a-zA-Z]")) {
					return e.Text.Replace (',', '.');
				}
				return e.Text;
			}

			if (pair.Value is Editor) {
				var e = (Editor)pair.Value;
				if (!string.IsNullOrEmpty (e.Text) && !System.Text.RegularExpressions.Regex.IsMatch (e.Text, @"[a-zA-Z]")) {
					return e.Text.Replace (',', '.');
				}
				return e.Text;
			}

			if (pair.Value is CheckboxButton) {
				var e = (CheckboxButton)pair.Value;
				// In multi-edit a checkbox always returns empty, so SaveDataMulti keeps each
				// feature's stored value.
				if (isMultiEdit) {
					return string.Empty;
				}
				return e.Checked.ToString ().ToLower();
			}

			if (pair.Value is CustomDatePicker) {
				var e = (CustomDatePicker)pair.Value;
				// In multi-edit a date counts only after the user changes it; until then it
				// returns empty.
				if (isMultiEdit && !e.HasChangedValue) {
					return string.Empty;
				}
				return e.Date?.ToString ("yyyy-MM-dd");
			}

			if (pair.Value is CustomListPicker) {

				// check undefined
				var cp = pair.Value as CustomListPicker;

				// With nothing selected, a kept NotValidValue is returned unchanged.
				if (cp.SelectedItems.Count()==0 && cp.NotValidValue != null) {
					return cp.NotValidValue;
				}

				var result = cp.SelectedItems.ToArray().Select(i => (i as DCCustomPickerItem).Value);
				return string.Join(";", result);
			}

			return "";
		}

		/// <summary>
		/// Writes a saved string back into its control on the main thread. Checkbox values must be
		/// "true" or "false" in any case, and dates must parse, or that call throws. For list
		/// pickers the ';' list selects the matching items and unknown values are dropped.
		/// </summary>
		void SetValueOfControl(KeyValuePair<string,View> pair, string value)
		{
			Device.BeginInvokeOnMainThread (() => {
				if (pair.Value is DoubleListPicker) {
				((DoubleListPicker)pair.Value).SelectedValue = value;
				} else if (pair.Value is Entry) {
					((Entry)pair.Value).Text = value;
				} else if (pair.Value is Editor) {
					((Editor)pair.Value).Text = value;
				} else if (pair.Value is CheckboxButton) {
					((CheckboxButton)pair.Value).Checked = Convert.ToBoolean (value);
				} else if (pair.Value is DatePicker) {
					((DatePicker)pair.Value).Date = DateTime.Parse (value);
				} else if (pair.Value is CustomListPicker) {
				    string[] valueArr = value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					var items = ((CustomListPicker)pair.Value).ItemSourse.Where(i=> valueArr.Contains(((DCCustomPickerItem)i).Value));
					((CustomListPicker)pair.Value).SelectedItems = items;
				}
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Runs once per page, and never in multi-edit. It creates the drawing page, and when
			// drawing closes it pushes a rebuilt page: with the drawn position after OK, without
			// it after cancel. It also forwards this page's OnPoiChanged subscribers to the
			// rebuilt page.
			if (isShowFisrtTime && !isMultiEdit)
			{
				isShowFisrtTime = false;
				dlpPage = new DrawLinePolygonPage(this.DrawLinePolygonHelper);
				dlpPage.Theme = themeName;
				dlpPage.OnClose += (o, isOkClicked)=>
				{
					DataCapturePage nextPage;
					if (isOkClicked)
					{
						nextPage = new DataCapturePage(this, dlpPage.Position);
					}
					else
					{
						nextPage = new DataCapturePage(this);
					}
					nextPage.DrawLinePolygonHelper = DrawLinePolygonHelper;

					nextPage.OnPoiChanged += OnPoiChanged;
					DrawLinePolygonHelper.Navigation.PushAsync(nextPage);
				};

				// type of dlpPage
				if (poiGeoType == (int)GeometryType.Point)
				{
					dlpPage.Mode = DrawLinePolygonMode.Point;
				}
				else if (poiGeoType == (int)GeometryType.Line)
				{
					dlpPage.Mode = DrawLinePolygonMode.Line;
				}
				else
				{
					dlpPage.Mode = DrawLinePolygonMode.Polygon;
				}

				// Starting geometry: an existing feature uses its stored position. A new point
				// uses the map center, or the last GPS position when ForceGPS is on and one is
				// known. A new line or polygon opens drawing after 1 second. Tracking mode keeps
				// its recorded ring.
				if (!isNewPoi) {
					currentPosition = poi.Position;
				} else if (!isTrackingMode) {
					if (poiGeoType == (int)GeometryType.Point)
					{
						var position = new GeoCoordinate3d(DrawLinePolygonHelper.MapControlExtention.MapCenter);
						var lastPosition = Geolocator.Instance.LastKnowPosition;
						if (isForceGps && lastPosition != null)
						{
							position = new GeoCoordinate3d(lastPosition.Latitude, lastPosition.Longitude, lastPosition.Altitude);
						}
						currentPosition = DrawLinePolygonPage.GetStringFromCoordinate(position);
					}
					else
					{
						Utils.StartTimer(TimeSpan.FromSeconds(1), () =>
						{
							this.ShowDrawLine();
							return false;
						});
					}
				}
			}


			// New features recalculate derived fields on every appearance from the current
			// position. The call is not awaited, so the page shows before the results arrive.
			if (isNewPoi) {
				LoadCalculateValue (currentPosition);
			}
		}

		async void ShowDrawLine()
		{
			// If the navigation stack holds more than one page, the top page is popped before the
			// drawing page opens with the current geometry.
			if (this.Navigation.NavigationStack.Count > 1)
			{
				await this.Navigation.PopAsync();
			}
			dlpPage.Position = currentPosition;
			dlpPage.Show(false);

		}

		/// <summary>
		/// Ties a click callback to a button and carries a Tag. The helper passes itself as the
		/// event args, so the callback reaches the Tag through them.
		/// </summary>
		class ButtonClickExtention
		{
			EventHandler<ButtonClickExtention> callback;

			public object Tag { get; set; }

			public ButtonClickExtention(Button button, EventHandler<ButtonClickExtention> callback)
			{
				this.callback = callback;
				button.Clicked += Button_Clicked;
			}

			void Button_Clicked(object sender, EventArgs e)
			{
				callback(sender, this);
			}
		}

	} // DataCapturePage
}
