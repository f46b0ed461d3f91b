namespace BelreVia.Core.Entities;

/// <summary>
/// A choice group of a combo product, tied to it by ParentProductExternalId.
/// </summary>
public class ComboGroup
{
    public string ExternalId { get; set; } = string.Empty;
    public string ParentProductExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public bool IsRequired { get; set; }
    public int MinSelections { get; set; }
    public int MaxSelections { get; set; }
    public IReadOnlyList<ComboOption> Options { get; set; } = Array.Empty<ComboOption>();
}
