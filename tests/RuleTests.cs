/*
 * Tests the billing rules that the simulator never reaches: the HRESULT mapping, JSON price and
 * collection parsing, and how restore filters entries. The billing class is built over a fake
 * Store client that returns a fixed user collection. The fake's other calls throw
 * NotSupportedException, so a test fails if it reaches the Store in any other way.
 */
using System.Runtime.InteropServices;

namespace Plugin.InAppBilling.Tests;

/// <summary>The rules that the simulator never reaches.</summary>
public class RuleTests
{
    [Theory]
    [InlineData(0x80070578u, PurchaseError.DeveloperError)]
    [InlineData(0x803F6107u, PurchaseError.DeveloperError)]
    [InlineData(0x80004005u, PurchaseError.NetworkError)]
    public void ToExceptionMapsKnownHResultsAndFallsBackForOthers(uint hresult, PurchaseError expected)
    {
        // The HRESULTs are above int.MaxValue, so unchecked turns them into the negative int that
        // COMException takes.
        var error = new COMException("store", unchecked((int)hresult));

        // The second argument is the fallback error. The first two codes map to DeveloperError;
        // any other code takes the fallback.
        var exception = WindowsStoreBilling.ToException(error, PurchaseError.NetworkError);

        Assert.Equal(expected, exception.PurchaseError);
        // The Store exception is kept as the InnerException only in the fallback case; a mapped
        // code drops it.
        Assert.Equal(expected == PurchaseError.NetworkError ? error : null, exception.InnerException);
    }

    /// <summary>
    /// Traced: 4.99 gives 4_990_000, and 0.0000005 gives 1. A price given as a string, a price too
    /// large for long micros (1e20 is 1e26 micros), truncated JSON or null all give 0.
    /// </summary>
    [Theory]
    [InlineData("{\"OrderManagementData\":{\"Price\":{\"ListPrice\":4.99}}}", 4_990_000L)]
    [InlineData("{\"OrderManagementData\":{\"Price\":{\"ListPrice\":0.0000005}}}", 1L)]
    [InlineData("{\"OrderManagementData\":{\"Price\":{\"ListPrice\":\"4.99\"}}}", 0L)]
    [InlineData("{\"OrderManagementData\":{\"Price\":{\"ListPrice\":1e20}}}", 0L)]
    [InlineData("{\"OrderManagementData\":", 0L)]
    [InlineData(null, 0L)]
    public void GetMicrosPriceReadsTheListPrice(string? json, long expected) =>
        Assert.Equal(expected, WindowsStoreJson.GetMicrosPrice(json));

    [Fact]
    public void CollectionJsonReadsItsFieldsAndIgnoresBadJson()
    {
        var json = WindowsStoreCollectionJson.Parse("{\"transactionId\":\"t\",\"orderId\":\"o\",\"status\":\"Active\",\"purchasedCountry\":\"US\",\"autoRenew\":true,\"quantity\":3}");
        Assert.Equal(("t", "o", "Active", "US", true, (int?)3), (json.TransactionId, json.OrderId, json.Status, json.PurchasedCountry, json.AutoRenew, json.Quantity));

        // Fields of the wrong JSON type read as their defaults (false or null) and do not throw.
        var loose = WindowsStoreCollectionJson.Parse("{\"autoRenew\":\"true\",\"quantity\":1.5,\"status\":1}");
        Assert.Equal((false, (int?)null, (string?)null), (loose.AutoRenew, loose.Quantity, loose.Status));

        // Malformed JSON gives an empty result instead of an exception.
        var bad = WindowsStoreCollectionJson.Parse("{\"transactionId\":");
        Assert.Null(bad.TransactionId);
    }

    [Fact]
    public async Task RestoreDropsInactiveAndExpiredEntries()
    {
        // Three owned items: one active with a future end date, one revoked, and one expired whose
        // JSON is null.
        var client = new FakeStoreClient
        {
            Collection = new WindowsStoreQueryResult
            {
                Items =
                [
                    Owned("9NACTIVE0001", "{\"status\":\"Active\"}", DateTimeOffset.UtcNow.AddDays(1)),
                    Owned("9NREVOKED001", "{\"status\":\"Revoked\"}", DateTimeOffset.UtcNow.AddDays(1)),
                    Owned("9NEXPIRED001", null, DateTimeOffset.UtcNow.AddDays(-1))
                ]
            }
        };

        // The fake returns the collection for any product kinds, so only the filter decides which
        // items remain.
        var purchases = await new WindowsStoreBilling(client).GetPurchasesAsync(ItemType.InAppPurchase, default);

        Assert.Equal("9NACTIVE0001", Assert.Single(purchases).ProductId);
    }

    [Fact]
    public async Task AStoreResultWithAnExtendedErrorFailsWithTheMappedError()
    {
        // This HRESULT falls back in the ToException theory. On restore it surfaces as
        // RestoreFailed.
        var client = new FakeStoreClient { Collection = new WindowsStoreQueryResult { ExtendedError = new COMException("store", unchecked((int)0x80004005u)) } };

        await BillingTests.AssertError(PurchaseError.RestoreFailed, () => new WindowsStoreBilling(client).GetPurchasesAsync(ItemType.InAppPurchase, default));
    }

    /// <summary>
    /// Builds a durable with a single SKU in the user's collection. The SKU id is the Store id plus
    /// "/0010", and the collection entry carries the given end date and JSON.
    /// </summary>
    static WindowsStoreItem Owned(string storeId, string? json, DateTimeOffset endDate) => new()
    {
        StoreId = storeId,
        ProductKind = "Durable",
        Skus = [new WindowsStoreSkuItem { StoreId = storeId + "/0010", IsInUserCollection = true, Collection = new WindowsStoreCollectionInfo { EndDate = endDate, Json = json } }]
    };

    sealed class FakeStoreClient : IWindowsStoreClient
    {
        /// <summary>
        /// init lets each test set its collection once, in an object initializer.
        /// </summary>
        public WindowsStoreQueryResult Collection { get; init; } = new();

        public Task<WindowsStoreQueryResult> GetUserCollectionAsync(IReadOnlyList<string> productKinds, CancellationToken cancellationToken) => Task.FromResult(Collection);

        public Task<WindowsStoreQueryResult> GetProductsAsync(IReadOnlyList<string> productKinds, IReadOnlyList<string> storeIds, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<WindowsStoreQueryResult> GetAssociatedProductsAsync(IReadOnlyList<string> productKinds, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<WindowsStorePurchaseResult> RequestPurchaseAsync(WindowsStoreItem item, WindowsStoreSkuItem? sku, string? developerOfferId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<WindowsStoreConsumableResult> ReportConsumableFulfillmentAsync(string storeId, uint quantity, Guid trackingId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<WindowsStoreConsumableResult> GetConsumableBalanceAsync(string storeId, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
