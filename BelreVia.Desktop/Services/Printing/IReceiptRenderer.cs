/*
 * Template renderer that can also render a kitchen ticket for a whole order and a routed ticket.
 */
namespace BelreVia.Desktop.Services.Printing;

public interface IReceiptRenderer : IPrintTemplateRenderer
{
    string RenderKitchenTicket(PosPrintOrder order, PrintSettings settings);

    string RenderRoutedTicket(RoutedPrintTicket ticket, PrintSettings settings);
}
