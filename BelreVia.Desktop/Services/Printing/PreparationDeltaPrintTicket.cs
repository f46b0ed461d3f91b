namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// One change ticket for a single preparation printer, carrying the changed lines of an order.
/// </summary>
public class PreparationDeltaPrintTicket
{
    public string DestinationName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public PosPrintOrder Order { get; set; } = new();
    public IReadOnlyList<PreparationDeltaPrintLine> Lines { get; set; } = Array.Empty<PreparationDeltaPrintLine>();
    public bool IsOrderVoid { get; set; }
    public string VoidReason { get; set; } = string.Empty;
    public string VoidingUser { get; set; } = string.Empty;
}

public class PreparationDeltaPrintLine
{
    public PreparationDeltaType DeltaType { get; set; }
    public PosPrintLine Line { get; set; } = new();
    public decimal PreviousQuantity { get; set; }
    public decimal NewQuantity { get; set; }
    public decimal ChangedQuantity { get; set; }
    public string PreviousModifierSummary { get; set; } = string.Empty;
    public string PreviousLineNote { get; set; } = string.Empty;
    public string PreviousOrderNote { get; set; } = string.Empty;
    /// <summary>
    /// Printers that received the line before the change; empty when unknown.
    /// </summary>
    public IReadOnlyList<PreparationPrintDestination> PreferredDestinations { get; set; } = Array.Empty<PreparationPrintDestination>();
}
