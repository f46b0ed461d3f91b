/*
 * One selectable product in a combo group, linked by ComboGroupExternalId; ExtraPrice is kept
 * apart from the product's own price.
 */
namespace BelreVia.Core.Entities;

public class ComboOption
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string ComboGroupExternalId { get; set; } = string.Empty;
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal ExtraPrice { get; set; }
    public int Sequence { get; set; }
    /// <summary>
    /// New options start as available unless set otherwise.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
}
