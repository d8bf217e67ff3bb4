/*
 * Registers the user through a two-step SOAP verification. The form is prefilled from stored
 * settings. The register button sends step 1, and if the reply has no error it shows a popup and
 * starts polling step 2 every three seconds. On step-2 success the entered values are saved, the
 * config is reloaded, the home page is refreshed and navigation returns to the root. While
 * IsForceValidate is set, the user cannot back out of the page.
 */
using CommunityToolkit.Maui.Extensions;
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex;
using DaldaDex.Localization;
using System.Reflection;
using System.Xml.Linq;
using XLabs.Platform.Device;

namespace IxveTix.Pages.Login
{
    public partial class RegisterPage : ContentPage
    {
        /// <summary>
        /// Set only by the step-2 success handler, and that ends the polling timer.
        /// </summary>
        bool isVerified = false;
        /// <summary>
        /// When true, both the hardware back button and the back icon show the
        /// verification-required alert instead of leaving.
        /// </summary>
        public bool IsForceValidate { get; set; }
        /// <summary>
        /// Created when step 1 succeeds and closed after step 2 succeeds.
        /// </summary>
        RegisterPopup registerPopup;
        public RegisterPage()
        {
            PageHelper.SetupAreaPage(this);
            InitializeComponent();

            registerButton.Clicked += RegisterButton_Clicked;
            backIcon.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnBack) });
            registerLogin.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnLogin) });

            emailEntry.Text = GlobalStorage.Settings.Email;
            phoneEntry.Text = GlobalStorage.Settings.PhoneNumber;
            userEntry.Text = GlobalStorage.Settings.Initials;
            // Uses the login name as the email only when no email is stored and the login contains
            // '@'.
            if (string.IsNullOrEmpty(emailEntry.Text) && GlobalStorage.Settings.G4MLogin != null && GlobalStorage.Settings.G4MLogin.Contains("@"))
            {
                emailEntry.Text = GlobalStorage.Settings.G4MLogin;
            }
        }

        void OnLogin()
        {
        }
        protected override bool OnBackButtonPressed()
        {
            if (IsForceValidate)
            {
                var login = GlobalStorage.Settings.G4MLogin;
                DisplayAlert(StringResource.appTitle, string.Format(StringResource.verifyRequiredMessage, login), StringResource.ok);
                // Returning true consumes the back press, so the page stays open.
                return true;
            }
            return base.OnBackButtonPressed();
        }

        void OnBack()
        {
            if (IsForceValidate)
            {
                var login = GlobalStorage.Settings.G4MLogin;
                DisplayAlert(StringResource.appTitle, string.Format(StringResource.verifyRequiredMessage, login), StringResource.ok);
                return;
            }
            Navigation.PopAsync();
        }
        async void RegisterButton_Clicked(object sender, EventArgs e)
        {
            // Only the email and initials are required; the phone may be empty.
            if (string.IsNullOrEmpty(emailEntry.Text) ||
                string.IsNullOrEmpty(userEntry.Text))
            {
                await DisplayAlert(StringResource.appTitle, StringResource.verifyEntyRequired, StringResource.ok);
                return;
            }
            MakeRequest();
        }
        void VerifyTimer()
        {
            // The callback's return value decides whether the timer repeats. Before verification
            // it calls step 2 and returns true. Once isVerified is true it returns false and
            // polling stops.
            Utils.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (!isVerified)
                {
                    VerificationCheck();
                }
                return isVerified == false;
            });
        }

        private void Popup_OkButtonClicked(object sender, EventArgs e)
        {
            // Lets the user trigger the same step-2 check as a timer tick.
            VerificationCheck();
        }

        void MakeRequest()
        {
            var device = DependencyService.Get<IDevice>();
            // The version comes from the assembly containing SettingsPage and is sent with step 1.
            var appVersion = typeof(SettingsPage).GetTypeInfo().Assembly.GetName().Version.ToString();
            var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var client = new IxveTixSoapClient();
            client.UserVerificationStep1Completed += (s, arg) =>
            {
                if (arg.Code == ResponseCode.OK)
                {
                    var xDoc = XDocument.Parse(arg.Result);
                    // The element checked for error or status children is the first child of the
                    // reply's first node.
                    var verifyEl = (XElement)((XElement)xDoc.FirstNode).FirstNode;
                    // The UI work below is queued on the main thread.
                    Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (verifyEl.Element("error") != null)
                        {
                            var message = verifyEl.Element("error").Value;
                            await DisplayAlert("IxveTix", message, StringResource.ok);
                        }
                        else
                        {
                            // An error-free reply opens the waiting popup and begins polling.
                            registerPopup = new RegisterPopup();
                            registerPopup.OkButtonClicked += Popup_OkButtonClicked;
                            ((App)App.Current).TopPage.ShowPopupAsync(registerPopup);
                            VerifyTimer();
                        }
                        if(verifyEl.Element("status") != null)
                        {
                            var statusSuccess = verifyEl.Element("status").Value.ToLower() == "ok";
                        }
                        
                    });
                }
            };
            // The initials are trimmed, and the device manufacturer and name are joined with a
            // space.
            client.UserVerificationStep1Async(emailEntry.Text, phoneEntry.Text, userEntry.Text.Trim(), device.Id, appVersion, lang, device.Manufacturer + " " + device.Name, StringResource.appTitle);
        }
        void VerificationCheck()
        {
            var client = new IxveTixSoapClient();
            client.UserVerificationStep2Completed += (s, arg) =>
            {
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
                {
                    // Success requires an OK response code and a result containing "ok" in any
                    // case.
                    if (arg.Code == ResponseCode.OK && arg.Result.ToLower().Contains("ok"))
                    {
                        isVerified = true;
                        GlobalStorage.Settings.Email = emailEntry.Text;
                        GlobalStorage.Settings.PhoneNumber = phoneEntry.Text;
                        GlobalStorage.Settings.Initials = userEntry.Text;
                        // The verified values are persisted before the config reload starts.
                        GlobalStorage.SaveSettings();
                        
                        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                        // The config is reloaded with the stored login, password and current UI
                        // language, and its callback finishes on the main thread.
                        LoginPage.LoadConfig(GlobalStorage.Settings.G4MLogin, GlobalStorage.Settings.G4MPassword, lang, (loginResult, configNew) =>
                        {
                            Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    App.HomePage.OnConfigChange(true, true);
                                    registerPopup.CloseAsync();
                                    // Popping to the root removes this page from the stack.
                                    await Navigation.PopToRootAsync();
                                    // The in-app payment check runs only when the config uses
                                    // in-app licensing.
                                    if (GlobalStorage.Config.IsInAppLicence)
                                    {
                                        InAppPurchasePage.CheckForPayment();
                                    }
                                }
                                catch { }

                            });
                        });
                      
                    }
                });
            };
            var device = DependencyService.Get<IDevice>();
            // Step 2 identifies the request by the device id and the email.
            client.UserVerificationStep2Async(device.Id, emailEntry.Text, StringResource.appTitle);
        }

    }
}
