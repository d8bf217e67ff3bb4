/*
 * Picker data item holding a title, picture name and separate string value, shown as its title.
 */
using IxveTix.Controls;

namespace IxveTix
{
	public class DCCustomPickerItem : CustomPickerDataItem
	{
		public override string Title { get; set; }

		public override string PictureName { get; set; }

		public string Value { get; set; }

		public override string ToString()
		{
			return Title.ToString();
		}
	}
}
