/*
 * Wraps one Windows Store context for the billing plugin. Every Store call goes through
 * GetContext, which binds the context to the current owner window when there is one. That covers
 * product, associated-product and user-collection queries, purchases, and consumable fulfillment
 * and balance calls. Native products and SKUs are copied into the plain item classes below, and
 * the native object is kept in Native so a purchase can cast back to it. Paged queries are read 25
 * at a time until the Store reports no more results or an error. Offline license changes are
 * forwarded to a callback until Dispose removes the handler.
 */
namespace Plugin.InAppBilling;

/// <summary>
/// Store status enums are mapped onto the plugin's own enums, and any unlisted value falls to
/// NotPurchased or Unknown.
/// </summary>
internal sealed class WindowsStoreClient : IWindowsStoreClient, IDisposable
{
    /// <summary>
    /// Fetched once per instance and reused by every call, so a window bound here stays bound for
    /// later calls.
    /// </summary>
    private readonly Windows.Services.Store.StoreContext context =
        Windows.Services.Store.StoreContext.GetDefault();
    /// <summary>
    /// Invoked on every GetContext call rather than once, so a window shown after construction is
    /// still picked up; a zero handle means no window.
    /// </summary>
    private readonly Func<nint> ownerWindow;
    private readonly Action licensesChanged;
    /// <summary>
    /// Handle from the last successful bind, zero until one succeeds; it lets repeated calls with
    /// the same window skip rebinding.
    /// </summary>
    private nint initializedWindow;
    /// <summary>
    /// Size of each page request; ReadAllPagesAsync keeps fetching pages, so this does not cap the
    /// total number of items returned.
    /// </summary>
    private const uint PageSize = 25;

    public WindowsStoreClient(Func<nint> ownerWindow, Action licensesChanged)
    {
        this.ownerWindow = ownerWindow;
        this.licensesChanged = licensesChanged;
        // The handler added here is the one Dispose removes, so both must name the same method.
        context.OfflineLicensesChanged += OnOfflineLicensesChanged;
    }

    public void Dispose() =>
        context.OfflineLicensesChanged -= OnOfflineLicensesChanged;

    private void OnOfflineLicensesChanged(
        Windows.Services.Store.StoreContext sender,
        object args) => licensesChanged?.Invoke();

    /// <summary>
    /// With requireWindow false, a missing window or a failed bind still returns the context so
    /// queries can run. With true, a missing window throws DeveloperError, and a bind failure
    /// escapes because the exception filter no longer catches it.
    /// </summary>
    public Windows.Services.Store.StoreContext GetContext(
        bool requireWindow = false)
    {
        var owner = ownerWindow();
        if (owner == nint.Zero)
        {
            // With no window and requireWindow false, the context comes back in whatever state an
            // earlier bind left it, possibly still bound to an older window.
            return requireWindow
                ? throw new InAppBillingPurchaseException(
                    PurchaseError.DeveloperError,
                    "No window was found to own the Microsoft Store dialog. Show a window first or set InAppBillingImplementation.WindowHandleProvider.")
                : context;
        }
        // A failed bind leaves initializedWindow unchanged, so the next call with the same handle
        // tries again instead of assuming success; a purchase gets the bind error itself.
        if (owner != initializedWindow)
        {
            try
            {
                // Only a changed handle triggers a bind: calls with window A then A bind once,
                // while A then B bind twice.
                WinRT.Interop.InitializeWithWindow.Initialize(context, owner);
                initializedWindow = owner;
            }
            catch (Exception) when (!requireWindow)
            {
            }
        }
        return context;
    }

    public async Task<WindowsStoreQueryResult> GetProductsAsync(
        IReadOnlyList<string> productKinds,
        IReadOnlyList<string> storeIds,
        CancellationToken cancellationToken)
    {
        // ExtendedError is handed back in the result rather than thrown, so the caller decides how
        // to treat a failed query; items come from the product dictionary's values.
        var result = await GetContext().GetStoreProductsAsync(productKinds, storeIds)
            .AsTask(cancellationToken).ConfigureAwait(true);
        return new WindowsStoreQueryResult
        {
            Items = result.Products.Values.Select(ToItem).ToList(),
            ExtendedError = result.ExtendedError
        };
    }

    public async Task<WindowsStoreQueryResult> GetAssociatedProductsAsync(
        IReadOnlyList<string> productKinds, CancellationToken cancellationToken)
    {
        // Only the first page is requested here; ReadAllPagesAsync follows the remaining pages
        // with GetNextAsync.
        var page = await GetContext()
            .GetAssociatedStoreProductsWithPagingAsync(productKinds, PageSize)
            .AsTask(cancellationToken).ConfigureAwait(true);
        return await ReadAllPagesAsync(page, cancellationToken).ConfigureAwait(true);
    }

    public async Task<WindowsStoreQueryResult> GetUserCollectionAsync(
        IReadOnlyList<string> productKinds, CancellationToken cancellationToken)
    {
        var page = await GetContext()
            .GetUserCollectionWithPagingAsync(productKinds, PageSize)
            .AsTask(cancellationToken).ConfigureAwait(true);
        return await ReadAllPagesAsync(page, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The error check runs before a page's products are added, so the failing page contributes
    /// nothing but earlier pages are kept. If two pages of 25 arrive and the third reports an
    /// error, the result holds 50 items plus that error.
    /// </summary>
    private static async Task<WindowsStoreQueryResult> ReadAllPagesAsync(
        Windows.Services.Store.StoreProductPagedQueryResult page,
        CancellationToken cancellationToken)
    {
        var items = new List<WindowsStoreItem>();
        while (true)
        {
            if (page.ExtendedError is not null)
                return new WindowsStoreQueryResult
                {
                    Items = items,
                    ExtendedError = page.ExtendedError
                };
            items.AddRange(page.Products.Values.Select(ToItem));
            // A normal finish leaves ExtendedError null, which callers can use to tell a complete
            // list from a partial one.
            if (!page.HasMoreResults)
                return new WindowsStoreQueryResult { Items = items };
            // The token is applied to each page request separately, so cancelling stops the loop
            // at the next fetch.
            page = await page.GetNextAsync().AsTask(cancellationToken)
                .ConfigureAwait(true);
        }
    }

    public async Task<WindowsStorePurchaseResult> RequestPurchaseAsync(
        WindowsStoreItem item, WindowsStoreSkuItem? sku, string? developerOfferId,
        CancellationToken cancellationToken)
    {
        // Called only for its checks: with no owner window it throws DeveloperError, and a failed
        // bind throws its error, before any purchase starts.
        GetContext(true);
        var purchaseProperties = new Windows.Services.Store.StorePurchaseProperties();
        // A null or empty offer id sends no extended JSON, and the purchase request goes out with
        // default properties.
        if (!string.IsNullOrEmpty(developerOfferId))
            purchaseProperties.ExtendedJsonData =
                WindowsStoreJson.CreatePurchaseJson(developerOfferId);
        // Given a SKU, that SKU is bought; otherwise the product itself is. Native must hold the
        // StoreProduct or StoreSku that ToItem or ToSku stored, or the cast throws
        // InvalidCastException.
        var purchase = sku is null
            ? await ((Windows.Services.Store.StoreProduct)item.Native)
                .RequestPurchaseAsync(purchaseProperties)
                .AsTask(cancellationToken).ConfigureAwait(true)
            : await ((Windows.Services.Store.StoreSku)sku.Native)
                .RequestPurchaseAsync(purchaseProperties)
                .AsTask(cancellationToken).ConfigureAwait(true);
        // Any Store status not listed below is reported as NotPurchased, so a caller never sees a
        // value outside the plugin's enum.
        return new WindowsStorePurchaseResult
        {
            Status = purchase.Status switch
            {
                Windows.Services.Store.StorePurchaseStatus.Succeeded =>
                    WindowsStorePurchaseStatus.Succeeded,
                Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased =>
                    WindowsStorePurchaseStatus.AlreadyPurchased,
                Windows.Services.Store.StorePurchaseStatus.NotPurchased =>
                    WindowsStorePurchaseStatus.NotPurchased,
                Windows.Services.Store.StorePurchaseStatus.NetworkError =>
                    WindowsStorePurchaseStatus.NetworkError,
                Windows.Services.Store.StorePurchaseStatus.ServerError =>
                    WindowsStorePurchaseStatus.ServerError,
                _ => WindowsStorePurchaseStatus.NotPurchased
            },
            ExtendedError = purchase.ExtendedError
        };
    }

    public async Task<WindowsStoreConsumableResult> ReportConsumableFulfillmentAsync(
        string storeId, uint quantity, Guid trackingId, CancellationToken cancellationToken)
    {
        // Uses GetContext without requireWindow, so fulfillment is reported even when no owner
        // window exists.
        var result = await GetContext()
            .ReportConsumableFulfillmentAsync(storeId, quantity, trackingId)
            .AsTask(cancellationToken).ConfigureAwait(true);
        return ToResult(result);
    }

    public async Task<WindowsStoreConsumableResult> GetConsumableBalanceAsync(
        string storeId, CancellationToken cancellationToken)
    {
        var result = await GetContext().GetConsumableBalanceRemainingAsync(storeId)
            .AsTask(cancellationToken).ConfigureAwait(true);
        return ToResult(result);
    }

    /// <summary>
    /// Status values other than the four listed map to Unknown; Balance and ExtendedError are
    /// copied whatever the status is.
    /// </summary>
    private static WindowsStoreConsumableResult ToResult(
        Windows.Services.Store.StoreConsumableResult result) => new()
    {
        Status = result.Status switch
        {
            Windows.Services.Store.StoreConsumableStatus.Succeeded =>
                WindowsStoreConsumableStatus.Succeeded,
            Windows.Services.Store.StoreConsumableStatus.InsufficentQuantity =>
                WindowsStoreConsumableStatus.InsufficientQuantity,
            Windows.Services.Store.StoreConsumableStatus.NetworkError =>
                WindowsStoreConsumableStatus.NetworkError,
            Windows.Services.Store.StoreConsumableStatus.ServerError =>
                WindowsStoreConsumableStatus.ServerError,
            _ => WindowsStoreConsumableStatus.Unknown
        },
        Balance = result.BalanceRemaining,
        ExtendedError = result.ExtendedError
    };

    /// <summary>
    /// A null Price yields null price strings, IsOnSale false and a default SaleEndDate. Only the
    /// first image's URI is kept, and null keyword or SKU collections become empty lists.
    /// </summary>
    private static WindowsStoreItem ToItem(
        Windows.Services.Store.StoreProduct product) => new()
    {
        StoreId = product.StoreId,
        InAppOfferToken = product.InAppOfferToken,
        ProductKind = product.ProductKind,
        Title = product.Title,
        Description = product.Description,
        FormattedPrice = product.Price?.FormattedPrice,
        FormattedBasePrice = product.Price?.FormattedBasePrice,
        FormattedRecurrencePrice = product.Price?.FormattedRecurrencePrice,
        CurrencyCode = product.Price?.CurrencyCode,
        IsOnSale = product.Price?.IsOnSale ?? false,
        SaleEndDate = product.Price?.SaleEndDate ?? default,
        ImageUri = product.Images?.FirstOrDefault()?.Uri,
        LinkUri = product.LinkUri,
        Keywords = product.Keywords?.ToList() ?? [],
        IsInUserCollection = product.IsInUserCollection,
        Skus = product.Skus?.Select(ToSku).ToList() ?? [],
        Native = product
    };

    private static WindowsStoreSkuItem ToSku(
        Windows.Services.Store.StoreSku sku)
    {
        // SubscriptionInfo is read only for subscription SKUs, so non-subscription SKUs get null
        // billing and trial periods. A trial period is filled only when HasTrialPeriod is true.
        var subscription = sku.IsSubscription ? sku.SubscriptionInfo : null;
        var collection = sku.CollectionData;
        // AvailabilityJson takes only the first availability's extended JSON, the same text shape
        // that WindowsStoreJson.GetMicrosPrice parses for a list price.
        return new()
        {
            StoreId = sku.StoreId,
            Title = sku.Title,
            Description = sku.Description,
            FormattedPrice = sku.Price?.FormattedPrice,
            FormattedRecurrencePrice = sku.Price?.FormattedRecurrencePrice,
            CustomDeveloperData = sku.CustomDeveloperData,
            AvailabilityJson = sku.Availabilities?.FirstOrDefault()?.ExtendedJsonData,
            IsSubscription = sku.IsSubscription,
            IsTrial = sku.IsTrial,
            IsInUserCollection = sku.IsInUserCollection,
            BillingPeriod = subscription is null ? null : ToPeriod(
                subscription.BillingPeriod, subscription.BillingPeriodUnit),
            TrialPeriod = subscription?.HasTrialPeriod == true
                ? ToPeriod(subscription.TrialPeriod, subscription.TrialPeriodUnit)
                : null,
            Collection = collection is null ? null : new()
            {
                AcquiredDate = collection.AcquiredDate,
                EndDate = collection.EndDate,
                IsTrial = collection.IsTrial,
                DeveloperOfferId = collection.DeveloperOfferId,
                CampaignId = collection.CampaignId,
                Json = collection.ExtendedJsonData
            },
            Native = sku
        };
    }

    /// <summary>
    /// A Store period of 1 and Month becomes NumberOfUnits 1 and Unit Month; units outside day,
    /// week, month and year become Unknown.
    /// </summary>
    private static SubscriptionPeriod ToPeriod(
        uint units, Windows.Services.Store.StoreDurationUnit unit) => new()
    {
        NumberOfUnits = (int)units,
        Unit = unit switch
        {
            Windows.Services.Store.StoreDurationUnit.Day => SubscriptionPeriodUnit.Day,
            Windows.Services.Store.StoreDurationUnit.Week => SubscriptionPeriodUnit.Week,
            Windows.Services.Store.StoreDurationUnit.Month => SubscriptionPeriodUnit.Month,
            Windows.Services.Store.StoreDurationUnit.Year => SubscriptionPeriodUnit.Year,
            _ => SubscriptionPeriodUnit.Unknown
        }
    };
}

/// <summary>
/// Copy of a SKU's collection data made by ToSku; it is null on the SKU when the Store returns no
/// collection data.
/// </summary>
internal sealed class WindowsStoreCollectionInfo
{
    public DateTimeOffset AcquiredDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
    public bool IsTrial { get; set; }
    public string? DeveloperOfferId { get; set; }
    public string? CampaignId { get; set; }
    public string? Json { get; set; }
}

/// <summary>
/// Native holds the StoreSku it was built from, which RequestPurchaseAsync casts back to when
/// buying a specific SKU.
/// </summary>
internal sealed class WindowsStoreSkuItem
{
    public string? StoreId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? CustomDeveloperData { get; set; }
    public string? FormattedPrice { get; set; }
    public string? FormattedRecurrencePrice { get; set; }
    public string? AvailabilityJson { get; set; }
    public bool IsSubscription { get; set; }
    public bool IsTrial { get; set; }
    public bool IsInUserCollection { get; set; }
    public SubscriptionPeriod? BillingPeriod { get; set; }
    public SubscriptionPeriod? TrialPeriod { get; set; }
    public WindowsStoreCollectionInfo? Collection { get; set; }
    public object? Native { get; set; }
}

/// <summary>
/// Native holds the StoreProduct it was built from, which RequestPurchaseAsync casts back to when
/// no SKU is given.
/// </summary>
internal sealed class WindowsStoreItem
{
    public string? StoreId { get; set; }
    public string? InAppOfferToken { get; set; }
    public string? ProductKind { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? FormattedPrice { get; set; }
    public string? FormattedBasePrice { get; set; }
    public string? FormattedRecurrencePrice { get; set; }
    public string? CurrencyCode { get; set; }
    public bool IsOnSale { get; set; }
    public DateTimeOffset SaleEndDate { get; set; }
    public Uri? ImageUri { get; set; }
    public Uri? LinkUri { get; set; }
    public IReadOnlyList<string> Keywords { get; set; } = [];
    public bool IsInUserCollection { get; set; }
    public IReadOnlyList<WindowsStoreSkuItem> Skus { get; set; } = [];
    public object? Native { get; set; }
}

/// <summary>
/// When ExtendedError is set, Items may still hold products read from pages before the failing one.
/// </summary>
internal sealed class WindowsStoreQueryResult
{
    public IReadOnlyList<WindowsStoreItem> Items { get; set; } = [];
    public Exception? ExtendedError { get; set; }
}

internal sealed class WindowsStorePurchaseResult
{
    public WindowsStorePurchaseStatus Status { get; set; }
    public Exception? ExtendedError { get; set; }
}

/// <summary>
/// Balance is copied from the Store's remaining balance even when Status is not Succeeded.
/// </summary>
internal sealed class WindowsStoreConsumableResult
{
    public WindowsStoreConsumableStatus Status { get; set; }
    public uint Balance { get; set; }
    public Exception? ExtendedError { get; set; }
}
