/*
 * Possible login outcomes: success, server problem, wrong login, or change to company.
 */
namespace IxveTix.Pages.Login
{
    public enum LoginResult
    {
        Ok,
        ServerProblem,
        WrongLogin,
        ChangeToCompany,
    }
}
