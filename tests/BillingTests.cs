/*
 * Tests the public billing API against the simulator, one scenario per test, covering lookup,
 * purchase, restore, consumption, balances and error mapping. xUnit makes a new class instance for
 * each test, so each test starts from an empty simulator and registers its own products. Failures
 * are checked through the shared AssertError helper, which RuleTests also uses.
 */
namespace Plugin.InAppBilling.Tests;

/// <summary>The jobs, through InAppBillingImplementation over the simulator.</summary>
public class BillingTests
{
    readonly WindowsStoreSimulator simulator = new();
    readonly InAppBillingImplementation billing;

    /// <summary>
    /// The constructor used here runs billing through the simulator, so no Store client is made and
    /// nothing needs disposing.
    /// </summary>
    public BillingTests() => billing = new InAppBillingImplementation(simulator);

    [Fact]
    public async Task LooksUpProductsByProductIdOrStoreId()
    {
        // AddProduct returns the product's Store id. A lookup by that id succeeds, and the
        // returned ProductId echoes the Store id rather than "remove_ads".
        var adsStoreId = simulator.AddProduct("remove_ads", ItemType.InAppPurchase, "Remove ads", 2.99m);
        simulator.AddProduct("premium", ItemType.Subscription, "Premium", 4.99m, hasTrial: true);

        var ads = Assert.Single(await billing.GetProductInfoAsync(ItemType.InAppPurchase, [adsStoreId]));
        Assert.Equal((adsStoreId, "Remove ads", "$2.99", 2_990_000L), (ads.ProductId, ads.Name, ads.LocalizedPrice, ads.MicrosPrice));
        Assert.True(ads.WindowsExtras!.IsDurable);

        var premium = Assert.Single(await billing.GetProductInfoAsync(ItemType.Subscription, ["premium"]));
        var extras = premium.WindowsExtras!;
        Assert.True(extras.IsSubscription);
        Assert.Equal(SubscriptionPeriodUnit.Month, extras.SubscriptionPeriod!.Unit);
        Assert.Equal(1, extras.TrialPeriod!.NumberOfUnits);
        // A product with a trial has two SKUs: the trial first, then the paid one.
        Assert.Equal(new[] { true, false }, extras.Skus!.Select(s => s.IsTrial));
        Assert.Equal(4_990_000L, extras.Skus![1].MicrosPrice);
    }

    [Fact]
    public async Task BuysWithAccountProfileAndSku()
    {
        var storeId = simulator.AddProduct("premium", ItemType.Subscription, hasTrial: true);

        // The subOfferToken picks the SKU with suffix "/0010", and the purchase reports it back as
        // SkuStoreId.
        var purchase = await billing.PurchaseAsync("premium", ItemType.Subscription, "account", "profile", storeId + "/0010");

        Assert.Equal(PurchaseState.Purchased, purchase.State);
        Assert.Equal(("account", "profile", "account|profile"), (purchase.ObfuscatedAccountId, purchase.ObfuscatedProfileId, purchase.Payload));
        Assert.Equal(storeId + "/0010", purchase.WindowsExtras!.SkuStoreId);
        Assert.Equal(new[] { "premium", storeId }, purchase.ProductIds!);
    }

    [Fact]
    public async Task RestoresOwnedItemsOfTheAskedTypeWithLiveBalance()
    {
        simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, storeManagedQuantity: 5);
        simulator.AddProduct("premium", ItemType.Subscription);
        simulator.AddProduct("not_bought", ItemType.InAppPurchase);
        await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);
        await billing.PurchaseAsync("premium", ItemType.Subscription);
        await billing.ConsumePurchaseAsync("coins", 2, Guid.NewGuid());

        // not_bought is registered but never bought, so Assert.Single shows that only owned items
        // are listed. The consumable appears under InAppPurchase.
        var coins = Assert.Single(await billing.GetPurchasesAsync(ItemType.InAppPurchase));
        Assert.Equal(("coins", 3), (coins.ProductId, coins.Quantity));
        Assert.True(Assert.Single(await billing.GetPurchasesAsync(ItemType.Subscription)).AutoRenewing);
    }

    [Fact]
    public async Task ConsumesOneDeveloperManagedUnitOrTheWholeStoreBalance()
    {
        simulator.AddProduct("life", ItemType.InAppPurchaseConsumable);
        simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, storeManagedQuantity: 5);
        var life = await billing.PurchaseAsync("life", ItemType.InAppPurchaseConsumable);
        var coins = await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);

        Assert.True(await billing.ConsumePurchaseAsync("life", life.TransactionIdentifier!));
        // Consuming a store-managed consumable by its transaction id takes the whole balance of 5.
        // The asserts below then find it no longer owned and its balance at 0.
        Assert.True(await billing.ConsumePurchaseAsync("coins", coins.TransactionIdentifier!));

        Assert.Empty(await billing.GetPurchasesAsync(ItemType.InAppPurchaseConsumable));
        Assert.Equal(0u, await billing.GetConsumableBalanceAsync("coins"));
    }

    [Fact]
    public async Task ConsumesAQuantityOnceUnderTheCallersTrackingId()
    {
        simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, storeManagedQuantity: 5);
        await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);
        var trackingId = Guid.NewGuid();

        // The second call reuses the tracking id, so only one 3 is taken: 5 - 3 = 2.
        await billing.ConsumePurchaseAsync("coins", 3, trackingId);
        await billing.ConsumePurchaseAsync("coins", 3, trackingId);

        Assert.Equal(2u, await billing.GetConsumableBalanceAsync("coins"));
    }

    [Fact]
    public async Task ReadsTheBalanceOfEachPurchase()
    {
        simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, storeManagedQuantity: 5);
        await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);
        // Each purchase of the store-managed consumable adds its quantity, so two purchases give 5
        // + 5 = 10.
        await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);

        Assert.Equal(10u, await billing.GetConsumableBalanceAsync("coins"));
    }

    [Fact]
    public async Task InvalidOrWrongTypeIdsFailUnlessIgnored()
    {
        simulator.AddProduct("remove_ads", ItemType.InAppPurchase);
        simulator.AddProduct("premium", ItemType.Subscription);

        // Both a product of the wrong type and an unknown id count as invalid. They are listed in
        // request order, and the valid id is left out.
        var error = await Assert.ThrowsAsync<InAppBillingPurchaseException>(() => billing.GetProductInfoAsync(ItemType.InAppPurchase, ["remove_ads", "premium", "unknown"]));
        Assert.Equal(PurchaseError.InvalidProduct, error.PurchaseError);
        Assert.Equal(new[] { "premium", "unknown" }, error.InvalidProductIds!);
        // With ignoreInvalidProducts the invalid ids are dropped and no exception is thrown. An
        // empty result is allowed.
        Assert.Equal("remove_ads", Assert.Single(await billing.GetProductInfoAsync(ItemType.InAppPurchase, ["remove_ads", "premium"], ignoreInvalidProducts: true)).ProductId);
        Assert.Empty(await billing.GetProductInfoAsync(ItemType.Subscription, ["remove_ads"], ignoreInvalidProducts: true));
        await AssertError(PurchaseError.InvalidProduct, () => billing.PurchaseAsync("premium", ItemType.InAppPurchase));
    }

    [Theory]
    [InlineData(WindowsStorePurchaseStatus.AlreadyPurchased, PurchaseError.AlreadyOwned)]
    [InlineData(WindowsStorePurchaseStatus.NetworkError, PurchaseError.NetworkError)]
    [InlineData(WindowsStorePurchaseStatus.ServerError, PurchaseError.ServiceUnavailable)]
    [InlineData(WindowsStorePurchaseStatus.NotPurchased, PurchaseError.UserCancelled)]
    public async Task StoreStatusesBecomePurchaseErrors(WindowsStorePurchaseStatus status, PurchaseError expected)
    {
        simulator.AddProduct("remove_ads", ItemType.InAppPurchase);
        simulator.NextPurchaseStatus = status;

        await AssertError(expected, () => billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase));
        Assert.Empty(await billing.GetPurchasesAsync(ItemType.InAppPurchase));
        await billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase);
    }

    [Fact]
    public async Task RefusesAProfileWithoutAccountAndAnUnknownSku()
    {
        simulator.AddProduct("remove_ads", ItemType.InAppPurchase);

        // A profile id without an account id is an argument error, not a PurchaseError.
        await Assert.ThrowsAsync<ArgumentNullException>(() => billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase, null, "profile"));
        // A SKU token that the product does not have fails as InvalidProduct, and no purchase is
        // recorded.
        await AssertError(PurchaseError.InvalidProduct, () => billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase, subOfferToken: "9SIM00000000/0099"));
        Assert.Empty(await billing.GetPurchasesAsync(ItemType.InAppPurchase));
    }

    [Fact]
    public async Task ConsumingAStoreManagedConsumableWithNoBalanceIsNotOwned()
    {
        simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, storeManagedQuantity: 5);

        // The product has no balance yet, so consuming it with any transaction id reports
        // NotOwned.
        await AssertError(PurchaseError.NotOwned, () => billing.ConsumePurchaseAsync("coins", "any"));
    }

    /// <summary>
    /// Awaits the call, requires an InAppBillingPurchaseException and compares its PurchaseError.
    /// The RuleTests use it as well.
    /// </summary>
    internal static async Task AssertError(PurchaseError expected, Func<Task> call) =>
        Assert.Equal(expected, (await Assert.ThrowsAsync<InAppBillingPurchaseException>(call)).PurchaseError);
}
