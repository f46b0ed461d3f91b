namespace BelreVia.Core.Entities;

/// <summary>
/// One tender of a split payment: TenderedAmount is what was handed over, Amount what was applied
/// to the order.
/// </summary>
public class LocalOrderPaymentLine
{
    public string PaymentMethodId { get; set; } = string.Empty;
    public string PaymentMethodCode { get; set; } = string.Empty;
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal TenderedAmount { get; set; }
    public decimal Amount { get; set; }
    public bool IsCash { get; set; }
}
