/*
 * Turns orders and tickets into printable text using PrintSettings: receipts, preparation tickets,
 * delta tickets, table-change tickets and a test print.
 */
namespace BelreVia.Desktop.Services.Printing;

public interface IPrintTemplateRenderer
{
    string RenderReceipt(PosPrintOrder order, PrintSettings settings);

    string RenderPreparationTicket(RoutedPrintTicket ticket, PrintSettings settings);

    string RenderPreparationDeltaTicket(PreparationDeltaPrintTicket ticket, PrintSettings settings);

    string RenderTableChangeTicket(TableChangePrintTicket ticket, PrintSettings settings);

    string RenderTestPrint(PosPrintOrder order, PrintSettings settings);
}
