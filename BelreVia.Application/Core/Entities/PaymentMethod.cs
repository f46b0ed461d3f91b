/*
 * A tender type from the catalog, flagged as cash or not and as allowing overpayment or not.
 */
namespace BelreVia.Core.Entities;

public class PaymentMethod
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsCash { get; set; }
    public bool AllowsOverpayment { get; set; }
}
