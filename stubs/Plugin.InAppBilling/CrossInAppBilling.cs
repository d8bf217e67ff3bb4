// Stand-in for the Plugin.InAppBilling package: a store that answers unpaid. It knows a small
// product list, holds no purchases, and a purchase is cancelled as when the user does not pay.
// Only a test's own call to CompleteNextPayment lets one purchase be paid.
namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        Subscription
    }

    public enum PurchaseState
    {
        Purchased,
        PaymentPending,
        Purchasing,
        Restored
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; init; }
        public string LocalizedPrice { get; init; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; init; }
        public PurchaseState State { get; init; }
        public DateTime TransactionDateUtc { get; init; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(string message) : base(message)
        {
        }
    }

    public static class CrossInAppBilling
    {
        static readonly Lazy<InAppBillingImplementation> current = new Lazy<InAppBillingImplementation>();

        public static InAppBillingImplementation Current => current.Value;
    }

    public class InAppBillingImplementation
    {
        // The store's own catalogue: the monthly subscriptions sold on each platform.
        static readonly (string Id, ItemType Type, string Price)[] catalogue =
        {
            ("g4m.singleuser.monthly", ItemType.Subscription, "€9.99"),
            ("g4m.singleuserlicense.monthly.1", ItemType.Subscription, "€9.99"),
        };

        readonly List<(ItemType Type, InAppBillingPurchase Purchase)> purchases = new List<(ItemType, InAppBillingPurchase)>();
        bool paymentCompleted;

        public Task<bool> ConnectAsync() => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            IEnumerable<InAppBillingProduct> products = catalogue
                .Where(p => p.Type == itemType && productIds.Contains(p.Id))
                .Select(p => new InAppBillingProduct { ProductId = p.Id, LocalizedPrice = p.Price })
                .ToList();
            return Task.FromResult(products);
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (purchases)
            {
                IEnumerable<InAppBillingPurchase> list = purchases.Where(p => p.Type == itemType).Select(p => p.Purchase).ToList();
                return Task.FromResult(list);
            }
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            if (!catalogue.Any(p => p.Id == productId && p.Type == itemType))
                throw new InAppBillingPurchaseException("The item is not available for purchase.");
            lock (purchases)
            {
                if (!paymentCompleted)
                    throw new InAppBillingPurchaseException("The user cancelled the purchase.");
                paymentCompleted = false;
                var purchase = new InAppBillingPurchase { ProductId = productId, State = PurchaseState.Purchased, TransactionDateUtc = DateTime.UtcNow };
                purchases.Add((itemType, purchase));
                return Task.FromResult(purchase);
            }
        }

        /// <summary>
        /// Test hook: the user completes payment for the next purchase, which is then kept as
        /// purchased. Nothing in the app, the start or a setting calls this.
        /// </summary>
        public void CompleteNextPayment()
        {
            lock (purchases)
                paymentCompleted = true;
        }
    }
}
