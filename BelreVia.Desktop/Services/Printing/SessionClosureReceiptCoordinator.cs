/*
 * Keeps at most one staged closure receipt in static, process-wide state guarded by one lock.
 * Stage overwrites any earlier entry, and ClearForSession drops it only when its session id
 * matches. PrintPendingAfterSuccessfulCloseAsync removes it under the lock, then renders it with
 * SessionClosureReceiptFormatter and sends it to the printing service, so each staged receipt is
 * taken at most once.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Services.Printing;

public static class SessionClosureReceiptCoordinator
{
    private static readonly object Gate = new();
    private static PendingClosureReceipt? _pending;

    public static void Stage(
        PosSessionClosingReport report,
        decimal countedCash,
        IReadOnlyList<PosSessionPaymentMethodDeclaration>? declarations,
        string closingNote)
    {
        ArgumentNullException.ThrowIfNull(report);
        lock (Gate)
            _pending = new PendingClosureReceipt(report, countedCash, declarations?.ToArray() ?? Array.Empty<PosSessionPaymentMethodDeclaration>(), closingNote ?? string.Empty);
    }

    public static void ClearForSession(int sessionId)
    {
        lock (Gate)
            if (_pending?.Report.SessionId == sessionId)
                _pending = null;
    }

    public static async Task<PrintResult?> PrintPendingAfterSuccessfulCloseAsync(
        IPosPrintingService printingService,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(printingService);

        PendingClosureReceipt? pending;
        lock (Gate)
        {
            pending = _pending;
            if (pending is null)
                return null;
            // Clearing before printing makes a second call return null. It also means the receipt
            // is discarded when printing is disabled or fails.
            _pending = null;
        }

        if (!printingService.Settings.Enabled)
            return PrintResult.SkippedResult("Session closed; closure receipt printing is disabled.");

        var content = SessionClosureReceiptFormatter.Render(
            pending.Report,
            pending.CountedCash,
            pending.Declarations,
            pending.ClosingNote,
            pending.Report.ReportId,
            printingService.Settings,
            DateTime.Now);

        return await printingService.PrintTextTicketAsync(content, $"POS session closure {pending.Report.SessionName}", cancellationToken);
    }

    private sealed record PendingClosureReceipt(
        PosSessionClosingReport Report,
        decimal CountedCash,
        IReadOnlyList<PosSessionPaymentMethodDeclaration> Declarations,
        string ClosingNote);
}
