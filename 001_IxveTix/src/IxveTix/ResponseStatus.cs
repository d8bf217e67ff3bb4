/*
 * Response outcomes: success, server error, outdated app version, or no internet.
 */
namespace IxveTix
{
    public enum ResponseStatus
    {
        Ok,
        ServerError,
        OldAppVersion,
        NoInternet,
    }
}
