/*
 * One print job sent to a destination, carrying its printer, order header, lines and reprint flag.
 */
namespace BelreVia.Desktop.Services.Printing;

public class RoutedPrintTicket
{
    public string DestinationName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public PosPrintOrder Order { get; set; } = new();
    /// <summary>
    /// Starts as an empty array instead of null.
    /// </summary>
    public IReadOnlyList<PosPrintLine> Lines { get; set; } = Array.Empty<PosPrintLine>();
    public bool IsReprint { get; set; }
}
