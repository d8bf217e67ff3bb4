/*
 * Contract for showing a short text message as a toast.
 */
namespace IxveTix.Services
{
    public interface IToast
    {
        void Show(string text);
    }
}
