namespace BelreVia.Core.Entities;

/// <summary>
/// A dine-in table with its availability. The flags are mutable because the table dialog
/// recomputes them for the current selection.
/// </summary>
public class PosTable
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TableId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string TableNumber { get; set; } = string.Empty;
    public string FloorId { get; set; } = string.Empty;
    public string FloorName { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public bool IsReserved { get; set; }
    public bool IsOccupied { get; set; }
    public bool IsCurrentOrderTable { get; set; }
    public bool IsSelectedTable { get; set; }
    public bool IsSelectable { get; set; }
    public string OccupiedByOrderNumber { get; set; } = string.Empty;
    public string OccupiedByExternalId { get; set; } = string.Empty;
    public string OccupyingPaymentStatus { get; set; } = string.Empty;
    public string OccupyingOrderState { get; set; } = string.Empty;
    public DateTime? ReservedAt { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int PersonsCount { get; set; }
    public decimal TotalAmount { get; set; }

    /// <summary>
    /// The table number, else the table name, else the name.
    /// </summary>
    public string DisplayNumber => !string.IsNullOrWhiteSpace(TableNumber)
        ? TableNumber
        : !string.IsNullOrWhiteSpace(TableName) ? TableName : Name;
}
