/*
 * Declares the shared enums that describe item kinds, purchase errors, discount and billing-period
 * details and native store statuses, plus two interfaces: an internal store-client contract whose
 * calls each take a cancellation token and return a task, and a public hook for checking signed
 * purchase data.
 */
using System;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    /// <summary>
    /// WindowsStoreSimulator maps InAppPurchaseConsumable to the "Consumable" or
    /// "UnmanagedConsumable" kind and the other two values to "Durable"; only Subscription gets a
    /// recurrence price and billing period.
    /// </summary>
    public enum ItemType
    {
        InAppPurchase,
        InAppPurchaseConsumable,
        Subscription
    }

    public enum PurchaseError
    {
        BillingUnavailable,
        DeveloperError,
        ItemUnavailable,
        GeneralError,
        UserCancelled,
        AppStoreUnavailable,
        PaymentNotAllowed,
        PaymentInvalid,
        InvalidProduct,
        ProductRequestFailed,
        RestoreFailed,
        ServiceUnavailable,
        AlreadyOwned,
        NotOwned,
        FeatureNotSupported,
        ServiceDisconnected,
        ServiceTimeout,
        AppleTermsConditionsChanged,
        NetworkError
    }

    public enum ProductDiscountType
    {
        Introductory,
        Subscription,
        Unknown
    }

    public enum PaymentMode
    {
        FreeTrial,
        PayUpFront,
        PayAsYouGo,
        Unknown
    }

    public enum SubscriptionPeriodUnit
    {
        Day,
        Month,
        Week,
        Year,
        Unknown
    }

    /// <summary>
    /// WindowsStoreSimulator itself returns only Succeeded or AlreadyPurchased; the other values
    /// reach callers only when forced through its NextPurchaseStatus.
    /// </summary>
    public enum WindowsStorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError,
    }

    /// <summary>
    /// WindowsStoreSimulator produces only Succeeded and InsufficientQuantity from these values.
    /// </summary>
    internal enum WindowsStoreConsumableStatus
    {
        Succeeded,
        InsufficientQuantity,
        NetworkError,
        ServerError,
        Unknown
    }

    public enum ConsumptionState
    {
        NoYetConsumed,
        Consumed,
    }

    /// <summary>
    /// The productKinds lists filter results by kind string, such as "Durable" or "Consumable";
    /// WindowsStoreSimulator implements every member explicitly.
    /// </summary>
    internal interface IWindowsStoreClient
    {
        Task<WindowsStoreQueryResult> GetProductsAsync(
            System.Collections.Generic.IReadOnlyList<string> productKinds,
            System.Collections.Generic.IReadOnlyList<string> storeIds,
            System.Threading.CancellationToken cancellationToken);

        Task<WindowsStoreQueryResult> GetAssociatedProductsAsync(
            System.Collections.Generic.IReadOnlyList<string> productKinds,
            System.Threading.CancellationToken cancellationToken);

        Task<WindowsStoreQueryResult> GetUserCollectionAsync(
            System.Collections.Generic.IReadOnlyList<string> productKinds,
            System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// In WindowsStoreSimulator a null sku means the first SKU in item.Skus is bought.
        /// </summary>
        Task<WindowsStorePurchaseResult> RequestPurchaseAsync(
            WindowsStoreItem item,
            WindowsStoreSkuItem? sku,
            string? developerOfferId,
            System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// WindowsStoreSimulator applies a given storeId and trackingId pair once, so resending the
        /// same report does not deduct twice.
        /// </summary>
        Task<WindowsStoreConsumableResult> ReportConsumableFulfillmentAsync(
            string storeId,
            uint quantity,
            Guid trackingId,
            System.Threading.CancellationToken cancellationToken);

        Task<WindowsStoreConsumableResult> GetConsumableBalanceAsync(
            string storeId,
            System.Threading.CancellationToken cancellationToken);
    }

    [Preserve(AllMembers = true)]
    public interface IInAppBillingVerifyPurchase
    {
        /// <summary>
        /// productId and transactionId are optional and default to null.
        /// </summary>
        Task<bool> VerifyPurchase(string signedData, string signature, string? productId = null, string? transactionId = null);
    }
}
