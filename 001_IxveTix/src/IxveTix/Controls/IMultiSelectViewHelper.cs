/*
 * Contract for a callback that refreshes the view after a multi-item edit.
 */
namespace IxveTix.Controls
{
    public interface IMultiSelectViewHelper
    {
        void RefreshAfterMultiEdit();
    }
}
