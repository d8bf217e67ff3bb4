/*
 * Runs a login screen with three account modes: free, single (email) and company (company plus
 * user). The mode held in selectAccount decides which inputs and switch buttons InitUserLayout
 * shows and how LoginButton_Clicked builds the credentials. The switch buttons and the server's
 * ChangeToCompany reply change the mode and rerun InitUserLayout, which also prefills fields from
 * the saved login in GlobalStorage.Settings. A login goes through the static LoadConfig, which
 * calls the SOAP service, stores an accepted Configuration in GlobalStorage.Config and reports a
 * LoginResult to a callback. On success the page saves the credentials and may route to forced
 * email verification through CheckForceEmailValidation; otherwise it refreshes the home page and
 * pops to the root.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex;
using DaldaDex.Localization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Linq;
using System.Reflection;

namespace IxveTix.Pages.Login
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Image file names swapped into isFreeImage to show the free-account checkbox state.
        /// </summary>
        readonly string CheckedImage = "checked_checkbox.png";
        readonly string UnCheckedImage = "unchecked_checkbox.png";
        /// <summary>
        /// Current mode; every handler that switches modes writes it before calling InitUserLayout,
        /// and LoginButton_Clicked branches on it.
        /// </summary>
        LoginSelectAccount selectAccount = LoginSelectAccount.Free;
        /// <summary>
        /// Toggled by OnFreeAccountCheckClick; true means the demo credentials were copied into the
        /// company, user and password entries.
        /// </summary>
        bool isFreeAccountChecked = false;

        public LoginPage(LoginSelectAccount selectAccount)
        {
            PageHelper.SetupAreaPage(this);
            InitializeComponent();

            this.selectAccount = selectAccount;
            // InitUserLayout touches the named controls that InitializeComponent creates, so it
            // must run after it.
            InitUserLayout();

            //события кнопок
            backIcon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(OnBack),
            });

            loginButton.Clicked += LoginButton_Clicked;
            registerButton.Clicked += RegisterButton_Clicked;

            // Both entries accept the long company/user form; see the two Unfocused handlers.
            companyEntry.Unfocused += CompanyEntry_Unfocused;
            userEntry.Unfocused += UserEntry_Unfocused;

            isFreeLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(OnFreeAccountCheckClick),
            });
            
            // Mode-switching buttons; each sets selectAccount and rebuilds the layout.
            loginAsFreeLabel.Clicked += OnLoginAsFreeLabelClick;
            loginAsSingleButton.Clicked += LoginAsSingleButton_Clicked;
            loginAsCompanyButton.Clicked += LoginAsCompanyButton_Clicked;
            registerAsSingleButton.Clicked += RegisterAsSingleButton_Clicked;
            forgotPasswordButton.Clicked += ForgotPasswordButton_Clicked;
        }

        /// <summary>
        /// Rebuilds the form for selectAccount and can be called repeatedly, because bounds,
        /// visibility and the checkbox image are set from scratch each time.
        /// </summary>
        private void InitUserLayout()
        {
            // The bounds the page starts with; Free mode pins the layout to the bottom.
            AbsoluteLayout.SetLayoutBounds(loginLayout, new Rect(0, 0, 1, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(loginLayout, AbsoluteLayoutFlags.WidthProportional);
            // The bounds set just above put the layout at the top, so leaving Free mode moves it
            // back from the bottom.
            switch (selectAccount)
            {
                case LoginSelectAccount.Free:
                    titleLabel.Text = TextResource.LoginFreeAccount;

                    // Y of 1 with YProportional anchors the layout's bottom edge to the page's
                    // bottom, while the width stays the full page width.
                    AbsoluteLayout.SetLayoutBounds(loginLayout, new Rect(0, 1, 1, AbsoluteLayout.AutoSize));
                    AbsoluteLayout.SetLayoutFlags(loginLayout, AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.YProportional);

                    // Free mode shows no inputs, so LoginButton_Clicked keeps the demo credentials
                    // it starts with.
                    companyLayout.IsVisible = false;
                    userLayout.IsVisible = false;
                    emailLayout.IsVisible = false;
                    pswdLayout.IsVisible = false;

                    isFreeLayout.IsVisible = false;

                    loginAsSingleButton.IsVisible = true;
                    registerAsSingleButton.IsVisible = false;
                    forgotPasswordButton.IsVisible = false;
                    loginAsCompanyButton.IsVisible = true;
                    loginAsFreeLabel.IsVisible = false;

                    break;

                // Single mode asks only for email and password.
                case LoginSelectAccount.Single:
                    titleLabel.Text = TextResource.LoginSingleAccount;

                    companyLayout.IsVisible = false;
                    userLayout.IsVisible = false;
                    emailLayout.IsVisible = true;
                    pswdLayout.IsVisible = true;

                    isFreeLayout.IsVisible = false;

                    loginAsSingleButton.IsVisible = false;
                    registerAsSingleButton.IsVisible = true;
                    forgotPasswordButton.IsVisible = true;
                    loginAsCompanyButton.IsVisible = true;
                    loginAsFreeLabel.IsVisible = true;

                    break;

                // Company mode asks for company, user and password, but not email.
                case LoginSelectAccount.Company:
                    titleLabel.Text = TextResource.LoginCompalyAccount;

                    companyLayout.IsVisible = true;
                    userLayout.IsVisible = true;
                    emailLayout.IsVisible = false;
                    pswdLayout.IsVisible = true;

                    isFreeLayout.IsVisible = false;

                    loginAsSingleButton.IsVisible = true;
                    registerAsSingleButton.IsVisible = false;
                    forgotPasswordButton.IsVisible = false;
                    loginAsCompanyButton.IsVisible = false;
                    loginAsFreeLabel.IsVisible = true;

                    break;
            }

            // Hidden in every mode.
            registerButton.IsVisible = false;
            termsLabel.IsVisible = false;

            isFreeImage.Source = UnCheckedImage;
            // Saved credentials are prefilled only when a configuration is already present.
            if (GlobalStorage.Config != null)
            {
                switch (selectAccount)
                {
                    case LoginSelectAccount.Free:
                        break;
                    case LoginSelectAccount.Single:
                        // A saved login containing "@" is treated as an email; a company login
                        // such as "org/name" is not copied into the email field.
                        if (GlobalStorage.Settings.G4MLogin.Contains("@"))
                        {
                            emailEntry.Text = GlobalStorage.Settings.G4MLogin;
                        }
                        // The saved password is filled in even when the saved login did not match
                        // this mode.
                        pswdEntry.Text = GlobalStorage.Settings.G4MPassword;
                        break;

                    case LoginSelectAccount.Company:
                        // A saved "org/name" splits into company "org" and user "name"; with more
                        // slashes, such as "a/b/c", only "a" and "b" are used.
                        if (GlobalStorage.Settings.G4MLogin.Contains("/"))
                        {
                            string[] companyAndUser = GlobalStorage.Settings.G4MLogin.Split('/');
                            companyEntry.Text = companyAndUser[0];
                            userEntry.Text = companyAndUser[1];
                        }
                        pswdEntry.Text = GlobalStorage.Settings.G4MPassword;
                        break;
                }
            }
        }

        private void ForgotPasswordButton_Clicked(object sender, EventArgs e)
        {
            // Password recovery and single-account registration happen in a web view rather than
            // in native pages.
            WebViewPage.OpenUrl("https://accounts.example/Account/Forgot");
        }

        private void RegisterAsSingleButton_Clicked(object sender, EventArgs e)
        {
            WebViewPage.OpenUrl("https://accounts.example/Account/Register");
        }

        private void OnLoginAsFreeLabelClick(object sender, EventArgs e)
        {
            // Switches to Free mode, which hides all inputs.
            selectAccount = LoginSelectAccount.Free;
            InitUserLayout();
        }

        private void LoginAsCompanyButton_Clicked(object sender, EventArgs e)
        {
            selectAccount = LoginSelectAccount.Company;
            InitUserLayout();
        }

        private void LoginAsSingleButton_Clicked(object sender, EventArgs e)
        {
            selectAccount = LoginSelectAccount.Single;
            InitUserLayout();
        }

        private void OnFreeAccountCheckClick()
        {
            // Flips the flag and the checkbox image together so they stay in step.
            isFreeAccountChecked = !isFreeAccountChecked;
            isFreeImage.Source = isFreeAccountChecked ? CheckedImage : UnCheckedImage;

            if(isFreeAccountChecked)
            {
                // The demo login is split at '/' into company and user, the same way a saved
                // company login is.
                string[] companyAndUser = SettingsPage.DemoLogin.Split('/');
                companyEntry.Text = companyAndUser[0];
                userEntry.Text = companyAndUser[1];
                pswdEntry.Text = SettingsPage.DemoPassword;
            }
            else
            {
                // Unchecking clears all three entries, including anything the user typed.
                companyEntry.Text = string.Empty;
                userEntry.Text = string.Empty;
                pswdEntry.Text = string.Empty;
            }
        }

        /// <summary>
        /// Lets the user type "org/name" into the user field; on leaving it, company becomes "org"
        /// and user becomes "name". This only happens in Company mode.
        /// </summary>
        private void UserEntry_Unfocused(object sender, FocusEventArgs e)
        {
            //поддержка длинного формата
            if (selectAccount == LoginSelectAccount.Company && !string.IsNullOrEmpty(userEntry.Text) && userEntry.Text.Contains("/"))
            {
                string[] companyAndUser = userEntry.Text.Split('/');
                companyEntry.Text = companyAndUser[0];
                userEntry.Text = companyAndUser[1];
            }
        }

        async private void RegisterButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RegisterPage());
        }

        /// <summary>
        /// Same long-format split as for the user field, applied when the company field loses
        /// focus.
        /// </summary>
        private void CompanyEntry_Unfocused(object sender, FocusEventArgs e)
        {
            //поддержка длинного формата
            if (selectAccount == LoginSelectAccount.Company && !string.IsNullOrEmpty(companyEntry.Text) && companyEntry.Text.Contains("/"))
            {
                string[] companyAndUser = companyEntry.Text.Split('/');
                companyEntry.Text = companyAndUser[0];
                userEntry.Text = companyAndUser[1];
            }
        }

        /// <summary>
        /// Starts from the demo credentials, which Free mode sends unchanged; Company and Single
        /// replace them only after checking that their visible fields are filled.
        /// </summary>
        async private void LoginButton_Clicked(object sender, EventArgs e)
        {
            string user = SettingsPage.DemoLogin;
            string pswd = SettingsPage.DemoPassword;

            if (selectAccount == LoginSelectAccount.Company)
            {
                if (string.IsNullOrEmpty(companyEntry.Text) || string.IsNullOrEmpty(userEntry.Text) || string.IsNullOrEmpty(pswdEntry.Text))
                {
                    await DisplayAlert(StringResource.appTitle, TextResource.LoginCAlertRequired, StringResource.ok);
                    return;
                }
                // Company and user are trimmed and joined, so " org " and "name " become
                // "org/name"; the password is sent as typed.
                user = companyEntry.Text.Trim() + "/" + userEntry.Text.Trim();
                pswd = pswdEntry.Text;
            }

            if (selectAccount == LoginSelectAccount.Single)
            {
                if (string.IsNullOrEmpty(emailEntry.Text) || string.IsNullOrEmpty(pswdEntry.Text))
                {
                    await DisplayAlert(StringResource.appTitle, TextResource.LoginCAlertRequired, StringResource.ok);
                    return;
                }
                // The email is sent untrimmed, unlike the company and user parts.
                user = emailEntry.Text;
                pswd = pswdEntry.Text;
            }

            string lang = GlobalStorage.Settings.GetLanguageString();

            // The popup stays up until the callback runs, and it is hidden for every result.
            LoadingPopup.Show();           
            // The callback is invoked from the SOAP completion event, so every UI call inside it
            // goes through BeginInvokeOnMainThread.
            LoadConfig(user, pswd, lang, (loginResult, configNew) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingPopup.Hide();
                });
                switch (loginResult)
                {
                    case LoginResult.Ok:

                        // LoadConfig has already stored the new configuration in
                        // GlobalStorage.Config; without a selected map theme the login stops here
                        // and the credentials are not saved.
                        if (GlobalStorage.Config.GetBgMapThemeSelected() == null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                 DisplayAlert(StringResource.appTitle, StringResource.configWithoutMapTheme, StringResource.ok);
                            });
                            return;
                        }

                        //перезапишем логин и пароль успешного входа
                        GlobalStorage.Settings.G4MLogin = user;
                        // Saving the credentials that worked lets InitUserLayout prefill them next
                        // time, even if email verification follows.
                        GlobalStorage.Settings.G4MPassword = pswd;
                        GlobalStorage.SaveSettings();

                        // When verification is forced, RegisterPage is pushed instead and this
                        // page is not popped.
                        if (CheckForceEmailValidation(true))
                            return;

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                // The home page is refreshed with the new configuration before
                                // returning to the root, and exceptions in this block are
                                // swallowed.
                                App.HomePage.OnConfigChange(true, true);
                                await Navigation.PopToRootAsync();
                                // The in-app payment check runs only after navigation back to the
                                // root.
                                if (GlobalStorage.Config.IsInAppLicence)
                                {
                                    InAppPurchasePage.CheckForPayment();
                                }
                            }
                            catch { }
                        });

                        break;

                    case LoginResult.WrongLogin:

                        Device.BeginInvokeOnMainThread(() =>
                        {
                             DisplayAlert(StringResource.appTitle, TextResource.WrongLoginAlert, StringResource.ok);
                        });
                        break;

                    case LoginResult.ChangeToCompany:
                        // For this result the configuration is not stored globally. Its root
                        // supplies the message to show and, optionally, a company name; if the
                        // company attribute is absent the entry is set to null.
                        string welcomeAttrValue = configNew.GetRoot()
                            .Attribute("Message").Value;
                        var companyAtttr = configNew.GetRoot()
                            .Attribute("company");


                        Device.BeginInvokeOnMainThread(() =>
                        {
                             DisplayAlert(StringResource.appTitle, welcomeAttrValue, StringResource.ok);
                            // Switches to Company mode on the main thread and then prefills the
                            // company entry so the user only adds the user name.
                            selectAccount = LoginSelectAccount.Company;
                            InitUserLayout();
                            companyEntry.Text = companyAtttr?.Value;
                        });

                        break;
                    // ServerProblem and any other result show an alert and then pop this page,
                    // ignoring navigation errors.
                    default:
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(StringResource.appTitle, "Server does not respond. Try later", StringResource.ok);
                            try
                            {
                                await Navigation.PopAsync();
                            }
                            catch { }
                        });

                        break;
                }
            });
        }

        private void OnBack()
        {
            // The pop is not awaited, so OnBack returns before navigation finishes.
            Navigation.PopAsync();
        }


        /// <summary>
        /// Загружает конфиг
        /// </summary>
        /// <param name="login">Логин</param>
        /// <param name="password">Пароль</param>
        /// <param name="lang">Текущий язык</param>
        /// <param name="callback">Метод, завершающий загрузку</param>
        public static void LoadConfig(string login, string password, string lang,
            Action<LoginResult, Configuration> callback)
        {
            // Without a network the callback runs at once, synchronously, with ServerProblem and a
            // null configuration.
            if (!Utils.IsNetworkAvailible())
            {
                callback.Invoke(LoginResult.ServerProblem, null);
                return;
            }

            IxveTixSoapClient dataSource = new IxveTixSoapClient();
            // The completion handler is attached before the request below is started.
            dataSource.GetGIS4MConfigCompleted += (g4mSender, g4mArgs) =>
            {
                // An empty result is handled like a failed call.
                if (g4mArgs.Code == ResponseCode.OK && !string.IsNullOrEmpty(g4mArgs.Result))
                {
                    Configuration cfg = new Configuration(g4mArgs.Result);
                    if (cfg.IsLoginCodeOk)
                    {
                        // Only an accepted configuration replaces GlobalStorage.Config, and it
                        // does so before the callback runs, so the callback can read it there.
                        GlobalStorage.Config = cfg;
                        callback.Invoke(LoginResult.Ok, cfg);
                    }
                    else
                    {
                        // Login code "124" is the one rejection reported as ChangeToCompany; every
                        // other code is reported as WrongLogin, both with the parsed
                        // configuration.
                        if(cfg.LoginCode == "124")
                        {
                            callback.Invoke(LoginResult.ChangeToCompany, cfg);
                        }
                        else
                            callback.Invoke(LoginResult.WrongLogin, cfg);
                    }
                }
                else
                {
                    callback.Invoke(LoginResult.ServerProblem, null);
                }
            };

            var device = DependencyService.Get<XLabs.Platform.Device.IDevice>();
            // The app version sent is taken from the assembly that contains SettingsPage.
            string appVer = typeof(SettingsPage).GetTypeInfo().Assembly.GetName().Version.ToString ();
            // A null language falls back to the two-letter code of the current UI culture, such as
            // "en".
            lang ??= System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // The request carries the device id and a "manufacturer name" description along with
            // the credentials.
            dataSource.GetGIS4MConfigXmlAsync(login, password, device.Id, appVer, lang,
                device.Manufacturer + " " + device.Name, StringResource.appTitle);
        }

        /// <summary>
        /// Проверяет на верификацию email
        /// </summary>
        /// <returns>
        /// Вернет true, если email требуется верифицировать и пользователь направлен в RegisterPage
        /// </returns>
        public static bool CheckForceEmailValidation(bool isFromSettings = false)
        {
            // Validation is required only when Tools contains "ForceVerifyEmail" and the user data
            // has a VerifyEmail attribute whose value is not "ok" in any letter case; a missing
            // attribute means no validation.
            bool isNeedValidation = false;

            var tools = GlobalStorage.Config.Tools;
            var userData = GlobalStorage.Config.GetUserData();
            if (tools.Contains("ForceVerifyEmail") && userData.Attribute("VerifyEmail") != null
                && userData.Attribute("VerifyEmail").Value.ToLower() != "ok")
            {
                isNeedValidation = true;
                // The push is queued on the main thread, so true is returned before RegisterPage
                // appears; App.Current.MainPage must be a NavigationPage for the cast to work.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ((NavigationPage)App.Current.MainPage)
                    .PushAsync(new RegisterPage { IsForceValidate = true });
                });
            }

            return isNeedValidation;
        }
    }
}
