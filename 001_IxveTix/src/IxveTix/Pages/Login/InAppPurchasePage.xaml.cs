/*
 * Offers a monthly subscription and runs its purchase flow. The static CheckForPayment is the
 * entry point: it asks the purchase helper for valid payments and, if there are any, shows an
 * alert with an end date. Otherwise it loads the product and pushes this page with it. The
 * constructor fills the description from the product's localized price and wires the buttons and
 * the terms-of-use link. Buying pops back to the navigation root on success and shows an alert on
 * failure.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex.Localization;
using Microsoft.Maui.Devices;
using Plugin.InAppBilling;
using System;
using System.Linq;

namespace IxveTix.Pages.Login
{
    public partial class InAppPurchasePage : ContentPage
    {
        public InAppPurchasePage(InAppBillingProduct product)
        {
            this.InitializeComponent();
            PageHelper.SetupAreaPage(this);
            // When the product is null, the description label keeps the text set in XAML.
            if (product != null)
            {
                this.descriptionLabel.Text = "You purchase a monthly license for the IxveTix Services.\r\n" +
                    $"The cost is {product.LocalizedPrice} / month.\r\n" +
                    "This will enable you to work with private data of your own choise.";
            }
            purchaseButton.Clicked += this.PurchaseButton_Clicked;
            registerButton.Clicked += RegisterButton_Clicked;
            touLabel.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnTermsOfUsageClick) });
        }

        private void OnTermsOfUsageClick(object obj)
        {
            Pages.WebViewPage.OpenUrl("https://www.vendor.example/legal-stuff/");
        }

        private async void PurchaseButton_Clicked(object sender, EventArgs e)
        {
            // The loading popup covers the whole awaited payment and is hidden before the result
            // is acted on, so it never sits over the alert or the navigation.
            LoadingPopup.Show();
            bool isOk = await InAppPurchaseHelper.Instance.MakePayment();
            LoadingPopup.Hide();
            // Both outcomes run through a main-thread dispatch, and neither PopToRootAsync nor
            // DisplayAlert is awaited inside it.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (isOk)
                {
                    // Success removes every page above the navigation root, including this one.
                    Navigation.PopToRootAsync();
                }
                else
                {
                    DisplayAlert(StringResource.appTitle, "Error in purchase. Check internet connection and try later", StringResource.ok);
                }
            });
        }

        /// <summary>
        /// This opens a LoginPage in Single account mode on top of this page instead of buying.
        /// </summary>
        private void RegisterButton_Clicked(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new LoginPage(LoginSelectAccount.Single));
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see its errors; any exception is
        /// caught below and only written to the app log.
        /// </summary>
        public async static void CheckForPayment()
        {
            try
            {
                ((DaldaDex.App)Application.Current).SaveLog("CheckForPayment");

                var validPayments = await InAppPurchaseHelper.Instance.GetValidPayments();
                if (validPayments != null && validPayments.Any())
                {
                    ((DaldaDex.App)Application.Current).SaveLog("validPayments - true");
                    // Only the first valid payment is used, in whatever order GetValidPayments
                    // returns them.
                    var payment = validPayments.First();
                    ((DaldaDex.App)Application.Current).SaveLog("validPayment " + payment.TransactionDateUtc.ToString());

                    // The shown end date is that payment's UTC transaction date plus 31 days,
                    // formatted as a short date in the current culture.
                    string str = $"You have subscription till {payment.TransactionDateUtc.AddDays(31).ToShortDateString()}";
                    await Application.Current.MainPage.DisplayAlert(StringResource.appTitle, str, StringResource.ok);
                }
                else
                {
                    ((DaldaDex.App)Application.Current).SaveLog("validPayments - false");
                    var product = await InAppPurchaseHelper.Instance.LoadProduct();
                    // The page is pushed even when LoadProduct yields null, in which case its
                    // price text is not filled in.
                    await DaldaDex.App.Navigation.PushAsync(new InAppPurchasePage(product));
                }
            }
            catch (Exception e)
            {
                ((DaldaDex.App)Application.Current).SaveLog(e.ToString());
            }
        }
    }
}
