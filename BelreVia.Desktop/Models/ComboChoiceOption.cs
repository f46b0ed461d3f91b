using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Models;

/// <summary>
/// One option shown in a combo chooser group.
/// </summary>
public class ComboChoiceOption
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string ComboGroupExternalId { get; set; } = string.Empty;
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public decimal ProductPrice { get; set; }
    public decimal ExtraPrice { get; set; }
    public int Sequence { get; set; }

    /// <summary>
    /// The selection carries the group's sequence, so selections sort in group order.
    /// </summary>
    public ComboOrderSelection ToOrderSelection(ComboChoiceGroup group) => new()
    {
        GroupExternalId = group.ExternalId,
        ComboItemExternalId = ExternalId,
        ProductExternalId = ProductExternalId,
        ProductName = ProductName,
        ExtraPrice = ExtraPrice,
        Sequence = group.Sequence
    };
}
