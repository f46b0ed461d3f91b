/*
 * Plain data model for a printable table: a table holds border and padding settings, column widths
 * and rows, and each cell carries text, alignment, column span, style and optional styled lines.
 */
namespace BelreVia.Desktop.Services.Printing;

public sealed class EmbeddedPrintTable
{
    public bool Border { get; set; }
    public int Padding { get; set; } = 2;
    public List<double> Widths { get; set; } = [];
    public List<EmbeddedPrintTableRow> Rows { get; set; } = [];
}

public sealed class EmbeddedPrintTableRow
{
    public List<EmbeddedPrintTableCell> Cells { get; set; } = [];
}

public sealed class EmbeddedPrintTableCell
{
    public string Text { get; set; } = string.Empty;
    public string Alignment { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, so a cell fills a single column unless told otherwise.
    /// </summary>
    public int ColSpan { get; set; } = 1;
    public EmbeddedPrintStyle Style { get; set; } = new();
    public List<EmbeddedPrintText> Lines { get; set; } = [];
}
