/*
 * Text styling records: EmbeddedPrintStyle holds a size keyword, defaulting to "normal", plus
 * bold, underline and italic flags, and EmbeddedPrintText pairs text and alignment with one style.
 */
namespace BelreVia.Desktop.Services.Printing;

public sealed class EmbeddedPrintStyle
{
    public string Size { get; set; } = "normal";
    public bool Bold { get; set; }
    public bool Underline { get; set; }
    public bool Italic { get; set; }
}

public sealed class EmbeddedPrintText
{
    public string Text { get; set; } = string.Empty;
    public string Alignment { get; set; } = string.Empty;
    public EmbeddedPrintStyle Style { get; set; } = new();
}
