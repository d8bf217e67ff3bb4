/*
 * A MAUI view that forwards each map property to an IMapControlExtention assigned from outside and
 * holds no map state of its own. Until MapControlExtention is set, only MapCenter (which returns
 * null) and IsNativeLoaded (which returns false) can be read without an exception.
 */
using Microsoft.Maui.Controls;
using SkiaSharp.Views.Maui.Controls;

using OsmSharp.Math.Geo;

using OsmSharp.UI;
using OsmSharp.UI.Map;

using IxveTix.Controls;
using OsmSharp.UI.Map.Styles;

namespace IxveTix
{
	public class OsmMapControl : View
	{
		public OsmMapControl()
		{
		}

		#region IMapControl implementation

		public OsmSharp.UI.Map.Map Map
		{
			get
			{
				return this.MapControlExtention.Map;
			}
			set
			{
				this.MapControlExtention.Map = value;
			}
		}

		public float MapZoom
		{
			get
			{
				return this.MapControlExtention.MapZoom;
			}
			set
			{
				this.MapControlExtention.MapZoom = value;
			}
		}

		public OsmSharp.Math.Geo.GeoCoordinateBox MapBoundingBox
		{
			get
			{
				return this.MapControlExtention.MapBoundingBox;
			}
			set
			{
				this.MapControlExtention.MapBoundingBox = value;
			}
		}

		public OsmSharp.Math.Geo.GeoCoordinate MapCenter
		{
			get
			{
				return this.MapControlExtention?.MapCenter;
			}
			set
			{
				this.MapControlExtention.MapCenter = value;
			}
		}

		public float MapMaxZoomLevel
		{
			get
			{
				return this.MapControlExtention.MapMaxZoomLevel;
			}
			set
			{
				this.MapControlExtention.MapMaxZoomLevel = value;
			}
		}

		public float MapMinZoomLevel
		{
			get
			{
				return this.MapControlExtention.MapMinZoomLevel;
			}
			set
			{
				this.MapControlExtention.MapMinZoomLevel = value;
			}
		}

		public GeoCoordinateBox CurrentViewPort
		{
			get { return this.MapControlExtention.CurrentViewPort; }
		}

		public GeoCoordinateBox CurrentScreen
		{
			get { return this.MapControlExtention.CurrentScreen; }
		}

		public bool IsNativeLoaded
		{
			get
			{
				if (this.MapControlExtention == null)
				{
					return false;
				}
				return this.MapControlExtention.IsNativeLoaded;
			}
		}
		#endregion

		/// <summary>
		/// Must be assigned before any other map property is used, since the setters and the
		/// remaining getters dereference it without a null check.
		/// </summary>
		public IMapControlExtention 
			MapControlExtention
		{
			get;
			set;
		}

	}
}
