/*
 * Wraps the in-app billing plugin for a single monthly subscription whose product id depends on
 * the runtime platform. A shared instance caches the store's product description, lists recent
 * purchases of that subscription and starts new purchases. Each public method opens its own store
 * connection and closes it in a finally block. Store failures come back as null, an empty list or
 * false rather than as exceptions.
 */
using Microsoft.Maui.Controls;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxveTix.Pages.Login
{
    /// <summary>
    /// Helper for in-app subscription purchases and validation.
    /// </summary>
    internal class InAppPurchaseHelper
    {
        /// <summary>
        /// Created on first access of Instance and reused afterwards, so the cached product is
        /// shared by all callers.
        /// </summary>
        private static InAppPurchaseHelper _instance;
        
        public static InAppPurchaseHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new InAppPurchaseHelper();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Android and every other platform use different store identifiers; all three methods
        /// query and buy by this value.
        /// </summary>
        private string productId = Device.RuntimePlatform == Device.Android ?
            "g4m.singleuser.monthly" :
            "g4m.singleuserlicense.monthly.1";

        private InAppBillingProduct _product;

        /// <summary>
        /// Loads the subscription product from the store.
        /// </summary>
        public async Task<InAppBillingProduct> LoadProduct()
        {
            // A loaded product is kept for the life of the instance; a null result is not cached,
            // so a later call asks the store again.
            if (_product != null)
                return _product;

            var billing = CrossInAppBilling.Current;
            try
            {
                // The finally block still disconnects after this early return or after an
                // exception.
                var connected = await billing.ConnectAsync();
                if (!connected)
                    return null;

                var products = await billing.GetProductInfoAsync(ItemType.Subscription, new[] { productId });
                if (products != null)
                    _product = products.FirstOrDefault();

                return _product;
            }
            catch (Exception)
            {
                // Could be offline or other store issues
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return null;
        }

        /// <summary>
        /// Gets valid subscription purchases (active or not expired).
        /// </summary>
        /// <returns>List of valid purchases</returns>
        public async Task<IEnumerable<InAppBillingPurchase>> GetValidPayments()
        {
            // Its result is unused here; it finishes its own connect and disconnect before this
            // method connects again.
            await LoadProduct();
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync();
                if (!connected)
                    return new List<InAppBillingPurchase>();

                // Keeps purchases of this product that are in one of four accepted states and
                // whose transaction is at most 31 days old: one made 31 days ago passes, one made
                // 31.5 days ago does not. Where is deferred, so the filter runs, against the clock
                // at that moment, only when the caller enumerates the result.
                var validPurchases = (await billing.GetPurchasesAsync(ItemType.Subscription))
                    .Where(p => p.ProductId == productId &&
                               (p.State == PurchaseState.Purchased ||
                               p.State == PurchaseState.PaymentPending ||
                               p.State == PurchaseState.Purchasing ||
                               p.State == PurchaseState.Restored) &&
                               (DateTime.UtcNow - p.TransactionDateUtc).TotalDays <= 31);
                               
                return validPurchases;
            }
            catch (Exception)
            {
                // Could be offline or other store issues
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return new List<InAppBillingPurchase>();
        }

        /// <summary>
        /// Initiates a new subscription purchase.
        /// </summary>
        public async Task<bool> MakePayment()
        {
            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync();
                if (!connected)
                    return false;

                // Any non-null purchase counts as success; a null result or any exception gives
                // false.
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.Subscription);
                if (purchase == null)
                    return false;

                return true;

            }
            catch (Exception)
            {
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
            return false;
        }
    }
}
