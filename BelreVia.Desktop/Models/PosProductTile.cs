/*
 * A catalog product tile for the POS grid that carries price, tax, stock-control and combo
 * settings. ResetBaseStock sets the catalog figure and the live AvailableStockQty together. Later
 * changes go only to AvailableStockQty, so BaseAvailableStockQty stays as the reference point
 * until the next reset. Only AvailableStockQty and ShowStockBadge raise PropertyChanged, and every
 * other property changes without notice.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelreVia.Desktop.Models;

/// <summary>
/// Catalog product tile. AvailableStockQty moves with the open order's reservations; the base
/// stock is the figure loaded from the catalog.
/// </summary>
public class PosProductTile : INotifyPropertyChanged
{
    private decimal _availableStockQty;
    private bool _showStockBadge;

    public string Id { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public decimal TaxRatePercent { get; set; }
    public string TaxIds { get; set; } = string.Empty;
    public string TaxNames { get; set; } = string.Empty;
    public bool PriceIncludesTax { get; set; }
    public bool StockControlEnabled { get; set; }
    public int StockLocationId { get; set; }
    public string StockLocationName { get; set; } = string.Empty;
    public string StockVoidPolicy { get; set; } = string.Empty;
    public string StockVoidPolicySource { get; set; } = string.Empty;
    public bool RequireVoidReason { get; set; }
    public bool RequireManagerForVoidRestock { get; set; }
    public int StockVoidRestockGraceMinutes { get; set; }
    public bool IsComboParent { get; set; }
    public string ComboGroupExternalIds { get; set; } = string.Empty;
    /// <summary>
    /// The setter is private, so ResetBaseStock is the only way to change this value, and the
    /// change raises no event.
    /// </summary>
    public decimal BaseAvailableStockQty { get; private set; }

    public decimal AvailableStockQty
    {
        get => _availableStockQty;
        set
        {
            // Equal values raise no event, so calling ResetBaseStock with an unchanged figure
            // notifies nothing.
            if (_availableStockQty == value) return;
            _availableStockQty = value;
            OnPropertyChanged();
        }
    }

    public bool ShowStockBadge
    {
        get => _showStockBadge;
        set
        {
            if (_showStockBadge == value) return;
            _showStockBadge = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Sets both figures to the same value. For example, ResetBaseStock(12) after the tile showed 9
    /// gives a base of 12 and an available quantity of 12, and raises one change, for
    /// AvailableStockQty.
    /// </summary>
    public void ResetBaseStock(decimal availableStockQty)
    {
        BaseAvailableStockQty = availableStockQty;
        AvailableStockQty = availableStockQty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
