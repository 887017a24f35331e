/*
 * Keeps an in-memory catalog and ownership ledger behind one lock and answers the store-client
 * calls from them, so billing code can run without the real store. AddProduct registers products
 * under generated store IDs; the three queries build item and SKU snapshots from the catalog
 * joined with current ownership. RequestPurchaseAsync records or tops up ownership, and
 * ReportConsumableFulfillmentAsync draws it down, applying each tracking ID once.
 * NextPurchaseStatus forces one non-success purchase outcome, and Reset empties everything.
 * Products must be added before they are purchased or fulfilled, since those calls find them with
 * First.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.InAppBilling;

/// <summary>In-process replacement for the real WinRT Store calls.</summary>
public sealed class WindowsStoreSimulator : IWindowsStoreClient
{
    /// <summary>
    /// The three collections below are read and written only under this lock; ToItem takes no lock
    /// itself and relies on being called from Query.
    /// </summary>
    readonly object gate = new();
    readonly List<Product> products = [];
    /// <summary>
    /// Keyed by the product's store ID, not a SKU ID; an entry's presence is what marks the product
    /// as owned.
    /// </summary>
    readonly Dictionary<string, Ownership> owned = new();
    /// <summary>
    /// Tracking IDs already applied per store ID, so a repeated fulfillment report succeeds without
    /// deducting again.
    /// </summary>
    readonly HashSet<(string StoreId, Guid TrackingId)> fulfillments = [];

    sealed class Product
    {
        public string ProductId = null!, StoreId = null!, Kind = null!, Title = null!, Description = null!, Price = null!;
        public decimal ListPrice;
        public ItemType ItemType;
        /// <summary>
        /// Units added to the balance on each purchase; a nonzero value makes a consumable
        /// store-managed.
        /// </summary>
        public uint ConsumableQuantity;
        public bool HasTrial;
    }

    sealed class Ownership
    {
        public string SkuStoreId = null!;
        public string? DeveloperOfferId;
        public uint Balance;
        /// <summary>
        /// Set once when the ownership is created, so repeat purchases of a managed consumable keep
        /// the same transaction ID.
        /// </summary>
        public string TransactionId = Guid.NewGuid().ToString();
        public DateTimeOffset AcquiredDate = DateTimeOffset.UtcNow;
    }

    /// <summary>Test-only override for exercising every native purchase status.</summary>
    public WindowsStorePurchaseStatus? NextPurchaseStatus { get; set; }

    /// <summary>
    /// Store IDs come from the current catalog size, so the third product added gets
    /// "9SIM00000002"; Reset restarts the numbering.
    /// </summary>
    public string AddProduct(string productId, ItemType itemType, string? name = null, decimal listPrice = .99m, uint storeManagedQuantity = 0, bool hasTrial = false)
    {
        // Empty and whitespace IDs are rejected as well as null.
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentNullException(nameof(productId));
        lock (gate)
        {
            // A consumable with storeManagedQuantity above 0 becomes "Consumable", one with 0
            // becomes "UnmanagedConsumable", and durables and subscriptions become "Durable".
            var product = new Product
            {
                ProductId = productId,
                StoreId = $"9SIM{products.Count:D8}",
                ItemType = itemType,
                Kind = itemType == ItemType.InAppPurchaseConsumable
                    ? storeManagedQuantity > 0 ? "Consumable" : "UnmanagedConsumable" : "Durable",
                Title = name ?? productId,
                Description = "Simulated add-on " + productId,
                ListPrice = listPrice,
                Price = FormatPrice(listPrice),
                ConsumableQuantity = storeManagedQuantity,
                HasTrial = hasTrial
            };
            products.Add(product);
            return product.StoreId;
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            products.Clear();
            owned.Clear();
            fulfillments.Clear();
            NextPurchaseStatus = null;
        }
    }

    /// <summary>
    /// Uses the invariant culture, so 0.99m gives "$0.99" and 5m gives "$5.00".
    /// </summary>
    static string FormatPrice(decimal price) => price.ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Results are built with ToList inside the lock, so callers get a snapshot that later
    /// purchases do not change.
    /// </summary>
    WindowsStoreQueryResult Query(IReadOnlyList<string> kinds, Func<Product, bool> filter)
    {
        lock (gate)
        {
            return new WindowsStoreQueryResult
            {
                Items = products.Where(p => kinds.Contains(p.Kind) && filter(p)).Select(ToItem).ToList()
            };
        }
    }

    /// <summary>
    /// Builds one item per product with a paid SKU ending "/0010", preceded by a free trial SKU
    /// ending "/0020" for an unowned subscription that has a trial; the item's FormattedPrice comes
    /// from the first SKU, so such a subscription shows "$0.00".
    /// </summary>
    WindowsStoreItem ToItem(Product product)
    {
        owned.TryGetValue(product.StoreId, out var ownership);
        var paid = product.ItemType == ItemType.Subscription;
        // A trial is offered only while the product is not owned.
        var trial = paid && product.HasTrial && ownership == null;
        var period = new SubscriptionPeriod { NumberOfUnits = 1, Unit = SubscriptionPeriodUnit.Month };
        var paidSku = new WindowsStoreSkuItem
        {
            StoreId = product.StoreId + "/0010",
            Title = product.Title,
            Description = product.Description,
            FormattedPrice = product.Price,
            FormattedRecurrencePrice = paid ? product.Price : null,
            AvailabilityJson = WindowsStoreJson.CreateListPriceJson(product.ListPrice, "USD"),
            IsSubscription = paid,
            BillingPeriod = paid ? period : null
        };
        var skus = new List<WindowsStoreSkuItem>();
        if (trial)
            skus.Add(new WindowsStoreSkuItem
            {
                StoreId = product.StoreId + "/0020",
                Title = product.Title,
                Description = product.Description,
                FormattedPrice = FormatPrice(0),
                FormattedRecurrencePrice = product.Price,
                AvailabilityJson = WindowsStoreJson.CreateListPriceJson(0, "USD"),
                IsSubscription = true,
                IsTrial = true,
                BillingPeriod = period,
                TrialPeriod = period
            });
        skus.Add(paidSku);
        if (ownership != null)
        {
            // Marks the SKU that was bought, falling back to the paid SKU when that one is no
            // longer listed: after buying "/0020", trial becomes false, only "/0010" remains, and
            // it is marked.
            var ownedSku = skus.FirstOrDefault(s => s.StoreId == ownership.SkuStoreId) ?? paidSku;
            ownedSku.IsInUserCollection = true;
            // quantity is reported as at least 1, so owned items with a zero balance still show 1.
            ownedSku.Collection = new WindowsStoreCollectionInfo
            {
                AcquiredDate = ownership.AcquiredDate,
                EndDate = new DateTimeOffset(9999, 12, 31, 0, 0, 0, TimeSpan.Zero),
                DeveloperOfferId = ownership.DeveloperOfferId,
                Json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["transactionId"] = ownership.TransactionId,
                    ["orderId"] = ownership.TransactionId,
                    ["status"] = "Active",
                    ["autoRenew"] = paid,
                    ["quantity"] = Math.Max(ownership.Balance, 1u),
                    ["purchasedCountry"] = "US"
                })
            };
        }
        return new WindowsStoreItem
        {
            StoreId = product.StoreId,
            InAppOfferToken = product.ProductId,
            ProductKind = product.Kind,
            Title = product.Title,
            Description = product.Description,
            FormattedPrice = skus[0].FormattedPrice,
            FormattedBasePrice = product.Price,
            FormattedRecurrencePrice = paid ? product.Price : null,
            CurrencyCode = "USD",
            IsInUserCollection = ownership != null,
            Skus = skus
        };
    }

    /// <summary>
    /// Products are matched by store ID, not by product ID.
    /// </summary>
    Task<WindowsStoreQueryResult> IWindowsStoreClient.GetProductsAsync(IReadOnlyList<string> productKinds, IReadOnlyList<string> storeIds, CancellationToken cancellationToken)
        => Task.FromResult(Query(productKinds, product => storeIds.Contains(product.StoreId)));

    Task<WindowsStoreQueryResult> IWindowsStoreClient.GetAssociatedProductsAsync(IReadOnlyList<string> productKinds, CancellationToken cancellationToken)
        => Task.FromResult(Query(productKinds, p => true));

    Task<WindowsStoreQueryResult> IWindowsStoreClient.GetUserCollectionAsync(IReadOnlyList<string> productKinds, CancellationToken cancellationToken)
        => Task.FromResult(Query(productKinds, product => owned.ContainsKey(product.StoreId)));

    Task<WindowsStorePurchaseResult> IWindowsStoreClient.RequestPurchaseAsync(WindowsStoreItem item, WindowsStoreSkuItem? sku, string? developerOfferId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // A forced non-success status is used up and returned without touching ownership; a
            // forced Succeeded is also cleared, and the purchase then runs normally.
            if (NextPurchaseStatus is { } status and not WindowsStorePurchaseStatus.Succeeded)
            {
                NextPurchaseStatus = null;
                return Task.FromResult(new WindowsStorePurchaseResult { Status = status });
            }
            NextPurchaseStatus = null;
            var product = products.First(p => p.StoreId == item.StoreId);
            owned.TryGetValue(product.StoreId, out var existing);
            // Only store-managed consumables can be bought again while owned; each purchase adds
            // ConsumableQuantity, so a quantity of 5 bought twice gives a balance of 10.
            if (existing != null && product.Kind != "Consumable")
                return Task.FromResult(new WindowsStorePurchaseResult { Status = WindowsStorePurchaseStatus.AlreadyPurchased });
            existing ??= new Ownership();
            // With no SKU given, the first listed SKU is recorded, which is the trial SKU whenever
            // one is offered.
            existing.SkuStoreId = (sku ?? item.Skus![0]).StoreId;
            existing.DeveloperOfferId = developerOfferId;
            existing.Balance += product.ConsumableQuantity;
            owned[product.StoreId] = existing;
        }
        return Task.FromResult(new WindowsStorePurchaseResult { Status = WindowsStorePurchaseStatus.Succeeded });
    }

    Task<WindowsStoreConsumableResult> IWindowsStoreClient.ReportConsumableFulfillmentAsync(string storeId, uint quantity, Guid trackingId, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            var product = products.First(p => p.StoreId == storeId);
            owned.TryGetValue(storeId, out var ownership);
            // A tracking ID already seen for this store ID skips the deduction and just reports
            // the current balance as Succeeded.
            if (!fulfillments.Contains((storeId, trackingId)))
            {
                // Managed consumables can fulfill up to their balance; any other owned product
                // counts as 1 unit and an unowned one as 0.
                var remaining = product.Kind == "Consumable" ? ownership?.Balance ?? 0 : ownership != null ? 1u : 0;
                // A rejected request records no tracking ID, so the same ID can be retried later.
                if (quantity == 0 || quantity > remaining)
                    return Task.FromResult(new WindowsStoreConsumableResult { Status = WindowsStoreConsumableStatus.InsufficientQuantity, Balance = remaining });
                fulfillments.Add((storeId, trackingId));
                if (product.Kind == "Consumable")
                    ownership!.Balance -= quantity;
                // Reaching zero, as with a balance of 10 and a quantity of 10, or fulfilling a
                // non-managed item removes ownership, so the product can be bought again.
                if (product.Kind != "Consumable" || ownership!.Balance == 0)
                    owned.Remove(storeId);
            }
            // Looked up again because the entry may have just been removed.
            owned.TryGetValue(storeId, out ownership);
            return Task.FromResult(new WindowsStoreConsumableResult
            {
                Status = WindowsStoreConsumableStatus.Succeeded,
                Balance = ownership?.Balance ?? 0
            });
        }
    }

    Task<WindowsStoreConsumableResult> IWindowsStoreClient.GetConsumableBalanceAsync(string storeId, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            // Unowned store IDs and owned items without a store-managed quantity both report a
            // balance of 0.
            owned.TryGetValue(storeId, out var ownership);
            return Task.FromResult(new WindowsStoreConsumableResult
            {
                Status = WindowsStoreConsumableStatus.Succeeded,
                Balance = ownership?.Balance ?? 0
            });
        }
    }
}
