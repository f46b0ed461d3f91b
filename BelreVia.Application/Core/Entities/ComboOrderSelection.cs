namespace BelreVia.Core.Entities;

/// <summary>
/// One option chosen for one group of a combo line.
/// </summary>
public class ComboOrderSelection
{
    public string GroupExternalId { get; set; } = string.Empty;
    public string ComboItemExternalId { get; set; } = string.Empty;
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal ExtraPrice { get; set; }
    public int Sequence { get; set; }
}
