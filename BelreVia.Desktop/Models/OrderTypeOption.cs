/*
 * Order type option made of a code and display texts, all defaulting to empty strings.
 */
namespace BelreVia.Desktop.Models;

public class OrderTypeOption
{
    public string Code { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string DetailsLabel { get; set; } = string.Empty;
    public string ContextHint { get; set; } = string.Empty;
}
