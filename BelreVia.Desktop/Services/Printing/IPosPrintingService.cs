/*
 * Contract for the POS printing service. It exposes the current PrintSettings and the available
 * printer names, and prints receipts and free text. It also prints preparation tickets routed from
 * an order, including reprints, voids, table changes and deltas between an earlier and a later
 * version of an order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelreVia.Desktop.Services.Printing;

public interface IPosPrintingService
{
    PrintSettings Settings { get; }

    IReadOnlyList<string> GetAvailablePrinters();

    void SaveSettings(PrintSettings settings);

    Task<PrintResult> PrintReceiptAsync(
        PosPrintOrder order,
        bool manual,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PrintResult>> PrintRoutedTicketsAsync(
        PosPrintOrder order,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PrintResult>> PrintKitchenReprintTicketsAsync(
        PosPrintOrder order,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the order as it was and as it is now; BuildRoutedDeltaTickets returns the same kind of
    /// tickets as objects instead of results.
    /// </summary>
    Task<IReadOnlyList<PrintResult>> PrintPreparationDeltaTicketsAsync(
        PosPrintOrder previousOrder,
        PosPrintOrder currentOrder,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PrintResult>> PrintPreparationVoidTicketsAsync(
        PosPrintOrder sentPreparationOrder,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Prints one already-built delta ticket to the named printer, such as a ticket returned by
    /// BuildRoutedDeltaTickets.
    /// </summary>
    Task<PrintResult> PrintPreparationDeltaTicketAsync(
        PreparationDeltaPrintTicket ticket,
        string printerName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PrintResult>> PrintTableChangeTicketsAsync(
        PosPrintOrder order,
        string oldTableNumber,
        string newTableNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The Build methods return ticket objects, not PrintResult values.
    /// </summary>
    IReadOnlyList<RoutedPrintTicket> BuildRoutedTickets(PosPrintOrder order);

    IReadOnlyList<PreparationDeltaPrintTicket> BuildRoutedDeltaTickets(PosPrintOrder previousOrder, PosPrintOrder currentOrder);

    IReadOnlyList<TableChangePrintTicket> BuildTableChangeTickets(
        PosPrintOrder order,
        string oldTableNumber,
        string newTableNumber);

    Task<PrintResult> PrintKitchenTicketAsync(
        PosPrintOrder order,
        CancellationToken cancellationToken = default);

    Task<PrintResult> PrintTextTicketAsync(
        string content,
        string jobName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same as the overload above, but with an explicit printer name.
    /// </summary>
    Task<PrintResult> PrintTextTicketAsync(
        string content,
        string jobName,
        string printerName,
        CancellationToken cancellationToken = default);

    Task<PrintResult> PrintTestAsync(CancellationToken cancellationToken = default);
}
