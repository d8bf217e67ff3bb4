using System;

namespace IxveTix
{
	/// <summary>
	/// Event data for a POI change; which of OldData and NewData is filled depends on Type, per the
	/// existing member comments.
	/// </summary>
	public class PoiChangedArgs : EventArgs
	{
		/// <summary>
		/// Id POI ID
		/// </summary>
		public string FeatureId { get; set; }

		/// <summary>
		/// Type insert change delete
		/// </summary>
		public PoiChangedType Type { get; set; }

		/// <summary>
		/// OldData (update original data)
		/// </summary>
		public Feature OldData { get; set; }

		/// <summary>
		/// NewData (update modified data, insert original data)
		/// </summary>
		public Feature NewData { get; set; }
	}
}
