/*
 * Reads and writes the small JSON payloads exchanged with the Windows Store. A collection-data
 * parser and a list-price reader both catch JSON parse errors and return default values instead.
 * Builders produce the purchase payload and a list-price payload in the shape the reader expects.
 */
using System.Globalization;
using System.Text.Json;

namespace Plugin.InAppBilling;

internal sealed class WindowsStoreCollectionJson
{
    // Parses a subset of Windows.Services.Store.StoreCollectionData.ExtendedJsonData
    // (transactionId, orderId, status, purchasedCountry, autoRenew, quantity).
    // Malformed or absent data leaves every field null/false.
    public string? TransactionId { get; private set; }
    public string? OrderId { get; private set; }
    public string? Status { get; private set; }
    public string? PurchasedCountry { get; private set; }
    public bool AutoRenew { get; private set; }
    public int? Quantity { get; private set; }

    public static WindowsStoreCollectionJson Parse(string? json)
    {
        var result = new WindowsStoreCollectionJson();
        // A blank string or a non-object root returns the defaults without touching any field.
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return result;
            result.TransactionId = GetString(root, "transactionId");
            result.OrderId = GetString(root, "orderId");
            result.Status = GetString(root, "status");
            result.PurchasedCountry = GetString(root, "purchasedCountry");
            // Only a JSON true sets AutoRenew; the string "true", false or a missing key all leave
            // it false.
            if (root.TryGetProperty("autoRenew", out var autoRenew) &&
                autoRenew.ValueKind is JsonValueKind.True)
            {
                result.AutoRenew = true;
            }
            // Quantity stays null for non-integer or out-of-range values such as 2.5 or
            // 3000000000, and for a quoted "3".
            if (root.TryGetProperty("quantity", out var quantity) &&
                quantity.ValueKind is JsonValueKind.Number &&
                quantity.TryGetInt32(out var value))
            {
                result.Quantity = value;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON leaves the fields unset.
        }
        return result;
    }

    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.String ? value.GetString() : null;
}

internal static class WindowsStoreJson
{
    // Reads OrderManagementData.Price.ListPrice from StoreAvailability.ExtendedJsonData
    // and converts the amount into micros; returns 0 when it is absent or invalid.
    public static long GetMicrosPrice(string? availabilityJson)
    {
        if (string.IsNullOrWhiteSpace(availabilityJson)) return 0;
        try
        {
            using var document = JsonDocument.Parse(availabilityJson);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("OrderManagementData", out var order) &&
                order.ValueKind == JsonValueKind.Object &&
                order.TryGetProperty("Price", out var price) &&
                price.ValueKind == JsonValueKind.Object &&
                price.TryGetProperty("ListPrice", out var list) &&
                list.ValueKind == JsonValueKind.Number &&
                list.TryGetDecimal(out var amount))
            {
                // A ListPrice of 4.99 gives 4990000; 0.0000005 gives 0.5 micros, which rounds away
                // from zero to 1. A result too large for long raises OverflowException, caught
                // below.
                return decimal.ToInt64(decimal.Round(
                    amount * 1_000_000, MidpointRounding.AwayFromZero));
            }
        }
        catch (JsonException)
        {
        }
        catch (OverflowException)
        {
            // A list-price value which does not fit int64 is invalid Store data.
        }
        return 0;
    }

    /// <summary>
    /// The serializer escapes the offer id, so quotes or backslashes in it still produce a valid
    /// object with a single DevOfferId key.
    /// </summary>
    public static string CreatePurchaseJson(string developerOfferId) =>
        JsonSerializer.Serialize(
            new Dictionary<string, string> { ["DevOfferId"] = developerOfferId });

    /// <summary>
    /// The invariant culture keeps the decimal point, so a comma culture cannot emit invalid JSON
    /// such as 4,99. The currency code is serialized as an escaped string. A price of 4.99 with
    /// "USD" reads back through GetMicrosPrice as 4990000.
    /// </summary>
    public static string CreateListPriceJson(decimal price, string currencyCode) =>
        $"{{\"OrderManagementData\":{{\"Price\":{{\"ListPrice\":{price.ToString(CultureInfo.InvariantCulture)},\"CurrencyCode\":{JsonSerializer.Serialize(currencyCode)}}}}}}}";
}
