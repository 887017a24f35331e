/*
 * Holds the data types that the billing API returns: products with their Windows details and SKUs,
 * purchases with their Windows details, and the exception that carries a PurchaseError. The
 * classes are plain settable properties. The values come from the Store or simulator results, so a
 * Windows extras property may be null and callers read it with null checks.
 */
using System;
using System.Collections.Generic;

namespace Plugin.InAppBilling
{
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    /// <summary>
    /// Purchased is the only value, and the purchase tests assert it on a successful buy.
    /// </summary>
    public enum PurchaseState
    {
        Purchased
    }

    /// <summary>
    /// A length given as a count of units. For example, the simulator's trial comes back as
    /// NumberOfUnits 1, and its subscription period uses the Month unit.
    /// </summary>
    public class SubscriptionPeriod
    {
        public int NumberOfUnits { get; set; }
        public SubscriptionPeriodUnit Unit { get; set; }
    }

    public class InAppBillingProduct
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? ProductId { get; set; }
        /// <summary>
        /// Price text ready to show, such as "$2.99" for a product added at 2.99.
        /// </summary>
        public string? LocalizedPrice { get; set; }
        public string? CurrencyCode { get; set; }
        /// <summary>
        /// The price times one million, for example 2.99 gives 2_990_000. A list price that cannot
        /// be read gives 0.
        /// </summary>
        public long MicrosPrice { get; set; }
        public InAppBillingProductWindowsExtras? WindowsExtras { get; set; }
    }

    public class InAppBillingProductWindowsExtras
    {
        public string? FormattedBasePrice { get; set; }
        public string? FormattedRecurrencePrice { get; set; }
        public Uri? ImageUri { get; set; }
        public Uri? LinkUri { get; set; }
        public bool IsOnSale { get; set; }
        public DateTimeOffset SaleEndDate { get; set; }
        public string? Tag { get; set; }
        public bool IsConsumable { get; set; }
        public bool IsDurable { get; set; }
        public IReadOnlyList<string>? Keywords { get; set; }
        public string? StoreId { get; set; }
        public string? InAppOfferToken { get; set; }
        public string? ProductKind { get; set; }
        public bool IsInUserCollection { get; set; }
        public bool IsSubscription { get; set; }
        public SubscriptionPeriod? SubscriptionPeriod { get; set; }
        public SubscriptionPeriod? TrialPeriod { get; set; }
        /// <summary>
        /// For a subscription with a trial, the trial SKU comes first and the paid SKU second. The
        /// paid SKU carries the price, for example 4_990_000 micros for 4.99.
        /// </summary>
        public IReadOnlyList<InAppBillingProductWindowsSku>? Skus { get; set; }
    }

    public class InAppBillingProductWindowsSku
    {
        public string? StoreId { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? FormattedPrice { get; set; }
        public string? FormattedRecurrencePrice { get; set; }
        public long MicrosPrice { get; set; }
        public bool IsTrial { get; set; }
        public bool IsSubscription { get; set; }
        public SubscriptionPeriod? SubscriptionPeriod { get; set; }
        public SubscriptionPeriod? TrialPeriod { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string? Id { get; set; }
        /// <summary>
        /// For a developer-managed consumable, this value is passed back to ConsumePurchaseAsync to
        /// consume the item.
        /// </summary>
        public string? TransactionIdentifier { get; set; }
        public string? OriginalTransactionIdentifier { get; set; }
        public string? PurchaseToken { get; set; }
        public string? ProductId { get; set; }
        /// <summary>
        /// Holds the product id followed by the Store id, for example "premium" and then the id
        /// that AddProduct returned.
        /// </summary>
        public IList<string>? ProductIds { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
        public bool IsAcknowledged { get; set; }
        /// <summary>
        /// Nullable. The tests read true for an owned subscription.
        /// </summary>
        public bool? AutoRenewing { get; set; }
        /// <summary>
        /// For a store-managed consumable this is the live balance, for example 5 bought minus 2
        /// consumed gives 3.
        /// </summary>
        public int Quantity { get; set; }
        public string? OriginalJson { get; set; }
        /// <summary>
        /// Holds the account id and profile id joined with "|", for example "account|profile".
        /// </summary>
        public string? Payload { get; set; }
        public string? ObfuscatedAccountId { get; set; }
        public string? ObfuscatedProfileId { get; set; }
        public InAppBillingPurchaseWindowsExtras? WindowsExtras { get; set; }
    }

    public class InAppBillingPurchaseWindowsExtras
    {
        public string? StoreId { get; set; }
        /// <summary>
        /// The SKU chosen by the subOfferToken at purchase time, such as storeId + "/0010".
        /// </summary>
        public string? SkuStoreId { get; set; }
        public string? InAppOfferToken { get; set; }
        public string? ProductKind { get; set; }
        public DateTime? ExpirationDateUtc { get; set; }
        public bool IsTrial { get; set; }
        public string? DeveloperOfferId { get; set; }
        public string? CampaignId { get; set; }
        public string? PurchasedCountry { get; set; }
    }

    /// <summary>
    /// Callers branch on PurchaseError, not on the message. The constructors without a message use
    /// the error's name as the message.
    /// </summary>
    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error)
            : base(error.ToString()) => PurchaseError = error;

        public InAppBillingPurchaseException(PurchaseError error, string message)
            : base(message) => PurchaseError = error;

        /// <summary>
        /// This constructor keeps the underlying Store exception as the InnerException.
        /// </summary>
        public InAppBillingPurchaseException(PurchaseError error, Exception innerException)
            : base(error.ToString(), innerException) => PurchaseError = error;

        public InAppBillingPurchaseException(PurchaseError error, string message, IReadOnlyList<string> invalidProductIds)
            : base(message)
        {
            PurchaseError = error;
            InvalidProductIds = invalidProductIds;
        }

        public PurchaseError PurchaseError { get; }

        /// <summary>
        /// Only the last constructor sets this list; it is null after the others.
        /// </summary>
        public IReadOnlyList<string>? InvalidProductIds { get; }
    }
}
