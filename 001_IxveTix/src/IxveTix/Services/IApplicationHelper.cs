/*
 * Contract for closing the app.
 */
namespace IxveTix.Services
{
    public interface IApplicationHelper
    {
        void CloseApp();
    }
}
