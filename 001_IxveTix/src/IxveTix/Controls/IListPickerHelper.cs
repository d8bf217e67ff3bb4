/*
 * Contract for showing or hiding a given ListView from shared code.
 */
namespace IxveTix.Controls
{
    public interface IListPickerHelper
    {
        void ShowHideListView(ListView listview, bool show);
    }
}
