/*
 * Defines a client contract that takes credentials, caster, port and mountpoint, reads data, and
 * reports byte arrays through an event.
 */
using System;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace Ntrip
{
    public interface IClient
    {
        event EventHandler<byte[]> DataUpdated;
        void readData();
        void ConfigClient(String userName, String password, string caster, string port, string mountpoint);
    }
}
