/*
 * Carries the fields for a table-change ticket: the order, its old and new table numbers, and the
 * destination and printer names.
 */
namespace BelreVia.Desktop.Services.Printing;

public class TableChangePrintTicket
{
    public string DestinationName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public PosPrintOrder Order { get; set; } = new();
    public string OldTableNumber { get; set; } = string.Empty;
    public string NewTableNumber { get; set; } = string.Empty;
}
