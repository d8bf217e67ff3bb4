/*
 * Contract for opening a URL given as a string.
 */
namespace IxveTix
{
    public interface IURILauncher
    {
        void OpenUrl(string url);
    }
}
