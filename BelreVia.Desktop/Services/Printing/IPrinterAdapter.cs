/*
 * Lowest printing layer: lists printer names and sends a single PrintJob asynchronously, returning
 * its PrintResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelreVia.Desktop.Services.Printing;

public interface IPrinterAdapter
{
    IReadOnlyList<string> GetAvailablePrinters();

    Task<PrintResult> PrintAsync(
        PrintJob job,
        CancellationToken cancellationToken = default);
}
