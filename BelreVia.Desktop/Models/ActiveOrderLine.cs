/*
 * Models one editable order line for binding. Quantity and note raise change events for themselves
 * and for the properties derived from them, and the totals code pushes discount, tax and subtotals
 * in through SetFiscalAmounts.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Models;

/// <summary>
/// A line of the order on screen. The fiscal amounts are set by the totals calculation.
/// </summary>
public class ActiveOrderLine : INotifyPropertyChanged
{
    private int _quantity;
    private string? _lineNote;
    private decimal _discountAmount;
    private decimal _taxAmount;
    private decimal _subtotalExcl;
    private decimal _subtotalIncl;

    /// <summary>
    /// Each new line gets a fresh GUID in 32-digit N format, so two lines of the same product stay
    /// distinct.
    /// </summary>
    public string LineId { get; set; } = Guid.NewGuid().ToString("N");
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string ModifierSummary { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal TaxRatePercent { get; set; }
    public string TaxIds { get; set; } = string.Empty;
    public string TaxNames { get; set; } = string.Empty;
    public bool PriceIncludesTax { get; set; }
    public bool IsComboParent { get; set; }
    public List<ComboOrderSelection> ComboSelections { get; set; } = new();

    public int Quantity
    {
        get => _quantity;
        set
        {
            // Setting the same quantity raises no event; a real change also notifies LineTotal,
            // which depends on it.
            if (_quantity == value) return;
            _quantity = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LineTotal));
        }
    }

    /// <summary>
    /// LineTotal is the gross quantity times the unit price, e.g. 3 × 4.50 = 13.50, and it ignores
    /// discount and tax.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice;

    public string? LineNote
    {
        get => _lineNote;
        set
        {
            // An unchanged note raises nothing; a change also notifies HasLineNote.
            if (_lineNote == value) return;
            _lineNote = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLineNote));
        }
    }

    public bool HasLineNote => !string.IsNullOrWhiteSpace(LineNote);

    /// <summary>
    /// The fiscal setters notify on every set, even when the value is unchanged.
    /// </summary>
    public decimal DiscountAmount { get => _discountAmount; set { _discountAmount = value; OnPropertyChanged(); } }
    public decimal TaxAmount { get => _taxAmount; set { _taxAmount = value; OnPropertyChanged(); } }
    public decimal SubtotalExcl { get => _subtotalExcl; set { _subtotalExcl = value; OnPropertyChanged(); } }
    public decimal SubtotalIncl { get => _subtotalIncl; set { _subtotalIncl = value; OnPropertyChanged(); } }

    /// <summary>
    /// Sets the four fiscal amounts in turn, raising one change event for each.
    /// </summary>
    public void SetFiscalAmounts(decimal discountAmount, decimal subtotalExcl, decimal taxAmount, decimal subtotalIncl)
    {
        DiscountAmount = discountAmount;
        SubtotalExcl = subtotalExcl;
        TaxAmount = taxAmount;
        SubtotalIncl = subtotalIncl;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
