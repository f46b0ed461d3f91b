namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Rendered text sent to one printer by an IPrinterAdapter.
/// </summary>
public class PrintJob
{
    public string JobName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
}
