/*
 * Runs the billing API once end to end against an in-process Store simulator, so it needs no Store
 * account. It registers four products, reads their details, then buys one of each. Next it lists
 * what is owned, consumes part of the consumables and reads the remaining coin balance. Last, it
 * buys an owned durable again to show how a refused purchase arrives as
 * InAppBillingPurchaseException.
 */
using Plugin.InAppBilling;

// The simulator stands in for the Microsoft Store; new InAppBillingImplementation() uses the real one.
var simulator = new WindowsStoreSimulator();
simulator.AddProduct("remove_ads", ItemType.InAppPurchase, "Remove ads", 2.99m);
simulator.AddProduct("coins", ItemType.InAppPurchaseConsumable, "100 coins", .99m, storeManagedQuantity: 100);
simulator.AddProduct("extra_life", ItemType.InAppPurchaseConsumable, "Extra life", .49m);
simulator.AddProduct("premium", ItemType.Subscription, "Premium", 4.99m, hasTrial: true);

// The using declaration disposes the billing object when the program ends.
using var billing = new InAppBillingImplementation(simulator);

foreach (var product in await billing.GetProductInfoAsync(ItemType.InAppPurchase, ["remove_ads", "coins", "extra_life"]))
    Console.WriteLine($"Add-on {product.ProductId}: {product.Name}, {product.LocalizedPrice} ({product.MicrosPrice} micros), {product.WindowsExtras?.ProductKind}");
foreach (var product in await billing.GetProductInfoAsync(ItemType.Subscription, ["premium"]))
{
    var extras = product.WindowsExtras!;
    Console.WriteLine($"Subscription {product.ProductId}: {product.Name}, {extras.FormattedRecurrencePrice} every {extras.SubscriptionPeriod?.NumberOfUnits} {extras.SubscriptionPeriod?.Unit}, trial {extras.TrialPeriod?.NumberOfUnits} {extras.TrialPeriod?.Unit}");
}

// The account id given here comes back on the purchase and is printed on the next line.
var life = await billing.PurchaseAsync("extra_life", ItemType.InAppPurchaseConsumable, "account-7");
Console.WriteLine($"Bought {life.ProductId}: transaction {life.TransactionIdentifier}, account {life.ObfuscatedAccountId}");
await billing.PurchaseAsync("coins", ItemType.InAppPurchaseConsumable);
await billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase);
await billing.PurchaseAsync("premium", ItemType.Subscription);

// Consumables are listed under InAppPurchase here, since the restore tests show them among that
// type's purchases.
foreach (var itemType in new[] { ItemType.InAppPurchase, ItemType.Subscription })
    foreach (var purchase in await billing.GetPurchasesAsync(itemType))
        Console.WriteLine($"Owned {purchase.ProductId} x{purchase.Quantity}, {purchase.WindowsExtras?.ProductKind}, auto-renewing {purchase.AutoRenewing}");

Console.WriteLine($"Consumed {life.ProductId}: {await billing.ConsumePurchaseAsync(life.ProductId!, life.TransactionIdentifier!)}");
Console.WriteLine($"Consumed 30 coins: {await billing.ConsumePurchaseAsync("coins", 30, Guid.NewGuid())}");
Console.WriteLine($"Coins left: {await billing.GetConsumableBalanceAsync("coins")}");

try
{
    await billing.PurchaseAsync("remove_ads", ItemType.InAppPurchase);
}
catch (InAppBillingPurchaseException ex)
{
    Console.WriteLine($"Buying remove_ads again: {ex.PurchaseError}");
}
