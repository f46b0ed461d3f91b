/*
 * A delivery provider entry that pairs a code with its display name.
 */
namespace BelreVia.Desktop.Models;

public class DeliveryProviderOption
{
    public string Code { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
