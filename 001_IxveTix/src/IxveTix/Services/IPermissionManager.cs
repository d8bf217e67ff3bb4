/*
 * Asynchronously requests Bluetooth permission and returns a boolean result.
 */
using System.Threading.Tasks;

namespace IxveTix.Services
{
    public interface IPermissionManager
    {
        Task<bool> RequestBluetooth();
    }
}
