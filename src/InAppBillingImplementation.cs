using System.Diagnostics;

namespace Plugin.InAppBilling;

/// <summary>
/// Sells add-ons and subscriptions through the Microsoft Store, or through a WindowsStoreSimulator
/// in the same process. Dispose detaches the licence handler from the Store.
/// </summary>
public sealed class InAppBillingImplementation : IDisposable
{
    readonly WindowsStoreClient? storeClient;
    readonly WindowsStoreBilling billing;

    /// <summary>
    /// Gives the owner window of the Store dialog. When it is unset or gives zero, the process's
    /// main window is used.
    /// </summary>
    public static Func<nint>? WindowHandleProvider { get; set; }

    /// <summary>Raised when the Store reports that the app's licences changed.</summary>
    public event Action? LicensesChanged;

    /// <summary>Bills through the real Microsoft Store.</summary>
    public InAppBillingImplementation()
    {
        storeClient = new WindowsStoreClient(OwnerWindow, () => LicensesChanged?.Invoke());
        billing = new WindowsStoreBilling(storeClient);
    }

    /// <summary>Bills through the simulator instead of the Store.</summary>
    public InAppBillingImplementation(WindowsStoreSimulator simulator) =>
        billing = new WindowsStoreBilling(simulator);

    static nint OwnerWindow() =>
        WindowHandleProvider?.Invoke() is { } handle && handle != nint.Zero
            ? handle
            : Process.GetCurrentProcess().MainWindowHandle;

    public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, string[] productIds, bool ignoreInvalidProducts = false, CancellationToken cancellationToken = default) =>
        billing.GetProductInfoAsync(itemType, productIds, ignoreInvalidProducts, cancellationToken);

    public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken = default) =>
        billing.GetPurchasesAsync(itemType, cancellationToken);

    public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string? obfuscatedAccountId = null, string? obfuscatedProfileId = null, string? subOfferToken = null, CancellationToken cancellationToken = default) =>
        billing.PurchaseAsync(productId, itemType, obfuscatedAccountId, obfuscatedProfileId, subOfferToken, cancellationToken);

    public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier, CancellationToken cancellationToken = default) =>
        billing.ConsumePurchaseAsync(productId, transactionIdentifier, cancellationToken);

    public Task<bool> ConsumePurchaseAsync(string productId, uint quantity, Guid trackingId, CancellationToken cancellationToken = default) =>
        billing.ConsumePurchaseAsync(productId, quantity, trackingId, cancellationToken);

    public Task<uint> GetConsumableBalanceAsync(string productId, CancellationToken cancellationToken = default) =>
        billing.GetConsumableBalanceAsync(productId, cancellationToken);

    public void Dispose() => storeClient?.Dispose();
}
