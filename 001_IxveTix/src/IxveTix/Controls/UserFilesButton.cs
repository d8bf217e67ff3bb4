/*
 * Image buttons for saving to and restoring from three numbered memory slots. Tapping either
 * button opens a modal list picker built from the subclass's button titles, with the first title
 * preselected. On selection, the slot number is parsed from the chosen title and raised through
 * OnButtonClicked as a zero-based index. The load variant lists a slot only when its saved-file
 * entry contains the theme name.
 */
using DaldaDex;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace IxveTix.Controls
{
    public abstract class UserFilesButton : Image
    {
        protected Page _page;
        /// <summary>
        /// Each title must contain its one-based slot number, because the selection handler
        /// recovers the slot from the first run of digits in the title.
        /// </summary>
        protected string[] buttons;
        public event EventHandler<int> OnButtonClicked;

        public UserFilesButton(Page page)
        {
            _page = page;
            HeightRequest = 60;
            WidthRequest = 40;
            GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() =>GetSavePopUp()) });
        }

        private async void GetSavePopUp()
        {
            var pickerPage = new CustomListPickerPage();
            pickerPage.ItemSourse = buttons.Select(b => new CustomPickerDataItem() { Title = b });
            pickerPage.SelectedItems = new List<CustomPickerDataItem>(){pickerPage.ItemSourse.First()};
            pickerPage.OnSelect +=(s, arg) => {
                // For example, "Save in memory 2" parses to 2 and is raised as index 1.
                var slotNumber = int.Parse(System.Text.RegularExpressions.Regex.Match(arg.First().Title, @"\d+").Value);
                OnButtonClicked?.Invoke(this, slotNumber-1);
            };
            pickerPage.OnClose += (s, arg) => { };
            await App.Navigation.PushModalAsync(pickerPage, false);
        }
    }

    public class UserFilesButtonLoad : UserFilesButton
    {
        private readonly string[] allButtons =
        {
            "Restore from memory 1",
            "Restore from memory 2",
            "Restore from memory 3",
        };

        public UserFilesButtonLoad(Page page, string themeName) : base(page)
        {
            Source = "load.png";
            buttons = GetVisibleButtons(themeName);
        }

        /// <summary>
        /// Index i of allButtons lines up with UserSavedValuesFiles[i]. Because each title keeps
        /// its number, filtering out slots leaves the indexes intact: if only slot 3 matches,
        /// choosing it still raises index 2.
        /// </summary>
        private string[] GetVisibleButtons(string themeName)
        {
            var visibleButtons = new List<string>();
            for (var i = 0; i < allButtons.Length; ++i)
                if (GlobalStorage.UserSavedValuesFiles[i].Contains(themeName))
                    visibleButtons.Add(allButtons[i]);
            return visibleButtons.ToArray();
        }
    }
    public class UserFilesButtonSave : UserFilesButton
    {
        public UserFilesButtonSave(Page page) : base(page)
        {
            Source = "n_dc_memory.png";
            buttons = new string[]
            {
                "Save in memory 1",
                "Save in memory 2",
                "Save in memory 3",
            };
        }
    }
}
