/*
 * Account kinds that can be selected at login: free, company or single.
 */
namespace IxveTix.Pages.Login
{
    public enum LoginSelectAccount
    {
        Free,
        Company,
        Single,
    }
}
