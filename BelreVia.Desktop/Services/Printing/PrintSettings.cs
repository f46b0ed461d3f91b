/*
 * Printer and workstation configuration, covering the receipt printer, preparation routing,
 * dine-in service charges and cached sync state for preparation printers and print templates.
 * Clone produces an independent copy whose lists can change without touching the source.
 */
namespace BelreVia.Desktop.Services.Printing;

public class PrintSettings
{
    /// <summary>
    /// Printing is off by default and must be switched on explicitly.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public bool EnableReceiptReprint { get; set; } = false;

    public string PrinterName { get; set; } = string.Empty;
    public ReceiptWidth ReceiptWidth { get; set; } = ReceiptWidth.Mm80;
    public int Copies { get; set; } = 1;
    public bool AutoPrintAfterSale { get; set; } = true;
    public string BusinessName { get; set; } = "POS Express";
    public string FooterText { get; set; } = "Thank you";
    public bool PreparationRoutingEnabled { get; set; } = false;
    public string PreparationWorkstationId { get; set; } = string.Empty;
    public string PreparationWorkstationName { get; set; } = string.Empty;
    public string WorkstationCode { get; set; } = string.Empty;
    public string WorkstationName { get; set; } = string.Empty;
    public string WorkstationType { get; set; } = "branch_pos";
    public string RuntimeMode { get; set; } = "POS";
    public bool DineInServiceEnabled { get; set; } = false;
    public string DineInServiceMode { get; set; } = "fixed";
    public decimal DineInServiceFixedAmount { get; set; } = 0;
    public decimal DineInServicePercent { get; set; } = 0;
    public string DineInServiceApplyOn { get; set; } = "subtotal_after_discount";
    /// <summary>
    /// DateTime.MinValue together with the "Not synced" status marks a configuration that has never
    /// been synced.
    /// </summary>
    public DateTime PreparationConfigSyncedAtUtc { get; set; } = DateTime.MinValue;
    public string PreparationConfigStatus { get; set; } = "Not synced";
    public string PreparationConfigLastError { get; set; } = string.Empty;
    public List<PreparationPrinterConfig> PreparationPrinters { get; set; } = new();
    public DateTime PrintTemplatesSyncedAtUtc { get; set; } = DateTime.MinValue;
    public string PrintTemplatesStatus { get; set; } = "Not synced";
    public string PrintTemplatesLastError { get; set; } = string.Empty;
    public List<CachedPrintTemplate> PrintTemplates { get; set; } = new();

    /// <summary>
    /// Copies every property by hand, so a newly added property must also be listed here or the
    /// clone silently falls back to its default. Strings and value types are assigned directly,
    /// while both lists are rebuilt from each element's own Clone so that adding or removing items
    /// in the copy leaves the original lists intact.
    /// </summary>
    public PrintSettings Clone()
    {
        return new PrintSettings
        {
            Enabled = Enabled,
            PrinterName = PrinterName,
            ReceiptWidth = ReceiptWidth,
            Copies = Copies,
            AutoPrintAfterSale = AutoPrintAfterSale,
            EnableReceiptReprint = EnableReceiptReprint,
            BusinessName = BusinessName,
            FooterText = FooterText,
            PreparationRoutingEnabled = PreparationRoutingEnabled,
            PreparationWorkstationId = PreparationWorkstationId,
            PreparationWorkstationName = PreparationWorkstationName,
            WorkstationCode = WorkstationCode,
            WorkstationName = WorkstationName,
            WorkstationType = WorkstationType,
            RuntimeMode = RuntimeMode,
            DineInServiceEnabled = DineInServiceEnabled,
            DineInServiceMode = DineInServiceMode,
            DineInServiceFixedAmount = DineInServiceFixedAmount,
            DineInServicePercent = DineInServicePercent,
            DineInServiceApplyOn = DineInServiceApplyOn,
            PreparationConfigSyncedAtUtc = PreparationConfigSyncedAtUtc,
            PreparationConfigStatus = PreparationConfigStatus,
            PreparationConfigLastError = PreparationConfigLastError,
            PreparationPrinters = PreparationPrinters.Select(x => x.Clone()).ToList(),
            PrintTemplatesSyncedAtUtc = PrintTemplatesSyncedAtUtc,
            PrintTemplatesStatus = PrintTemplatesStatus,
            PrintTemplatesLastError = PrintTemplatesLastError,
            PrintTemplates = PrintTemplates.Select(x => x.Clone()).ToList()
        };
    }
}
