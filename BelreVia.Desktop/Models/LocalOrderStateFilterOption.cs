/*
 * An order-state filter entry that pairs a code with its display name.
 */
namespace BelreVia.Desktop.Models;

public class LocalOrderStateFilterOption
{
    public string Code { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
