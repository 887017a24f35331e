using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;

namespace Plugin.InAppBilling;

/// <summary>
/// Handles classification and normalization between stable caller product identifiers and Microsoft Store SKU data.
/// </summary>
/// <remarks>
/// The plugin exposes one product ID and one Sku to iOS and Android. Windows add-ons can have one Sku
/// per currency, so this class keeps those prices together in the public Product contract and returns
/// the actual price-specific SKU ID for each purchase.
///
/// Store-managed and developer-managed consumables are both classified as consumable so callers can use one
/// consumable API on every platform. Durables remain non-consumable.
/// </remarks>
internal sealed class WindowsStoreBilling
{
	private static readonly string[] OneTimeKinds = ["Durable", StoreManagedConsumable, DeveloperManagedConsumable];
	private static readonly string[] SubscriptionKinds = ["Durable"];
	private static readonly string[] ConsumableKinds = [StoreManagedConsumable, DeveloperManagedConsumable];
	// Windows Store product identifiers currently use 12-character alphanumeric tokens.
	// Avoid treating owner-managed identifiers and offer tokens as Store IDs.
	private static readonly Regex StoreIdPattern = new("^[0-9A-Z]{12}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private const string Durable = "Durable";
	private const string StoreManagedConsumable = "Consumable";
	private const string DeveloperManagedConsumable = "UnmanagedConsumable";
	private const char OfferTokenSeparator = '|';
	// 0x803F6107/2151637255: invalid Partner Center/app association.
	private const uint StoreUnknownApp = 0x803F6107u;
	// 0x80070578/2147943800: invalid owner window handle.
	private const uint InvalidWindowHandle = 0x80070578u;

	private readonly IWindowsStoreClient client;
	// Taken with Interlocked.Exchange and released with Volatile.Write in PurchaseAsync, so the
	// purchase gate stays held until the whole purchase flow has returned.
	private int purchaseInProgress;

	/// <summary>
	/// Initializes Windows Store billing with a Store operation boundary.
	/// </summary>
	/// <param name="client">The Store client used for product, collection, acquisition, and consumable operations.</param>
	public WindowsStoreBilling(IWindowsStoreClient client) => this.client = client;

	private static IReadOnlyList<string> KindsFor(ItemType itemType) =>
		itemType == ItemType.Subscription ? SubscriptionKinds : OneTimeKinds;

	private static bool IsSubscription(WindowsStoreItem item) => item.Skus.Any(s => s.IsSubscription);

	// The plugin has one public product ID for subscriptions, shared by the
	// Durable Sku and any subscription Sku. Filter by the queried item type so
	// the same ID cannot appear in both subscription and one-time product lists.
	private static bool Matches(WindowsStoreItem item, ItemType itemType) =>
		IsSubscription(item) == (itemType == ItemType.Subscription);

	/// <summary>
	/// Parses a Windows offer token into its account and profile IDs.
	/// </summary>
	/// <param name="developerOfferId">The token returned by Windows, using the account ID and optional profile ID separator.</param>
	/// <returns>The account and profile IDs, or null for either value when it is absent.</returns>
	internal static (string? AccountId, string? ProfileId) SplitDeveloperOfferId(string? developerOfferId)
	{
		if (string.IsNullOrEmpty(developerOfferId))
			return (null, null);

		// Only the first separator splits the token, so a profile ID containing the separator
		// stays intact. For example "a|b|c" yields account "a" and profile "b|c".
		var separator = developerOfferId.IndexOf(OfferTokenSeparator);
		return separator < 0
			? (developerOfferId, null)
			: (developerOfferId[..separator], developerOfferId[(separator + 1)..]);
	}
	/// <summary>
	/// Combines the cross-platform developer identifiers into the Windows-owned purchase token.
	/// </summary>
	/// <param name="accountId">The developer account identifier. No token is produced when it is absent.</param>
	/// <param name="profileId">The optional developer profile identifier associated with the account.</param>
	/// <returns>The Windows offer token, or null when no account identifier was supplied.</returns>
	internal static string? JoinDeveloperOfferId(string? accountId, string? profileId) =>
		string.IsNullOrWhiteSpace(accountId) ? null :
		string.IsNullOrWhiteSpace(profileId) ? accountId : accountId + OfferTokenSeparator + profileId;
	private static InAppBillingProduct ToProduct(WindowsStoreItem item, string requestedId)
	{
		// Price and tag come from the first SKU, which may differ from the SKU a caller later
		// purchases.
		var sku = item.Skus.FirstOrDefault();
		// A product can have several SKUs (for example one per currency) and
		// several subscription SKUs (for example per country). The product-level
		// subscription facts come from the first subscription SKU.
		var subscription = item.Skus.FirstOrDefault(s => s.IsSubscription);
		return new InAppBillingProduct
		{
			Name = item.Title,
			Description = item.Description,
			ProductId = requestedId,
			LocalizedPrice = item.FormattedPrice,
			CurrencyCode = item.CurrencyCode,
			MicrosPrice = WindowsStoreJson.GetMicrosPrice(sku?.AvailabilityJson),
			WindowsExtras = new InAppBillingProductWindowsExtras
			{
				FormattedBasePrice = item.FormattedBasePrice,
				FormattedRecurrencePrice = item.FormattedRecurrencePrice,
				ImageUri = item.ImageUri,
				LinkUri = item.LinkUri,
				IsOnSale = item.IsOnSale,
				SaleEndDate = item.SaleEndDate,
				Tag = sku?.CustomDeveloperData,
				IsConsumable = ConsumableKinds.AsSpan().Contains(item.ProductKind),
				IsDurable = item.ProductKind == Durable,
				Keywords = item.Keywords,
				StoreId = item.StoreId,
				InAppOfferToken = item.InAppOfferToken,
				ProductKind = item.ProductKind,
				IsInUserCollection = item.IsInUserCollection,
				IsSubscription = subscription is not null,
				SubscriptionPeriod = subscription?.BillingPeriod,
				TrialPeriod = subscription?.TrialPeriod,
				Skus = [.. item.Skus.Select(ToSku)]
			}
		};
	}

	private static InAppBillingProductWindowsSku ToSku(WindowsStoreSkuItem sku) => new()
	{
		StoreId = sku.StoreId,
		Title = sku.Title,
		Description = sku.Description,
		FormattedPrice = sku.FormattedPrice,
		FormattedRecurrencePrice = sku.FormattedRecurrencePrice,
		MicrosPrice = WindowsStoreJson.GetMicrosPrice(sku.AvailabilityJson),
		IsTrial = sku.IsTrial,
		IsSubscription = sku.IsSubscription,
		SubscriptionPeriod = sku.BillingPeriod,
		TrialPeriod = sku.TrialPeriod,
	};

	// Offer tokens are preferred as ownership identifiers.
	// Store IDs remain fallbacks for add-ons that have no offer token.
	private static string PreferredId(WindowsStoreItem item) =>
		string.IsNullOrEmpty(item.InAppOfferToken) ? item.StoreId : item.InAppOfferToken;

	/// <summary>
	/// The requested ID comes first, and empty and duplicate IDs are dropped, so ProductIds holds
	/// one to three entries.
	/// </summary>
	private static IList<string> AllIds(WindowsStoreItem item, string productId) =>
		new[] { productId, item.InAppOfferToken, item.StoreId }
		.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

	private static InAppBillingPurchase CreatePurchase(
		WindowsStoreItem item,
		WindowsStoreSkuItem? sku,
		string productId,
		string identifier,
		DateTime transactionDateUtc) =>
		new()
		{
			Id = identifier,
			TransactionIdentifier = identifier,
			OriginalTransactionIdentifier = identifier,
			PurchaseToken = identifier,
			ProductId = productId,
			ProductIds = AllIds(item, productId),
			TransactionDateUtc = transactionDateUtc,
			State = PurchaseState.Purchased,
			ConsumptionState = ConsumptionState.NoYetConsumed,
			IsAcknowledged = true,
			WindowsExtras = new InAppBillingPurchaseWindowsExtras
			{
				StoreId = item.StoreId,
				SkuStoreId = sku?.StoreId,
				InAppOfferToken = item.InAppOfferToken,
				ProductKind = item.ProductKind
			}
		};

	private static InAppBillingPurchase? ToPurchase(WindowsStoreItem item, string productId, DateTimeOffset now)
	{
		// A product can have one collection entry per SKU. Prefer an owned SKU with collection data,
		// then any owned SKU, then the first SKU.
		var sku = item.Skus.FirstOrDefault(s => s.IsInUserCollection && s.Collection is not null)
			?? item.Skus.FirstOrDefault(s => s.IsInUserCollection)
			?? item.Skus.FirstOrDefault();
		var collection = sku?.Collection;
		var collectionJson = WindowsStoreCollectionJson.Parse(collection?.Json);
		// A missing status is treated as active; only an explicit status other than "Active"
		// (compared case-insensitively) drops the item from the owned list.
		if (collectionJson.Status is not null &&
			!string.Equals(collectionJson.Status, "Active", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		// Collection end dates at the edges of the range (year 1601 or 9999 and beyond) are
		// treated as "no expiry", so those items are never filtered out as expired. For example,
		// an end date in year 2030 is kept and compared against now.
		DateTimeOffset? expirationDate = collection is
			{ EndDate.Year: > 1601 and < 9999 } ? collection.EndDate : null;
		// Never fabricate renewal data. If Windows does not provide it,
		// keep AutoRenewing unset so callers can distinguish unknown from false.
		bool? autoRenewing = collectionJson.AutoRenew;
		if (expirationDate is { } expires && expires < now)
			return null;

		// Prefer Windows' collection/order identifier, then the SKU, then product store ID.
		var transactionId = collectionJson.TransactionId ?? collectionJson.OrderId ?? sku?.StoreId ?? item.StoreId;
		// With no collection entry the transaction date is default(DateTime), not the current
		// time.
		var purchase = CreatePurchase(item, sku, productId, transactionId, collection?.AcquiredDate.UtcDateTime ?? default);
		// Id prefers the order identifier, while the transaction fields keep the transaction ID
		// chain, so the two may differ.
		purchase.Id = collectionJson.OrderId ?? transactionId;
		purchase.AutoRenewing = autoRenewing;
		// Quantity defaults to 1 when the collection JSON has none; Store-managed consumables may
		// replace it with the live balance later.
		purchase.Quantity = collectionJson.Quantity ?? 1;
		purchase.OriginalJson = collection?.Json;
		purchase.Payload = collection?.DeveloperOfferId;
		(purchase.ObfuscatedAccountId, purchase.ObfuscatedProfileId) = SplitDeveloperOfferId(collection?.DeveloperOfferId);
		var windowsExtras = purchase.WindowsExtras!;
		windowsExtras.ExpirationDateUtc = expirationDate?.UtcDateTime;
		windowsExtras.IsTrial = collection?.IsTrial ?? false;
		windowsExtras.DeveloperOfferId = collection?.DeveloperOfferId;
		windowsExtras.CampaignId = collection?.CampaignId;
		windowsExtras.PurchasedCountry = collectionJson.PurchasedCountry;
		return purchase;
	}

	/// <summary>
	/// Retrieves the products that the Microsoft Store will sell for the requested IDs.
	/// </summary>
	/// <param name="itemType">Whether one-time add-ons or subscriptions should be returned.</param>
	/// <param name="productIds">The add-on or subscription product IDs to query.</param>
	/// <param name="ignoreInvalidProducts">True to omit invalid IDs; otherwise invalid IDs fail the request.</param>
	/// <param name="cancellationToken">Cancels the Store query.</param>
	/// <returns>Matching products exposed through the cross-platform product contract.</returns>
	public async Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, string[] productIds, bool ignoreInvalidProducts, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(productIds);
		var resolved = await ResolveAsync(productIds, KindsFor(itemType), cancellationToken).ConfigureAwait(true);
		// A valid product ID of the wrong type is as unusable as an unknown ID.
		var invalidProductIds = productIds.Where(id => id is null || !resolved.TryGetValue(id, out var item) || !Matches(item, itemType)).ToArray();
		if (invalidProductIds.Length != 0 && !ignoreInvalidProducts)
			throw new InAppBillingPurchaseException(PurchaseError.InvalidProduct, "Invalid products: " + string.Join(", ", invalidProductIds), invalidProductIds);
		// Distinct keeps one product per requested ID even when the caller repeats an ID. Two
		// different IDs that resolve to the same item each yield their own product with their own
		// ProductId.
		return productIds.Except(invalidProductIds).Distinct().Select(id => ToProduct(resolved[id], id)).ToList();
	}

	/// <summary>
	/// Retrieves the user's currently owned purchases for the requested billing type.
	/// </summary>
	/// <param name="itemType">Whether one-time add-ons or subscriptions should be restored.</param>
	/// <param name="cancellationToken">Cancels the collection query.</param>
	/// <returns>Owned purchases that are active and not expired.</returns>
	public async Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken)
	{
		// Both the thrown exception path and an extended error in the result map to RestoreFailed
		// unless the HRESULT is a known configuration error.
		var result = EnsureSucceeded(await CallAsync(() => client.GetUserCollectionAsync(KindsFor(itemType), cancellationToken), PurchaseError.RestoreFailed).ConfigureAwait(true), PurchaseError.RestoreFailed);
		// Collection kinds are filtered by the Store. Items are also filtered by
		// add-on/subscription type so mixed product types cannot collide.
		var purchases = new List<InAppBillingPurchase>();
		foreach (var item in result.Items.Where(i => Matches(i, itemType)))
		{
			// Restored purchases carry the offer token as ProductId when present, otherwise the
			// Store ID, regardless of the ID used at purchase time.
			if (await ToCurrentPurchaseAsync(item, PreferredId(item), cancellationToken).ConfigureAwait(true) is { } purchase)
				purchases.Add(purchase);
		}
		return purchases;
	}

	private async Task<InAppBillingPurchase?> ToCurrentPurchaseAsync(WindowsStoreItem item, string productId, CancellationToken cancellationToken)
	{
		var purchase = ToPurchase(item, productId, DateTimeOffset.UtcNow);
		// Only Store-managed consumables have a queryable balance.
		if (purchase is null || item.ProductKind != StoreManagedConsumable)
			return purchase;
		var balance = await CallAsync(() => client.GetConsumableBalanceAsync(item.StoreId, cancellationToken), PurchaseError.RestoreFailed).ConfigureAwait(true);
		// A failed balance query does not fail the restore; the purchase is returned with its
		// collection quantity.
		if (balance.Status != WindowsStoreConsumableStatus.Succeeded)
			return purchase;
		// A zero balance means every unit was already fulfilled, so the consumable is no longer
		// reported as owned.
		if (balance.Balance == 0)
			return null;
		// The balance is a uint; values above int.MaxValue are clamped rather than wrapping to a
		// negative quantity.
		purchase.Quantity = (int)Math.Min(balance.Balance, int.MaxValue);
		return purchase;
	}

	/// <summary>
	/// Purchases or acquires a Store product after the user interacts with the Store dialog.
	/// </summary>
	/// <param name="productId">The product Store ID, or the offer token from InAppOfferToken.</param>
	/// <param name="itemType">The requested item type. Add-ons use one-time kinds; subscriptions use subscription SKUs.</param>
	/// <param name="obfuscatedAccountId">An opaque account identifier to attach to an offer token.</param>
	/// <param name="obfuscatedProfileId">An opaque profile identifier to combine with the account identifier.</param>
	/// <param name="subOfferToken">An optional SKU Store ID; when empty, no specific SKU is requested.</param>
	/// <param name="cancellationToken">Cancels the local wait; the Store dialog may remain open until it completes.</param>
	/// <returns>The purchase acknowledged by the Store, converted to the shared contract.</returns>
	public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string? obfuscatedAccountId, string? obfuscatedProfileId, string? subOfferToken, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(productId))
			throw new ArgumentNullException(nameof(productId));
		if (!string.IsNullOrWhiteSpace(obfuscatedProfileId) && string.IsNullOrWhiteSpace(obfuscatedAccountId))
			throw new ArgumentNullException(nameof(obfuscatedAccountId), "You must set an account id if you are setting a profile id");
		// Exchange sets the flag and reads the old value in one step, so two concurrent callers
		// cannot both see 0. The check happens before the try, so a rejected caller never clears
		// the gate held by the running purchase.
		if (Interlocked.Exchange(ref purchaseInProgress, 1) == 1)
			throw new InvalidOperationException("Purchase task is already running. Please wait or cancel previous request");

		try
		{
			// The resolve result alone is not enough: an ID that resolves but belongs to the other
			// billing type (subscription vs. one-time) is rejected here as InvalidProduct, the
			// same as an unknown ID.
			var item = await ResolveAsync([productId], KindsFor(itemType), cancellationToken).ConfigureAwait(true) is var resolved && resolved.TryGetValue(productId, out var storeItem) && Matches(storeItem, itemType)
				? storeItem : throw new InAppBillingPurchaseException(PurchaseError.InvalidProduct, "Invalid product: " + productId, [productId]);
			// An empty subscription token leaves the SKU choice to the Store.
			var sku = string.IsNullOrWhiteSpace(subOfferToken)
				? null
				: item.Skus.FirstOrDefault(s => s.StoreId == subOfferToken) ?? throw new InAppBillingPurchaseException(PurchaseError.InvalidProduct, productId + " has no SKU " + subOfferToken, [subOfferToken]);
			var developerOfferId = JoinDeveloperOfferId(obfuscatedAccountId, obfuscatedProfileId);
			var result = await CallAsync(() => client.RequestPurchaseAsync(item, sku, developerOfferId, cancellationToken), PurchaseError.GeneralError).ConfigureAwait(true);
			ThrowIfNotPurchased(result);
			// Windows returns no purchase record from the dialog, so the owned collection is
			// re-read. If that lookup fails or finds nothing, a purchase with a random GUID
			// identifier and the current time is returned so a succeeded Store result is never
			// reported as a failure.
			var purchase = await FindPurchaseAsync(item, productId, cancellationToken).ConfigureAwait(true)
				?? CreatePurchase(item, sku ?? item.Skus.FirstOrDefault(), productId, Guid.NewGuid().ToString(), DateTime.UtcNow);
			// Collection data from the Store takes precedence; the caller's identifiers only fill
			// values the Store did not return, and blank strings become null.
			purchase.ObfuscatedAccountId ??= string.IsNullOrWhiteSpace(obfuscatedAccountId) ? null : obfuscatedAccountId;
			purchase.ObfuscatedProfileId ??= string.IsNullOrWhiteSpace(obfuscatedProfileId) ? null : obfuscatedProfileId;
			return purchase;
		}
		finally
		{
			// Released in finally so a thrown Store error or cancellation never leaves the gate
			// set; otherwise every later purchase would fail as already running.
			Volatile.Write(ref purchaseInProgress, 0);
		}
	}

	private static void ThrowIfNotPurchased(WindowsStorePurchaseResult result)
	{
		switch (result.Status)
		{
			case WindowsStorePurchaseStatus.Succeeded:
				return;
			// AlreadyPurchased means the dialog charged nothing, so it is surfaced as AlreadyOwned
			// instead of success.
			case WindowsStorePurchaseStatus.AlreadyPurchased:
				// Never expose an already-owned item as a fresh Purchased result.
				throw new InAppBillingPurchaseException(PurchaseError.AlreadyOwned);
			case WindowsStorePurchaseStatus.NetworkError:
				throw result.ExtendedError is null ? new(PurchaseError.NetworkError) : ToException(result.ExtendedError, PurchaseError.NetworkError);
			case WindowsStorePurchaseStatus.ServerError:
				throw result.ExtendedError is null ? new(PurchaseError.ServiceUnavailable) : ToException(result.ExtendedError, PurchaseError.ServiceUnavailable);
			// Any other status, including cancelled, maps to UserCancelled unless an extended
			// error carries a known HRESULT.
			default:
				throw result.ExtendedError is null ? new(PurchaseError.UserCancelled) : ToException(result.ExtendedError, PurchaseError.UserCancelled);
		}
	}

	private async Task<InAppBillingPurchase?> FindPurchaseAsync(WindowsStoreItem item, string productId, CancellationToken cancellationToken)
	{
		try
		{
			var collection = await client.GetUserCollectionAsync([item.ProductKind], cancellationToken).ConfigureAwait(true);
			// The collection is queried only for the purchased item's own kind, and an extended
			// error is treated as not found rather than failing a completed purchase.
			var owned = collection.ExtendedError is null ? collection.Items.FirstOrDefault(i => i.StoreId == item.StoreId) : null;
			return owned is null ? null : await ToCurrentPurchaseAsync(owned, productId, cancellationToken).ConfigureAwait(true);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return null;
		}
	}

	/// <summary>
	/// Reports that a purchased consumable has been delivered by the app.
	/// </summary>
	/// <param name="productId">The consumable product ID or associated InAppOfferToken.</param>
	/// <param name="transactionIdentifier">The purchase identifier. GUID identifiers are reused as tracking IDs.</param>
	/// <param name="cancellationToken">Cancels the Store fulfillment report.</param>
	/// <returns>True after Windows accepts the fulfillment report.</returns>
	public async Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier, CancellationToken cancellationToken)
	{
		var item = await ResolveConsumableAsync(productId, cancellationToken).ConfigureAwait(true);
		// Developer-managed consumables are reported directly; for Store-managed ones the remaining Store balance is authoritative.
		if (item.ProductKind != StoreManagedConsumable)
			return await ReportFulfillmentAsync(item.StoreId, 1, ToTrackingId(transactionIdentifier), cancellationToken).ConfigureAwait(true);
		var balance = await GetBalanceAsync(item.StoreId, cancellationToken).ConfigureAwait(true);
		// Fulfilling a zero balance would fail at the Store, so it surfaces as NotOwned before any
		// report is sent.
		if (balance == 0)
			throw new InAppBillingPurchaseException(PurchaseError.NotOwned);
		// This application-facing ConsumePurchaseAsync contract has no quantity
		// parameter. Consume the current balance and use a new tracking ID for the report.
		return await ReportFulfillmentAsync(item.StoreId, balance, Guid.NewGuid(), cancellationToken).ConfigureAwait(true);
	}

	// Overload useful when a caller passes its own per-consumption tracking ID (for example
	// when its product supports quantity > 1 and the receipt was already used for N items).
	/// <summary>
	/// Reports consumable fulfillment using a caller-supplied Store tracking ID.
	/// </summary>
	/// <param name="productId">The consumable product ID or associated InAppOfferToken.</param>
	/// <param name="quantity">The number of consumable items delivered by this report.</param>
	/// <param name="trackingId">A stable idempotency ID for this fulfillment event.</param>
	/// <param name="cancellationToken">Cancels the Store fulfillment report.</param>
	/// <returns>True after Windows accepts the fulfillment report.</returns>
	public async Task<bool> ConsumePurchaseAsync(string productId, uint quantity, Guid trackingId, CancellationToken cancellationToken)
	{
		var item = await ResolveConsumableAsync(productId, cancellationToken).ConfigureAwait(true);
		return await ReportFulfillmentAsync(item.StoreId, quantity, trackingId, cancellationToken).ConfigureAwait(true);
	}

	/// <summary>
	/// Gets the acquired consumable balance that Windows still tracks for a product.
	/// </summary>
	/// <param name="productId">The consumable product ID or associated InAppOfferToken.</param>
	/// <param name="cancellationToken">Cancels the Store balance query.</param>
	/// <returns>The Store-tracked balance.</returns>
	public async Task<uint> GetConsumableBalanceAsync(string productId, CancellationToken cancellationToken)
	{
		var item = await ResolveConsumableAsync(productId, cancellationToken).ConfigureAwait(true);
		return await GetBalanceAsync(item.StoreId, cancellationToken).ConfigureAwait(true);
	}

	// Consumables are resolved by Store ID or offer token among the
	// Store-managed and developer-managed consumable kinds.
	private async Task<WindowsStoreItem> ResolveConsumableAsync(string productId, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(productId))
			throw new ArgumentNullException(nameof(productId));
		return (await ResolveAsync([productId], ConsumableKinds, cancellationToken).ConfigureAwait(true)).TryGetValue(productId, out var item)
			? item
			: throw new InAppBillingPurchaseException(PurchaseError.InvalidProduct, productId + " is not a consumable add-on", [productId]);
	}

	private async Task<uint> GetBalanceAsync(string storeId, CancellationToken cancellationToken)
	{
		var result = await CallAsync(() => client.GetConsumableBalanceAsync(storeId, cancellationToken), PurchaseError.GeneralError).ConfigureAwait(true);
		EnsureConsumableSucceeded(result);
		return result.Balance;
	}

	private async Task<bool> ReportFulfillmentAsync(string storeId, uint quantity, Guid trackingId, CancellationToken cancellationToken)
	{
		var result = await CallAsync(() => client.ReportConsumableFulfillmentAsync(storeId, quantity, trackingId, cancellationToken), PurchaseError.GeneralError).ConfigureAwait(true);
		EnsureConsumableSucceeded(result);
		return true;
	}

	private static void EnsureConsumableSucceeded(WindowsStoreConsumableResult result)
	{
		var error = result.Status switch
		{
			WindowsStoreConsumableStatus.Succeeded => (PurchaseError?)null,
			WindowsStoreConsumableStatus.InsufficientQuantity => PurchaseError.NotOwned,
			WindowsStoreConsumableStatus.NetworkError => PurchaseError.NetworkError,
			WindowsStoreConsumableStatus.ServerError => PurchaseError.ServiceUnavailable,
			_ => PurchaseError.GeneralError
		};
		if (error is { } purchaseError)
			throw result.ExtendedError is null ? new InAppBillingPurchaseException(purchaseError) : ToException(result.ExtendedError, purchaseError);
	}

	/// <summary>
	/// Normalizes transaction identifiers to a Guid for the Store fulfillment tracking ID.
	/// </summary>
	/// <param name="transactionIdentifier">A caller transaction identifier, usually a Guid string.</param>
	/// <returns>The parsed Guid, or a deterministic MD5-derived Guid for non-Guid identifiers.</returns>
	internal static Guid ToTrackingId(string transactionIdentifier) =>
		string.IsNullOrWhiteSpace(transactionIdentifier)
			? Guid.NewGuid()
			: Guid.TryParse(transactionIdentifier, out var id)
				? id
				: new Guid(MD5.HashData(Encoding.UTF8.GetBytes(transactionIdentifier)));

	// Missing app association is not a product ID problem; surface it as developer error.
	// Invalid owner HWND is also a configuration error, not a general purchase cancellation.
	// Other HRESULTs use the caller's fallback error.
	internal static InAppBillingPurchaseException ToException(Exception error, PurchaseError fallback) =>
		(uint)error.HResult switch
		{
			InvalidWindowHandle => new(PurchaseError.DeveloperError, "The Store dialog has no valid owner window (0x80070578). Set InAppBillingImplementation.WindowHandleProvider."),
			StoreUnknownApp => new(PurchaseError.DeveloperError, "The Microsoft Store does not know this app (0x803F6107). Associate the project with your app in Partner Center and install it from the Store once."),
			_ => new InAppBillingPurchaseException(fallback, error)
		};

	private static async Task<T> CallAsync<T>(Func<Task<T>> call, PurchaseError fallback)
	{
		try { return await call().ConfigureAwait(true); }
		catch (Exception ex) when (ex is not InAppBillingPurchaseException and not OperationCanceledException) { throw ToException(ex, fallback); }
	}

	private static WindowsStoreQueryResult EnsureSucceeded(WindowsStoreQueryResult result, PurchaseError fallback) =>
		result.ExtendedError is null ? result : throw ToException(result.ExtendedError, fallback);

	// IDs in the 12-character Store ID shape are queried directly as Store IDs.
	// All IDs still unresolved are then matched against the associated products
	// by offer token or Store ID.
	private async Task<Dictionary<string, WindowsStoreItem>> ResolveAsync(IReadOnlyCollection<string> productIds, IReadOnlyList<string> kinds, CancellationToken cancellationToken)
	{
		var resolved = new Dictionary<string, WindowsStoreItem>();
		// Only IDs in the 12-character uppercase alphanumeric shape go to the direct Store ID
		// query; lowercase or other-length IDs skip it.
		var storeIds = productIds.Where(id => id is not null && StoreIdPattern.IsMatch(id)).Distinct().ToList();
		if (storeIds.Count > 0)
		{
			// An extended error on the query fails the whole request rather than treating the IDs
			// as invalid.
			var result = EnsureSucceeded(await CallAsync(() => client.GetProductsAsync(kinds, storeIds, cancellationToken), PurchaseError.ProductRequestFailed).ConfigureAwait(true), PurchaseError.ProductRequestFailed);
			foreach (var id in storeIds)
				if (result.Items.FirstOrDefault(i => i.StoreId == id) is { } item) resolved[id] = item;
		}

		// IDs the direct query did not find are retried here, so a custom ID that happens to look
		// like a Store ID can still resolve by offer token.
		var remaining = productIds.Where(id => id is not null && !resolved.ContainsKey(id)).Distinct().ToList();
		if (remaining.Count > 0)
		{
			// Associated products map custom product IDs and InAppOfferTokens to full Store offers.
			var result = EnsureSucceeded(await CallAsync(() => client.GetAssociatedProductsAsync(kinds, cancellationToken), PurchaseError.ProductRequestFailed).ConfigureAwait(true), PurchaseError.ProductRequestFailed);
			foreach (var id in remaining)
				if (result.Items.FirstOrDefault(i => string.Equals(i.InAppOfferToken, id, StringComparison.OrdinalIgnoreCase) || i.StoreId == id) is { } item) resolved[id] = item;
		}
		return resolved;
	}
}
