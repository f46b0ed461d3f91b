namespace BelreVia.Application.UseCases.Bootstrap;

/// <summary>
/// Thrown when the back office reports a new business date while orders or drafts of the previous
/// one are still unsynced on this device.
/// </summary>
public class BusinessDateChangeBlockedException : Exception
{
    public BusinessDateChangeBlockedException(
        string previousBusinessDate,
        string currentBusinessDate,
        int unsyncedOrderCount,
        decimal? unsyncedOrderTotal,
        bool hasUnsafeDrafts)
        : base($"Business date changed from {previousBusinessDate} to {currentBusinessDate} while {unsyncedOrderCount} local order(s) are not synced.")
    {
        PreviousBusinessDate = previousBusinessDate;
        CurrentBusinessDate = currentBusinessDate;
        UnsyncedOrderCount = unsyncedOrderCount;
        UnsyncedOrderTotal = unsyncedOrderTotal;
        HasUnsafeDrafts = hasUnsafeDrafts;
    }

    public string PreviousBusinessDate { get; }
    public string CurrentBusinessDate { get; }
    public int UnsyncedOrderCount { get; }
    public decimal? UnsyncedOrderTotal { get; }
    public bool HasUnsafeDrafts { get; }
}
