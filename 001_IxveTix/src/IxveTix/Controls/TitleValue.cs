/*
 * Builds a two-level picker from `TitleValue` items whose titles have the form "type/subtype".
 * Assigning `ItemSource` groups the items into a map from type to a value→subtype dictionary. The
 * first picker lists the types; the second picker lists the subtypes of the chosen type.
 * `SelectedValue` holds the `Value` of the chosen subtype and is kept in step by both pickers'
 * select handlers and by `SetValuePicker`. For example, items "Cars/Sedan"→"12" and
 * "Cars/Van"→"13" give one type "Cars" whose subtype picker shows Sedan and Van.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using IxveTix;

namespace IxveTix.Controls
{
    public class DoubleListPicker : Microsoft.Maui.Controls.StackLayout
    {
        private Label typeTitle;
        private Label stypeTitle;
        CustomListPicker typePicker;
        CustomListPicker stypePicker;
        public DoubleListPicker()
        {
            Orientation = StackOrientation.Vertical;
            typeTitle = new MyLabel() { TextColor = Colors.Black };
            stypeTitle = new MyLabel() { TextColor = Colors.Black };
            typePicker = new CustomListPicker() { Margin = new Thickness(0, 0, 0, 15) };
            typePicker.OnSelectClick += TypePicker_OnSelectClick;
            stypePicker = new CustomListPicker() { Margin = new Thickness(0) };
            stypePicker.OnSelectClick += StypePicker_OnSelectClick;
            this.Children.Add(typeTitle);
            this.Children.Add(typePicker);
            this.Children.Add(stypeTitle);
            this.Children.Add(stypePicker);
        }
        const char  Separator = '/';
        private string _title;
        private string selectedValue;
        /// <summary>
        /// Expects a "first/second" string for the two headings; the text before the separator
        /// labels the type picker and the text after it labels the subtype picker.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                var titles = _title.Split(Separator);
                typeTitle.Text = titles[0];
                stypeTitle.Text = titles[1];
            }
        }

        /// <summary>
        /// Maps each type to a dictionary of item `Value` → subtype title; `Add` throws on a
        /// duplicate `Value` within one type.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
        public IEnumerable<TitleValue> ItemSource { set {
            _localItemSource = value;
                // The data map is rebuilt from the new source.
                data.Clear();
                foreach (var item in value)
                {
                    // Each title must contain the separator so that both a type and a subtype part
                    // exist.
                    var keys = item.Title.Split(Separator);
                    if (!data.ContainsKey(keys[0]))
                        data.Add(keys[0], new Dictionary<string, string>());
                    data[keys[0]].Add(item.Value, keys[1]);
                }
                // Type entries use the type name as both `Title` and `Value`, since `TitleValue`
                // equality goes by `Value`.
                typePicker.ItemSourse = data.Keys.Select(t => new TitleValue() { Title = t, Value = t });

                SetValuePicker();
            } 
        }

        IEnumerable<TitleValue> _localItemSource;


        /// <summary>
        /// Syncs both pickers with `selectedValue`, or falls back to the first type and its first
        /// subtype when it is null. The fallback calls `First`, so it throws if no items have been
        /// assigned.
        /// </summary>
        private void SetValuePicker()
        {         
            if (selectedValue != null)
            {
                foreach (var item in data)
                {
                    foreach (var subItem in item.Value)
                    {
                        // `break` leaves only the inner loop; the outer loop keeps scanning the
                        // remaining types.
                        if (subItem.Key == selectedValue)
                        {
                            typePicker.SelectedItems = new List<TitleValue>() { new TitleValue() { Title = item.Key, Value = item.Key } };
                            stypePicker.ItemSourse = item.Value.Select(kv => new TitleValue() { Value = kv.Key, Title = kv.Value, PictureName = GetIconByValue(kv.Key) });
                            stypePicker.SelectedItems = stypePicker.ItemSourse.Where(i => (i as TitleValue).Value == selectedValue);
                            break;
                        }
                    }
                }
            }
            else
            {
                typePicker.SelectedItems = new List<TitleValue>() { typePicker.ItemSourse.First() as TitleValue };
                var firstData = data[data.Keys.First()];
                stypePicker.ItemSourse = firstData.Select(kv => new TitleValue() { Value = kv.Key, Title = kv.Value, PictureName = GetIconByValue(kv.Key) });
                stypePicker.SelectedItems = new List<TitleValue>() { stypePicker.ItemSourse.First() as TitleValue };
            }
        }

        public string SelectedValue
        {
            // Can run before `ItemSource`; with an empty map and a non-null value, no picker is
            // changed.
            set { selectedValue = value; 
                SetValuePicker();
            }
            get { return selectedValue; }
        }

        /// <summary>
        /// A new type resets the subtype picker to that type's first entry and makes it the
        /// selected value.
        /// </summary>
        private void TypePicker_OnSelectClick(object sender, IEnumerable<CustomPickerDataItem> e)
        {
            string value = (e.First() as TitleValue).Value;
            var subtypes = data[value];
            stypePicker.ItemSourse = subtypes.Select(kv => new TitleValue() { Value = kv.Key, Title = kv.Value, PictureName = GetIconByValue(kv.Key) }); ;
            stypePicker.SelectedItems = new List<TitleValue>() { stypePicker.ItemSourse.First() as TitleValue };
            selectedValue = (stypePicker.ItemSourse.First() as TitleValue).Value;
        }

        /// <summary>
        /// Only the first selected subtype is used.
        /// </summary>
        private void StypePicker_OnSelectClick(object sender, IEnumerable<object> e)
        {
            var item = e.First() as TitleValue;
            selectedValue = item.Value;
        }

        public Label HeadLabel => typeTitle;   

        /// <summary>
        /// Looks the icon up in the original items; a match is always found because every value in
        /// the map came from that source.
        /// </summary>
        private string GetIconByValue(string value)
        {
            return _localItemSource.Where(i => i.Value == value).First().PictureName;    
        }
    }

    /// <summary>
    /// Picker item whose equality and hash use `Value` instead of `Title`, so selections match by
    /// value even when titles repeat.
    /// </summary>
    public class TitleValue : CustomPickerDataItem
    {
        public override string Title { get; set; }
        public string Value { get; set; }
        public override string PictureName { get; set; }
        public override string ToString()
        {
            return Title;
        }
        public override bool Equals(object obj)
        {
            if (obj is TitleValue tv)
            {
                return Value == tv.Value;
            }

            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

    }
}
