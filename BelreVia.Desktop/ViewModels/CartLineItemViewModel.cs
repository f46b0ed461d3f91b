/*
 * Represents one cart line copied from a product at quantity one, recomputes its total when the
 * quantity changes, and converts to a stored order line that keeps the same Id.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.ViewModels;

public class CartLineItemViewModel : BaseViewModel
{
    private decimal _qty;
    public Guid Id { get; set; } = Guid.NewGuid();

    public CartLineItemViewModel(Product product)
    {
        ProductExternalId = product.ExternalId;
        ProductName = product.Name;
        UnitPrice = product.Price;
        Qty = 1;
    }

    public string ProductExternalId { get; }
    public string ProductName { get; }
    public decimal UnitPrice { get; }
    
    public decimal Qty 
    { 
        get => _qty; 
        set 
        {
            // LineTotal has no field of its own, so its change notice is raised here with Qty's;
            // e.g. Qty 2 at UnitPrice 3.50 gives 7.00.
            if (SetProperty(ref _qty, value))
            {
                OnPropertyChanged(nameof(LineTotal));
            }
        }
    }
    
    public decimal LineTotal => Qty * UnitPrice;
    
    public LocalOrderLine ToEntity(Guid localOrderId) => new LocalOrderLine
    {
        Id = Id,
        LocalOrderId = localOrderId,
        ProductExternalId = ProductExternalId,
        ProductName = ProductName,
        Qty = Qty,
        UnitPrice = UnitPrice
    };
}
