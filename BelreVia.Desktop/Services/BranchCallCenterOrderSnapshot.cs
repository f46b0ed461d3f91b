/*
 * Builds immutable order snapshots and derives event keys from them so a notifier can tell a first
 * sighting of an order from a later change. The new-event key depends only on the identity, while
 * the update key also carries the source version. That version is the positive revision number
 * when one exists; otherwise it is a SHA-256 over every trimmed field and line, joined by
 * separators.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BelreVia.Desktop.Services;

/// <summary>
/// Immutable order snapshot used by the Branch POS notifier to recognize genuinely
/// new/changed Branch Call Center orders.
/// </summary>
public record BranchCallCenterOrderSnapshot(
    string Id,
    string Name,
    string FulfillmentMode,
    string CustomerName,
    string CustomerPhone,
    int RevisionNumber,
    string CustomerAddress = "",
    decimal AmountUntaxed = 0m,
    decimal AmountTax = 0m,
    decimal DeliveryFee = 0m,
    decimal AmountTotal = 0m,
    decimal AmountPaid = 0m,
    string PaymentStatus = "",
    string BranchStatus = "",
    string State = "",
    string Note = "",
    IReadOnlyList<BranchCallCenterOrderLineSnapshot>? Lines = null)
{
    /// <summary>
    /// Stable identity. The display name is only a fallback when no id is present.
    /// </summary>
    public string EventIdentity => !string.IsNullOrWhiteSpace(Id) ? Id.Trim() : Name.Trim();

    /// <summary>
    /// Prefer the revision number. Fallback hashing keeps snapshots without a revision
    /// deterministic.
    /// </summary>
    public string SourceVersion => RevisionNumber > 0
        ? $"revision:{RevisionNumber}"
        : "hash:" + ComputeSnapshotHash();

    /// <summary>
    /// Stays the same across revisions, so an order yields one new-event key; for example, Id " 42
    /// " gives "new:42".
    /// </summary>
    public string NewEventKey => "new:" + EventIdentity;

    /// <summary>
    /// Changes whenever the version changes; for example, Id "42" at revision 3 gives
    /// "update:42:revision:3".
    /// </summary>
    public string UpdateEventKey => "update:" + EventIdentity + ":" + SourceVersion;

    private string ComputeSnapshotHash()
    {
        // Header fields are appended first and then each line in list order, so reordering lines
        // changes the hash.
        StringBuilder builder = new StringBuilder();
        Append(builder, Name);
        Append(builder, FulfillmentMode);
        Append(builder, CustomerName);
        Append(builder, CustomerPhone);
        Append(builder, CustomerAddress);
        // Invariant "0.####" formatting keeps the text independent of the machine culture and
        // drops trailing zeros, so 12.50 and 12.5 hash alike; digits past four decimals are
        // rounded away.
        Append(builder, AmountUntaxed.ToString("0.####", CultureInfo.InvariantCulture));
        Append(builder, AmountTax.ToString("0.####", CultureInfo.InvariantCulture));
        Append(builder, DeliveryFee.ToString("0.####", CultureInfo.InvariantCulture));
        Append(builder, AmountTotal.ToString("0.####", CultureInfo.InvariantCulture));
        Append(builder, AmountPaid.ToString("0.####", CultureInfo.InvariantCulture));
        Append(builder, PaymentStatus);
        Append(builder, BranchStatus);
        Append(builder, State);
        Append(builder, Note);

        // A null line list hashes the same as an empty one.
        foreach (BranchCallCenterOrderLineSnapshot line in Lines ?? [])
        {
            Append(builder, line.Id);
            Append(builder, line.ProductId);
            Append(builder, line.ProductName);
            Append(builder, line.Qty.ToString("0.####", CultureInfo.InvariantCulture));
            Append(builder, line.PriceUnit.ToString("0.####", CultureInfo.InvariantCulture));
            Append(builder, line.Note);
            Append(builder, line.Total.ToString("0.####", CultureInfo.InvariantCulture));
        }

        // Yields 64 lowercase hex characters.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// The trailing unit separator keeps neighbouring fields apart, so "ab","c" and "a","bc" hash
    /// differently; null and whitespace-only values both become empty.
    /// </summary>
    private static void Append(StringBuilder builder, string? value)
        => builder.Append(value?.Trim() ?? string.Empty).Append('\u001f');
}

public record BranchCallCenterOrderLineSnapshot(
    string Id,
    string ProductId,
    string ProductName,
    decimal Qty,
    decimal PriceUnit,
    string Note,
    decimal Total);

public record PosNotificationObservationResult(
    bool Inserted,
    string Type,
    int UnreadCount,
    string EventKey);
