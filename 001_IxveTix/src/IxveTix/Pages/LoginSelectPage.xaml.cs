/*
 * Account-type selection screen. Each of three account buttons pushes a LoginPage built with a
 * different LoginSelectAccount value. Tapping the contact area opens ContactUsPage as a popup on
 * the app's TopPage. The close button asks an IApplicationHelper to quit the app. The hardware
 * back button is intercepted and instead pops every page off the navigation stack.
 */
using IxveTix.Pages.Login;
using CommunityToolkit.Maui.Extensions;
using IxveTix.Helpers;
using IxveTix.Services;
using DaldaDex;
using DaldaDex.Localization;

namespace IxveTix.Pages;

public partial class LoginSelectPage
{
    public LoginSelectPage()
    {
        PageHelper.SetupAreaPage(this);
        InitializeComponent();

        FreeAccountButton.Clicked += FreeAccountButton_Clicked;
        CompanyAccountButton.Clicked += CompanyAccountButton_Clicked;
        singleAccountButton.Clicked += SingleAccountButton_Clicked;

        contactUsContainer.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(ContactUsClicked) });

        closeAppButton.Clicked += CloseAppButton_Clicked;
    }

    private void CloseAppButton_Clicked(object sender, EventArgs e)
    {
        // If no IApplicationHelper is registered, this is null and the null-conditional call makes
        // the click do nothing.
        var service = DependencyService.Get<IApplicationHelper>();
        service?.CloseApp();
    }

    private void SingleAccountButton_Clicked(object sender, EventArgs e)
    {
        Navigation.PushAsync(new LoginPage(LoginSelectAccount.Single));
    }

    private void ContactUsClicked(object obj)
    {
        var page = new ContactUsPage();
        ((App)Application.Current).TopPage.ShowPopupAsync(page);
    }

    private void CompanyAccountButton_Clicked(object sender, EventArgs e)
    {
        Navigation.PushAsync(new LoginPage(LoginSelectAccount.Company));
    }

    private void FreeAccountButton_Clicked(object sender, EventArgs e)
    {
        Navigation.PushAsync(new LoginPage(LoginSelectAccount.Free));
    }

    protected override bool OnBackButtonPressed()
    {
        CloseAllPages();
        // Returning true marks the back press as handled, so the default back navigation does not
        // also run.
        return true;
    }

    private async void CloseAllPages()
    {
        while (Navigation.NavigationStack.Count > 0)
        {
            await this.Navigation.PopAsync();
        }
    }
}
