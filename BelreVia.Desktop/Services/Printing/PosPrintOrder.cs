/*
 * Defines the print-side model of an order. PosPrintOrder holds header fields, totals and
 * payments, PosPrintLine holds items, PosPrintPaymentLine holds tenders, and
 * PreparationPrintDestination holds the printer targets a line was routed to. Collections default
 * to empty arrays and strings to empty, so a renderer can read any field without null checks even
 * when the object was built without setting it.
 */
namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Order data handed to the renderers; text values default to empty rather than null.
/// </summary>
public class PosPrintOrder
{
    public string OrderId { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public string OriginCode { get; set; } = string.Empty;
    public string OriginLabel { get; set; } = string.Empty;
    public string OrderTypeName { get; set; } = string.Empty;
    public string TableNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerMobile { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerNote { get; set; } = string.Empty;
    public string DeliveryShippingTime { get; set; } = string.Empty;
    public string DeliveryAgentName { get; set; } = string.Empty;
    public string DeliveryAgentPhone { get; set; } = string.Empty;
    public string OrderNote { get; set; } = string.Empty;
    public string VoidReason { get; set; } = string.Empty;
    public string VoidingUser { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt has no default, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Taxes { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DineInServiceFee { get; set; }
    public string DineInServiceMode { get; set; } = string.Empty;
    public decimal DineInServicePercent { get; set; }
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeAmount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;
    /// <summary>
    /// Both line collections are read-only lists, so a caller changes them by assigning a new list.
    /// </summary>
    public IReadOnlyList<PosPrintLine> Lines { get; set; } = Array.Empty<PosPrintLine>();
    public IReadOnlyList<PosPrintPaymentLine> PaymentLines { get; set; } = Array.Empty<PosPrintPaymentLine>();
}

public class PosPrintLine
{
    public string LineId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string ModifierSummary { get; set; } = string.Empty;
    /// <summary>
    /// Combo details are stored twice as ready text, once in a general form and once in a kitchen
    /// form, so nothing here rebuilds them from selections.
    /// </summary>
    public string ComboDetailsText { get; set; } = string.Empty;
    public string ComboDetailsKitchenText { get; set; } = string.Empty;
    public string LineNote { get; set; } = string.Empty;
    /// <summary>
    /// Preparation printers this line was already sent to; empty when it has not been routed.
    /// </summary>
    public IReadOnlyList<PreparationPrintDestination> PreparationPrintDestinations { get; set; } = Array.Empty<PreparationPrintDestination>();
    /// <summary>
    /// Quantity is a decimal here, while the draft line stores an int, so every whole count
    /// converts without loss.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineTotal { get; set; }
}

public class PosPrintPaymentLine
{
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Amount and TenderedAmount are separate fields, so a tender line can hold a handed-over
    /// figure that differs from the amount applied.
    /// </summary>
    public decimal TenderedAmount { get; set; }
}

/// <summary>
/// One printer a line was sent to, given as an id, a destination name and a printer name.
/// </summary>
public class PreparationPrintDestination
{
    public string Id { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
}
