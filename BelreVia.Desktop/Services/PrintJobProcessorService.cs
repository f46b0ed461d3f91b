/*
 * Fetches the pending print jobs for the stored session and prints each one through the printing
 * service. It then reports the outcome to the API, acknowledging printed jobs and failing the
 * others. New-order jobs become a print order whose identical lines are merged and then routed to
 * printers. Update and cancel jobs are instead built into per-section delta items and printed as
 * preparation delta tickets. On both paths, if lines carry route metadata and fallback is off,
 * unrouted lines fail the job when nothing routed, or become a warning when some did. Failures and
 * warnings are also raised as events.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Services.Printing;
using System.Text.Json;

namespace BelreVia.Desktop.Services;

/// <summary>
/// The instance holds only the three injected services and the event subscribers. Each run keeps
/// its counters, references and session in locals of that call.
/// </summary>
public class PrintJobProcessorService
{
    private readonly ILocalDatabase _localDatabase;
    private readonly IPrintJobsApiClient _printJobsApiClient;
    private readonly IPosPrintingService _printingService;
    /// <summary>
    /// Raised once for each job that failed to print or to acknowledge, after the fail endpoint has
    /// been tried, whether or not that call worked.
    /// </summary>
    public event EventHandler<PrintJobFailureEventArgs>? PrintJobFailed;
    /// <summary>
    /// Raised only after a successful acknowledgement, and only when the job's result carried a
    /// non-blank warning, which today comes from partial routing.
    /// </summary>
    public event EventHandler<PrintJobWarningEventArgs>? PrintJobWarning;

    public PrintJobProcessorService(
        ILocalDatabase localDatabase,
        IPrintJobsApiClient printJobsApiClient,
        IPosPrintingService printingService)
    {
        _localDatabase = localDatabase;
        _printJobsApiClient = printJobsApiClient;
        _printingService = printingService;
    }

    /// <summary>
    /// Returns a one-line status for the caller, such as "Print jobs complete. Printed 2, failed
    /// 1." A failing job does not stop the loop, but a missing session or a fetch error throws out
    /// of the whole run.
    /// </summary>
    public async Task<string> CheckAndPrintPendingJobsAsync(CancellationToken cancellationToken = default)
    {
        // The same access token is used for the fetch, every acknowledgement and every fail call.
        // Without a stored session, nothing is fetched.
        UserSession? session = await _localDatabase.GetSessionAsync(cancellationToken)
            ?? throw new InvalidOperationException("No logged-in POS Express session was found.");

        IReadOnlyList<PrintJobDto> jobs = await _printJobsApiClient.GetPendingPrintJobsAsync(session.AccessToken, cancellationToken);
        System.Diagnostics.Debug.WriteLine($"BelreVia print jobs fetch count={jobs.Count}");
        System.Diagnostics.Debug.WriteLine($"BelreVia pending job count={jobs.Count}");

        // An empty fetch returns a distinct message, so the caller can tell "nothing to do" apart
        // from "complete with zero printed".
        if (jobs.Count == 0)
        {
            return "No pending print jobs.";
        }

        int printedCount = 0;
        int failedCount = 0;
        List<string> printedRefs = [];
        List<string> failedRefs = [];

        // Jobs are processed one at a time in the order the API returned them, each awaited in
        // full before the next starts.
        foreach (PrintJobDto job in jobs)
        {
            Debug.WriteLine($"BelreVia print job start id={job.JobId} ref={job.OrderRef} scope={job.PrintScope} type={job.JobType} revision={job.RevisionNumber}");
            Debug.WriteLine("BelreVia print job detail " + BuildJobSummary(job));
            try
            {
                PrintJobProcessResult processResult = await PrintJobAsync(job, cancellationToken);
                // A job counts as printed only when at least one result succeeded and none failed.
                // For example, two routed tickets with one failure make the whole job fail even
                // though one printer printed, and an empty result list fails as well.
                List<PrintResult> failures = processResult.Results.Where(result => !result.Succeeded).ToList();
                bool printed = processResult.Results.Any(result => result.Succeeded);
                string summary = string.Join("; ", processResult.Results.Select(result => result.Message));
                Debug.WriteLine($"BelreVia print job result id={job.JobId} ref={job.OrderRef} results={summary}");
                if (failures.Count > 0 || !printed)
                {
                    // Throwing here sends a job that printed badly into the same catch block as
                    // exceptions from printing. The first failed result's message becomes the
                    // reason sent to the fail endpoint.
                    throw new InvalidOperationException(failures.FirstOrDefault()?.Message ?? "Print job did not produce a printable result.");
                }

                Debug.WriteLine("BelreVia print succeeded " + BuildJobSummary(job));
                // The warning is passed along with the acknowledgement, as an empty string when
                // there is none. If this call throws, the job is counted and reported as failed
                // even though its tickets printed.
                PrintJobMutationResponse ack = await _printJobsApiClient.AckPrintJobAsync(job.JobId, session.AccessToken, cancellationToken, processResult.WarningMessage);
                Debug.WriteLine($"BelreVia ack succeeded id={job.JobId} ref={job.OrderRef} accepted={ack.Accepted} status={ack.Status} message={ack.Message}");
                if (!string.IsNullOrWhiteSpace(processResult.WarningMessage))
                {
                    OnPrintJobWarning(job, processResult.WarningMessage);
                }
                printedCount++;
                printedRefs.Add(JobRef(job));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                failedCount++;
                failedRefs.Add(JobRef(job));
                Debug.WriteLine($"BelreVia print failed with full exception {BuildJobSummary(job)}{Environment.NewLine}{ex}");

                try
                {
                    // The exception message is the failure reason sent to the API. For routing
                    // failures, this is the multi-line text from BuildFriendlyRoutingError.
                    PrintJobMutationResponse failure = await _printJobsApiClient.FailPrintJobAsync(
                        job.JobId,
                        ex.Message,
                        session.AccessToken,
                        cancellationToken);
                    Debug.WriteLine($"BelreVia fail endpoint response id={job.JobId} ref={job.OrderRef} accepted={failure.Accepted} status={failure.Status} message={failure.Message}");
                    OnPrintJobFailed(job, ex, failAckException: null, failEndpointMessage: failure.Message);
                }
                catch (Exception failAckException)
                {
                    Debug.WriteLine($"BelreVia fail endpoint also failed {BuildJobSummary(job)}{Environment.NewLine}Original error:{Environment.NewLine}{ex}{Environment.NewLine}Fail endpoint error:{Environment.NewLine}{failAckException}");
                    OnPrintJobFailed(job, ex, failAckException, failEndpointMessage: null);
                }
            }
        }

        Debug.WriteLine("BelreVia print jobs printed job refs: " + (printedRefs.Count == 0 ? "(none)" : string.Join(", ", printedRefs)));
        Debug.WriteLine("BelreVia print jobs failed job refs: " + (failedRefs.Count == 0 ? "(none)" : string.Join(", ", failedRefs)));

        return $"Print jobs complete. Printed {printedCount}, failed {failedCount}.";
    }

    /// <summary>
    /// Chooses the printing path for one job. Update and cancel jobs branch off before any line
    /// merging; every other job type, including a blank one, is printed as a whole order.
    /// </summary>
    private async Task<PrintJobProcessResult> PrintJobAsync(PrintJobDto job, CancellationToken cancellationToken)
    {
        if (IsUpdateOrCancelJob(job))
        {
            return await PrintRoutedDeltaOrCancelJobAsync(job, cancellationToken);
        }

        PosPrintOrder order = ToPrintOrder(job);
        // Lines are merged before the empty check, so the check runs on merged lines. The order
        // note that ToPrintOrder folds into the first line keeps that line from merging with
        // otherwise identical later ones.
        order.Lines = AggregatePrintLines(order.Lines);
        if (order.Lines.Count == 0)
        {
            throw new InvalidOperationException("Print job payload has no ticket lines.");
        }

        // Scope and ticket type are compared trimmed and in lower case, and scope "all" also
        // counts as kitchen. For example, scope "Receipt" with a blank ticket type builds no
        // routed tickets and goes straight to the default-printer kitchen ticket below.
        string scope = (job.PrintScope ?? string.Empty).Trim().ToLowerInvariant();
        string ticketType = (job.TicketType ?? string.Empty).Trim().ToLowerInvariant();
        bool isKitchenOrPreparationJob = scope is "kitchen" or "preparation" or "all"
            || ticketType is "kitchen" or "preparation";
        IReadOnlyList<RoutedPrintTicket> routedTickets = isKitchenOrPreparationJob
            ? _printingService.BuildRoutedTickets(order)
            : Array.Empty<RoutedPrintTicket>();

        // Strict routing applies only to kitchen or preparation jobs whose lines carry route
        // metadata and that do not allow fallback. If no line matched any route, the job fails.
        // If some lines matched, only the routed tickets print, and the unmatched items are
        // reported as a warning rather than silently sent to the default printer.
        if (isKitchenOrPreparationJob && HasRouteMetadata(order.Lines) && !job.AllowRoutingFallback)
        {
            // Matching uses SamePrintLine, which includes quantity. A routed ticket line must
            // therefore carry the same merged quantity as the order line to count as matched.
            IReadOnlyList<PosPrintLine> unmatchedLines = FindUnmatchedLines(order.Lines, routedTickets);
            if (unmatchedLines.Any() && !routedTickets.Any())
            {
                throw new InvalidOperationException(BuildFriendlyRoutingError(job, unmatchedLines));
            }
            if (unmatchedLines.Any())
            {
                string warning = BuildFriendlyRoutingError(job, unmatchedLines);
                Debug.WriteLine("BelreVia print job partial routing warning " + BuildJobSummary(job) + Environment.NewLine + warning);
                // The partial case hands the whole order to PrintRoutedTicketsAsync. The unmatched
                // lines appear only in the warning, not on any printed ticket.
                IReadOnlyList<PrintResult> routedResults = await _printingService.PrintRoutedTicketsAsync(order, cancellationToken);
                return new PrintJobProcessResult(routedResults, warning);
            }
        }

        // Reached when strict routing does not apply or when every line matched. Any routed ticket
        // at all means routed printing rather than the default printer.
        if (routedTickets.Any())
        {
            Debug.WriteLine("BelreVia print started routed " + BuildJobSummary(job)
                + " printers=" + string.Join(", ", routedTickets.Select(ticket => ticket.PrinterName)));
            return new PrintJobProcessResult(await _printingService.PrintRoutedTicketsAsync(order, cancellationToken));
        }

        // Only one ticket prints here, on the printer named in the printing service settings, so
        // the result list has exactly one entry.
        Debug.WriteLine(
            $"Print job routing fallback used: no matching route metadata. {BuildJobSummary(job)} metadata={HasRouteMetadata(order.Lines)} allowFallback={job.AllowRoutingFallback} printer={_printingService.Settings.PrinterName}");
        PrintResult result = await _printingService.PrintKitchenTicketAsync(order, cancellationToken);
        return new PrintJobProcessResult([result]);
    }

    /// <summary>
    /// The comparison trims and ignores case, so " Update " counts. A null or any other job type
    /// takes the whole-order path.
    /// </summary>
    private static bool IsUpdateOrCancelJob(PrintJobDto job)
    {
        return (job.JobType ?? string.Empty).Trim().ToLowerInvariant() is "update" or "cancel";
    }

    /// <summary>
    /// Builds delta items, merges them and routes them like PrintJobAsync does. Strict routing here
    /// applies whatever the scope or ticket type. Cancel jobs list every job line under "CANCELLED
    /// LINES" and ignore the delta; update jobs read the delta arrays.
    /// </summary>
    private async Task<PrintJobProcessResult> PrintRoutedDeltaOrCancelJobAsync(PrintJobDto job, CancellationToken cancellationToken)
    {
        string jobType = (job.JobType ?? string.Empty).Trim().ToLowerInvariant();
        List<DeltaPrintItem> items = jobType == "cancel"
            ? job.Lines.Select(line => new DeltaPrintItem("CANCELLED LINES", ToPrintLine(line))).ToList()
            : BuildDeltaPrintItems(job).ToList();

        Debug.WriteLine($"BelreVia print job delta counts id={job.JobId} ref={job.OrderRef} revision={job.RevisionNumber} {BuildDeltaCounts(job)}");
        Debug.WriteLine($"BelreVia print job route metadata detected id={job.JobId} ref={job.OrderRef} metadata={HasRouteMetadata(items.Select(x => x.Line))} lineCount={items.Count}");

        // No items means an update whose delta has no line changes, or a cancel job without lines.
        // A single context item is then printed on the default printer with no routing at all.
        if (items.Count == 0)
        {
            Debug.WriteLine($"BelreVia print job context-only update using default printer id={job.JobId} ref={job.OrderRef} printer={_printingService.Settings.PrinterName}");
            PrintResult contextResult = await _printingService.PrintPreparationDeltaTicketAsync(
                BuildDeltaTicket(job, "KITCHEN TICKET", [BuildContextOnlyItem(job)]),
                _printingService.Settings.PrinterName,
                cancellationToken);
            return new PrintJobProcessResult([contextResult]);
        }

        // Replacing Lines discards the job lines that ToPrintOrder built, so routing sees only the
        // merged delta lines. The order note still reaches the ticket through OrderNote.
        PosPrintOrder baseOrder = ToPrintOrder(job);
        items = AggregateDeltaItems(items).ToList();
        baseOrder.Lines = items.Select(x => x.Line).ToList();
        IReadOnlyList<RoutedPrintTicket> routedTickets = _printingService.BuildRoutedTickets(baseOrder);
        if (HasRouteMetadata(items.Select(x => x.Line)) && !job.AllowRoutingFallback)
        {
            IReadOnlyList<DeltaPrintItem> unmatchedItems = FindUnmatchedItems(items, routedTickets);
            if (unmatchedItems.Any() && !routedTickets.Any())
            {
                throw new InvalidOperationException(BuildFriendlyRoutingError(
                    job,
                    unmatchedItems.Select(x => x.Line),
                    unmatchedItems.Select(x => x.Section)));
            }
            if (unmatchedItems.Any())
            {
                string warning = BuildFriendlyRoutingError(job, unmatchedItems.Select(x => x.Line), unmatchedItems.Select(x => x.Section));
                Debug.WriteLine("BelreVia print job partial routing warning " + BuildJobSummary(job) + Environment.NewLine + warning);
                // Only the matched items print, one delta ticket per routed destination. The
                // unmatched items are named only in the returned warning.
                IReadOnlyList<PrintResult> partialResults = await PrintRoutedDeltaTicketsAsync(job, items, routedTickets, cancellationToken);
                return new PrintJobProcessResult(partialResults, warning);
            }
        }

        if (routedTickets.Any())
        {
            Debug.WriteLine($"BelreVia print job matched printer routes id={job.JobId} ref={job.OrderRef} printers={string.Join(", ", routedTickets.Select(x => x.PrinterName))}");
            IReadOnlyList<PrintResult> results = await PrintRoutedDeltaTicketsAsync(job, items, routedTickets, cancellationToken);
            Debug.WriteLine($"BelreVia print job printed printer names id={job.JobId} ref={job.OrderRef} printers={string.Join(", ", routedTickets.Select(x => x.PrinterName))} fallbackUsed=false");
            return new PrintJobProcessResult(results);
        }

        Debug.WriteLine(
            $"Print job routing fallback used: no matching route metadata. {BuildJobSummary(job)} metadata={HasRouteMetadata(items.Select(x => x.Line))} allowFallback={job.AllowRoutingFallback} printer={_printingService.Settings.PrinterName}");
        // All merged items go on one ticket, under the destination name "KITCHEN TICKET", to the
        // default printer.
        PrintResult fallbackResult = await _printingService.PrintPreparationDeltaTicketAsync(
            BuildDeltaTicket(job, "KITCHEN TICKET", items),
            _printingService.Settings.PrinterName,
            cancellationToken);
        return new PrintJobProcessResult([fallbackResult]);
    }

    /// <summary>
    /// For each routed ticket, picks the items whose line equals one of that ticket's lines by
    /// SamePrintLine. An item matching lines on several tickets prints on each of them. Tickets
    /// with no matching item are skipped, so the result list can be shorter than the ticket list,
    /// or empty; the caller treats an empty list as not printed.
    /// </summary>
    private async Task<IReadOnlyList<PrintResult>> PrintRoutedDeltaTicketsAsync(
        PrintJobDto job,
        IReadOnlyList<DeltaPrintItem> items,
        IReadOnlyList<RoutedPrintTicket> routedTickets,
        CancellationToken cancellationToken)
    {
        List<PrintResult> results = [];

        foreach (RoutedPrintTicket ticket in routedTickets)
        {
            List<DeltaPrintItem> routedItems = items.Where(item => ticket.Lines.Any(line => SamePrintLine(line, item.Line))).ToList();
            if (routedItems.Count == 0)
            {
                continue;
            }

            PrintResult result = await _printingService.PrintPreparationDeltaTicketAsync(
                BuildDeltaTicket(job, ticket.DestinationName, routedItems),
                ticket.PrinterName,
                cancellationToken);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Joins the formatted changedContext entries with " | ". For example,
    /// {"field":"phone","old":"","new":"555"} gives "phone: - -&gt; 555". If no entry yields text,
    /// the job notes are used, then the literal "Context update". The section "CONTEXT CHANGED"
    /// maps to an order note change.
    /// </summary>
    private static DeltaPrintItem BuildContextOnlyItem(PrintJobDto job)
    {
        string contextText = string.Join(" | ", ReadDeltaObjects(job.Delta, "changedContext").Select(FormatContextChange).Where(value => !string.IsNullOrWhiteSpace(value)));
        if (string.IsNullOrWhiteSpace(contextText))
        {
            contextText = string.IsNullOrWhiteSpace(job.Notes) ? "Context update" : job.Notes;
        }

        return new DeltaPrintItem(
            "CONTEXT CHANGED",
            new PosPrintLine
            {
                LineId = "context-update",
                ProductName = "Context update",
                Quantity = 1,
                LineNote = contextText
            });
    }

    /// <summary>
    /// PrinterName stays empty because the printer is passed separately to
    /// PrintPreparationDeltaTicketAsync. The order's lines are replaced by the routed items' lines,
    /// so each ticket shows only its own items. The void flag compares the job type
    /// case-insensitively without trimming.
    /// </summary>
    private static PreparationDeltaPrintTicket BuildDeltaTicket(
        PrintJobDto job,
        string destinationName,
        IReadOnlyList<DeltaPrintItem> routedItems)
    {
        bool isCancel = string.Equals(job.JobType, "cancel", StringComparison.OrdinalIgnoreCase);
        PosPrintOrder order = ToPrintOrder(job);
        order.Lines = routedItems.Select(item => item.Line).ToList();
        return new PreparationDeltaPrintTicket
        {
            DestinationName = destinationName,
            PrinterName = string.Empty,
            Order = order,
            IsOrderVoid = isCancel,
            VoidReason = job.CancellationReason,
            VoidingUser = "Odoo Call Center",
            Lines = routedItems.Select(item => ToPreparationDeltaLine(item, isCancel)).ToList()
        };
    }

    private static PreparationDeltaPrintLine ToPreparationDeltaLine(DeltaPrintItem item, bool isCancel)
    {
        // The section text set in BuildDeltaPrintItems decides the delta type. A cancel job marks
        // every line as Void whatever its section, and any unknown section counts as New.
        PreparationDeltaType deltaType = isCancel || item.Section == "VOID / REMOVED"
            ? PreparationDeltaType.Void
            : item.Section == "QTY INCREASED"
                ? PreparationDeltaType.Add
                : item.Section == "QTY DECREASED"
                    ? PreparationDeltaType.QuantityChange
                    : item.Section == "LINE NOTE CHANGED"
                        ? PreparationDeltaType.NoteModifierChange
                        : item.Section == "CONTEXT CHANGED"
                            ? PreparationDeltaType.OrderNoteChange
                            : PreparationDeltaType.New;
        // For example, an increased line with changed quantity 2 gives +2, a decreased one with 3
        // gives -3, a voided line of 1 gives -1, and note or context changes give 0.
        decimal changedQuantity = deltaType switch
        {
            PreparationDeltaType.Void or PreparationDeltaType.QuantityChange => -Math.Abs(item.Line.Quantity),
            PreparationDeltaType.NoteModifierChange or PreparationDeltaType.OrderNoteChange => 0,
            _ => Math.Abs(item.Line.Quantity)
        };

        // For instance, an increase from 2 to 5 has a line quantity of 3 and carries 2 and 5 as
        // previous and new. A void keeps the line quantity as previous and 0 as new; a new line
        // has previous 0.
        bool isQuantityChange = deltaType is PreparationDeltaType.Add or PreparationDeltaType.QuantityChange;
        return new PreparationDeltaPrintLine
        {
            DeltaType = deltaType,
            Line = item.Line,
            // Increases and decreases carry their own before and after quantities, since the line
            // quantity holds only the change.
            PreviousQuantity = deltaType == PreparationDeltaType.New ? 0 : isQuantityChange ? item.PreviousQuantity : item.Line.Quantity,
            NewQuantity = isQuantityChange ? item.NewQuantity : deltaType == PreparationDeltaType.Void ? 0 : item.Line.Quantity,
            ChangedQuantity = changedQuantity,
            PreviousLineNote = deltaType == PreparationDeltaType.NoteModifierChange ? item.Line.LineNote : string.Empty,
            PreviousOrderNote = deltaType == PreparationDeltaType.OrderNoteChange ? item.Line.LineNote : string.Empty,
            PreferredDestinations = item.Line.PreparationPrintDestinations
        };
    }

    /// <summary>
    /// Yields lazily in a fixed section order: added, removed, increased, decreased, then note
    /// changes. changedContext is not read here, so an update that changes only context yields
    /// nothing and takes the context-only path.
    /// </summary>
    private static IEnumerable<DeltaPrintItem> BuildDeltaPrintItems(PrintJobDto job)
    {
        foreach (JsonElement line in ReadDeltaLines(job.Delta, "addedLines"))
        {
            yield return new DeltaPrintItem("ADDED", ToPrintLine(line, "added"));
        }

        foreach (JsonElement line in ReadDeltaLines(job.Delta, "removedLines"))
        {
            yield return new DeltaPrintItem("VOID / REMOVED", ToPrintLine(line, "removed"));
        }

        foreach (JsonElement line in ReadDeltaLines(job.Delta, "increasedLines"))
        {
            // Increased and decreased lines use changedQty as their line quantity. They also keep
            // previousQty and qty (or quantity) for the ticket's before and after values.
            yield return new DeltaPrintItem("QTY INCREASED", ToPrintLine(line, "increased", useChangedQuantity: true), ReadDecimal(line, "previousQty"), ReadDecimal(line, "qty", "quantity"));
        }

        foreach (JsonElement line in ReadDeltaLines(job.Delta, "decreasedLines"))
        {
            yield return new DeltaPrintItem("QTY DECREASED", ToPrintLine(line, "decreased", useChangedQuantity: true), ReadDecimal(line, "previousQty"), ReadDecimal(line, "qty", "quantity"));
        }

        foreach (JsonElement line in ReadDeltaLines(job.Delta, "changedLineNotes"))
        {
            yield return new DeltaPrintItem("LINE NOTE CHANGED", ToPrintLine(line, "note"));
        }
    }

    private static IEnumerable<JsonElement> ReadDeltaLines(JsonElement delta, string propertyName)
    {
        return ReadDeltaObjects(delta, propertyName);
    }

    /// <summary>
    /// A delta that is not an object, a missing property or a non-array value all give an empty
    /// sequence. Callers can therefore iterate and count without checks.
    /// </summary>
    private static IEnumerable<JsonElement> ReadDeltaObjects(JsonElement delta, string propertyName)
    {
        if (delta.ValueKind != JsonValueKind.Object
            || !delta.TryGetProperty(propertyName, out JsonElement lines)
            || lines.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<JsonElement>();
        }

        return lines.EnumerateArray().ToList();
    }

    /// <summary>
    /// Missing parts get placeholders: a blank field becomes "Context", and blank old or new values
    /// become "-".
    /// </summary>
    private static string FormatContextChange(JsonElement change)
    {
        string field = ReadString(change, "field");
        string oldValue = ReadString(change, "old");
        string newValue = ReadString(change, "new");
        return $"{Normalize(field, "Context")}: {Normalize(oldValue, "-")} -> {Normalize(newValue, "-")}";
    }

    /// <summary>
    /// Builds the order header shared by every path. The combined note starts with the job type in
    /// upper case and the revision, then adds notes and any cancellation reason. For example, type
    /// "update", revision 3 and notes "Ring bell" give "UPDATE - Revision 3 | Ring bell". Cashier,
    /// origin and fallback business name are fixed strings.
    /// </summary>
    private static PosPrintOrder ToPrintOrder(PrintJobDto job)
    {
        string revisionText = string.IsNullOrWhiteSpace(job.JobType)
            ? $"Revision {job.RevisionNumber}"
            : $"{job.JobType.ToUpperInvariant()} - Revision {job.RevisionNumber}";
        string combinedOrderNote = string.IsNullOrWhiteSpace(job.Notes)
            ? revisionText
            : revisionText + " | " + job.Notes;
        if (!string.IsNullOrWhiteSpace(job.CancellationReason))
        {
            combinedOrderNote += " | Cancellation reason: " + job.CancellationReason;
        }

        List<PosPrintLine> lines = job.Lines.Select(ToPrintLine).ToList();
        // Only the first line gets the combined note in front of its own note. With no lines, the
        // note lives only in OrderNote.
        if (lines.Count > 0)
        {
            lines[0].LineNote = string.IsNullOrWhiteSpace(lines[0].LineNote)
                ? combinedOrderNote
                : combinedOrderNote + " | " + lines[0].LineNote;
        }

        return new PosPrintOrder
        {
            OrderId = "print-job-" + job.JobId,
            OrderNumber = string.IsNullOrWhiteSpace(job.OrderRef) ? job.Name : job.OrderRef,
            BusinessName = string.IsNullOrWhiteSpace(job.Branch) ? "POS Express" : job.Branch,
            CashierName = "Odoo Call Center",
            OriginCode = "CALL_CENTER",
            OriginLabel = "Call Center",
            OrderTypeName = string.IsNullOrWhiteSpace(job.FulfillmentType) ? "Call Center" : job.FulfillmentType.ToUpperInvariant(),
            CustomerName = job.CustomerName,
            CustomerPhone = job.CustomerPhone,
            CustomerMobile = string.Empty,
            CustomerAddress = job.CustomerAddress,
            CustomerNote = job.Notes,
            DeliveryShippingTime = Normalize(job.DeliveryShippingTime, string.Empty),
            DeliveryAgentName = job.DeliveryAgentName,
            DeliveryAgentPhone = job.DeliveryAgentPhone,
            OrderNote = combinedOrderNote,
            CreatedAt = ParseOrderTime(job.OrderTime) ?? DateTime.Now,
            Subtotal = job.AmountUntaxed,
            Taxes = job.AmountTax,
            DeliveryFee = job.DeliveryFee,
            Total = job.AmountTotal,
            Lines = lines
        };
    }

    /// <summary>
    /// Returns local time or null, never throwing. Text without an offset is taken as UTC by both
    /// attempts. The exact formats are a second try for space- or T-separated timestamps with six
    /// fractional digits.
    /// </summary>
    private static DateTime? ParseOrderTime(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        string trimmed = rawValue.Trim();
        if (DateTimeOffset.TryParse(
                trimmed,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsedOffset))
        {
            return parsedOffset.LocalDateTime;
        }

        string[] formats =
        [
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.ffffff",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.ffffff"
        ];

        if (DateTime.TryParseExact(
                trimmed,
                formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTime parsedUtc))
        {
            return parsedUtc.ToLocalTime();
        }

        Debug.WriteLine("BelreVia print job orderTime parse skipped raw=" + rawValue);
        return null;
    }

    /// <summary>
    /// Formats with at most two decimals in the current culture, so 2.50 prints as 2.5 where the
    /// separator is a point.
    /// </summary>
    private static string Quantity(decimal value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static string Normalize(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// The first listed property that holds a string, number or boolean wins. Nulls, objects and
    /// arrays fall through to the next name; for example, {"lineKey":null,"id":7} gives "7".
    /// Returns empty when nothing matches.
    /// </summary>
    private static string ReadString(JsonElement element, params string[] propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (string propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }
            if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                return value.ToString();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with invariant culture. It returns 0 when
    /// nothing parses, so a missing value and a real zero look the same to callers.
    /// </summary>
    private static decimal ReadDecimal(JsonElement element, params string[] propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        foreach (string propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                continue;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number))
            {
                return number;
            }
            if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal parsed))
            {
                return parsed;
            }
        }

        return 0;
    }

    /// <summary>
    /// LineId is prefixed with the section key, such as "increased:42", so the same source line in
    /// two sections stays distinct through merging and matching. A zero, negative or missing chosen
    /// quantity falls back to qty. A non-blank previous note turns the note into "Was: old | Now:
    /// new".
    /// </summary>
    private static PosPrintLine ToPrintLine(JsonElement line, string sectionKey, bool useChangedQuantity = false, bool usePreviousQuantity = false)
    {
        string lineId = ReadString(line, "lineKey", "lineId", "id");
        string note = ReadString(line, "note", "lineNote");
        string previousNote = ReadString(line, "previousNote");
        decimal quantity = useChangedQuantity
            ? ReadDecimal(line, "changedQty")
            : usePreviousQuantity
                ? ReadDecimal(line, "previousQty")
                : ReadDecimal(line, "qty", "quantity");
        if (quantity <= 0)
        {
            quantity = ReadDecimal(line, "qty", "quantity");
        }
        if (!string.IsNullOrWhiteSpace(previousNote))
        {
            note = "Was: " + previousNote + " | Now: " + note;
        }
        return new PosPrintLine
        {
            LineId = sectionKey + ":" + lineId,
            ProductId = ReadString(line, "productId", "productExternalId"),
            ProductName = ReadString(line, "productName", "name"),
            CategoryId = ReadString(line, "categoryId", "categoryExternalId", "posCategoryId", "posCategoryExternalId"),
            CategoryName = ReadString(line, "categoryName", "posCategoryName"),
            ComboDetailsText = ReadString(line, "comboDetailsText", "combo_details_text"),
            ComboDetailsKitchenText = ReadString(line, "comboDetailsKitchenText", "combo_details_kitchen_text"),
            LineNote = note,
            Quantity = quantity,
            UnitPrice = ReadDecimal(line, "priceUnit", "unitPrice"),
            LineTotal = ReadDecimal(line, "total", "lineTotal", "subtotal")
        };
    }

    /// <summary>
    /// Hints without a printer name are dropped, and null hints give an empty destination list. A
    /// line total of exactly zero falls back to the subtotal.
    /// </summary>
    private static PosPrintLine ToPrintLine(PrintJobLineDto line)
    {
        return new PosPrintLine
        {
            LineId = line.LineId,
            ProductId = line.ProductId,
            ProductName = line.ProductName,
            CategoryId = line.CategoryId,
            CategoryName = line.CategoryName,
            ComboDetailsText = line.ComboDetailsText,
            ComboDetailsKitchenText = line.ComboDetailsKitchenText,
            LineNote = line.LineNote,
            PreparationPrintDestinations = line.PrinterHints?
                .Where(hint => !string.IsNullOrWhiteSpace(hint.PrinterName))
                .Select(hint => new PreparationPrintDestination
                {
                    Id = hint.Id,
                    DestinationName = hint.DestinationName,
                    PrinterName = hint.PrinterName
                })
                .ToList() ?? [],
            Quantity = line.Qty,
            UnitPrice = line.PriceUnit,
            LineTotal = line.Total == 0 ? line.Subtotal : line.Total
        };
    }

    /// <summary>
    /// One line with a product id, category id or name, or a named destination printer is enough
    /// for the whole set to count as routable. This is what turns on strict routing in both paths.
    /// </summary>
    private static bool HasRouteMetadata(IEnumerable<PosPrintLine> lines)
    {
        return lines.Any(line =>
            !string.IsNullOrWhiteSpace(line.ProductId)
            || !string.IsNullOrWhiteSpace(line.CategoryId)
            || !string.IsNullOrWhiteSpace(line.CategoryName)
            || line.PreparationPrintDestinations.Any(destination => !string.IsNullOrWhiteSpace(destination.PrinterName)));
    }

    /// <summary>
    /// Category, note, destinations and prices are ignored, while quantity must be exactly equal.
    /// Merging therefore has to happen before routing for matches to line up.
    /// </summary>
    private static bool SamePrintLine(PosPrintLine left, PosPrintLine right)
    {
        return string.Equals(left.LineId, right.LineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ProductId, right.ProductId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ProductName, right.ProductName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsText, right.ComboDetailsText, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsKitchenText, right.ComboDetailsKitchenText, StringComparison.OrdinalIgnoreCase)
            && left.Quantity == right.Quantity;
    }

    /// <summary>
    /// Groups lines whose product, category, combo text, note and destinations all agree, ignoring
    /// case. Each group keeps the first line's id, note and unit price and sums quantity, discount
    /// and total. For example, the same product twice with quantities 1 and 2 becomes one line of
    /// 3. Groups come out in order of first appearance.
    /// </summary>
    private static IReadOnlyList<PosPrintLine> AggregatePrintLines(IEnumerable<PosPrintLine> lines)
    {
        return lines
            .GroupBy(AggregateLineKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                PosPrintLine first = group.First();
                return new PosPrintLine
                {
                    LineId = first.LineId,
                    ProductId = first.ProductId,
                    ProductName = first.ProductName,
                    CategoryId = first.CategoryId,
                    CategoryName = first.CategoryName,
                    ModifierSummary = first.ModifierSummary,
                    ComboDetailsText = first.ComboDetailsText,
                    ComboDetailsKitchenText = first.ComboDetailsKitchenText,
                    LineNote = first.LineNote,
                    PreparationPrintDestinations = first.PreparationPrintDestinations,
                    Quantity = group.Sum(line => line.Quantity),
                    UnitPrice = first.UnitPrice,
                    DiscountAmount = group.Sum(line => line.DiscountAmount),
                    LineTotal = group.Sum(line => line.LineTotal)
                };
            })
            .ToList();
    }

    /// <summary>
    /// The section is part of the key, so an added and a removed line of the same product stay
    /// separate items. Previous and new quantities are summed with the line quantity; the result is
    /// lazy, and the caller materializes it.
    /// </summary>
    private static IEnumerable<DeltaPrintItem> AggregateDeltaItems(IEnumerable<DeltaPrintItem> items)
    {
        return items
            .GroupBy(item => item.Section + "|" + AggregateLineKey(item.Line), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                DeltaPrintItem first = group.First();
                PosPrintLine aggregatedLine = AggregatePrintLines(group.Select(x => x.Line)).First();
                return new DeltaPrintItem(first.Section, aggregatedLine, group.Sum(x => x.PreviousQuantity), group.Sum(x => x.NewQuantity));
            });
    }

    /// <summary>
    /// Destination entries are sorted before joining, so two lines whose hints differ only in order
    /// still fall in the same group. LineId is not part of the key.
    /// </summary>
    private static string AggregateLineKey(PosPrintLine line)
    {
        string destinationKey = string.Join(
            ",",
            line.PreparationPrintDestinations
                .Select(destination => $"{destination.Id}|{destination.PrinterName}|{destination.DestinationName}")
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

        return string.Join(
            "|",
            line.ProductId,
            line.ProductName,
            line.CategoryId,
            line.CategoryName,
            line.ComboDetailsText,
            line.ComboDetailsKitchenText,
            line.LineNote,
            destinationKey);
    }

    /// <summary>
    /// Flattens every routed ticket's lines and keeps the input lines that equal none of them. With
    /// no routed tickets, every line is unmatched.
    /// </summary>
    private static IReadOnlyList<PosPrintLine> FindUnmatchedLines(IEnumerable<PosPrintLine> lines, IReadOnlyList<RoutedPrintTicket> routedTickets)
    {
        List<PosPrintLine> routedLines = routedTickets.SelectMany(ticket => ticket.Lines).ToList();
        return lines
            .Where(line => !routedLines.Any(routed => SamePrintLine(routed, line)))
            .ToList();
    }

    private static IReadOnlyList<DeltaPrintItem> FindUnmatchedItems(IEnumerable<DeltaPrintItem> items, IReadOnlyList<RoutedPrintTicket> routedTickets)
    {
        List<PosPrintLine> routedLines = routedTickets.SelectMany(ticket => ticket.Lines).ToList();
        return items
            .Where(item => !routedLines.Any(routed => SamePrintLine(routed, item.Line)))
            .ToList();
    }

    /// <summary>
    /// Produces one line for the order (reference, or name when blank), one for the customer, and
    /// one per unmatched item. The same text serves as an exception message for the fail endpoint
    /// or as a warning.
    /// </summary>
    private static string BuildFriendlyRoutingError(PrintJobDto job, IEnumerable<PosPrintLine> unmatchedLines, IEnumerable<string>? sections = null)
    {
        List<PosPrintLine> lines = unmatchedLines.ToList();
        List<string> parts =
        [
            "Order: " + Normalize(job.OrderRef, job.Name),
            "CallCenter Customer: " + Normalize(job.CustomerName, "-")
        ];

        parts.AddRange(lines.Select(line => "Un-configured routing for item: " + Normalize(line.ProductName, "Item")));
        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Counts each delta array for logging only; a missing array counts as 0.
    /// </summary>
    private static string BuildDeltaCounts(PrintJobDto job)
    {
        return string.Join(" ",
            $"added={ReadDeltaObjects(job.Delta, "addedLines").Count()}",
            $"removed={ReadDeltaObjects(job.Delta, "removedLines").Count()}",
            $"increased={ReadDeltaObjects(job.Delta, "increasedLines").Count()}",
            $"decreased={ReadDeltaObjects(job.Delta, "decreasedLines").Count()}",
            $"notes={ReadDeltaObjects(job.Delta, "changedLineNotes").Count()}",
            $"context={ReadDeltaObjects(job.Delta, "changedContext").Count()}");
    }

    /// <summary>
    /// The caller sets exactly one of the fail-call exception and the endpoint message. Both
    /// summaries are built when the event is raised.
    /// </summary>
    private void OnPrintJobFailed(
        PrintJobDto job,
        Exception printException,
        Exception? failAckException,
        string? failEndpointMessage)
    {
        PrintJobFailed?.Invoke(this, new PrintJobFailureEventArgs(
            job,
            printException,
            failAckException,
            failEndpointMessage,
            BuildPayloadSummary(job),
            BuildPrinterSummary(job)));
    }

    private void OnPrintJobWarning(PrintJobDto job, string warningMessage)
    {
        PrintJobWarning?.Invoke(this, new PrintJobWarningEventArgs(job, warningMessage));
    }

    private static string BuildJobSummary(PrintJobDto job)
    {
        return $"jobId={job.JobId} name={job.Name} orderRef={job.OrderRef} jobType={job.JobType} scope={job.PrintScope} revision={job.RevisionNumber}";
    }

    /// <summary>
    /// Uses the order reference, or "name#id" when the reference is blank, for the end-of-run lists
    /// of printed and failed jobs.
    /// </summary>
    private static string JobRef(PrintJobDto job)
    {
        return string.IsNullOrWhiteSpace(job.OrderRef) ? job.Name + "#" + job.JobId : job.OrderRef;
    }

    private static string BuildPayloadSummary(PrintJobDto job)
    {
        return $"orderRef={job.OrderRef}; fulfillment={job.FulfillmentType}; customer={job.CustomerName}; phone={job.CustomerPhone}; address={job.CustomerAddress}; note={job.Notes}; lines={job.Lines.Count}";
    }

    /// <summary>
    /// Lists the distinct hinted printer names across all lines, ignoring case, or the default
    /// printer when no line has one. It reflects the hints, not the printers a job actually
    /// reached.
    /// </summary>
    private string BuildPrinterSummary(PrintJobDto job)
    {
        var hintedPrinters = job.Lines
            .SelectMany(line => line.PrinterHints ?? [])
            .Select(hint => hint.PrinterName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return hintedPrinters.Count == 0
            ? _printingService.Settings.PrinterName
            : string.Join(", ", hintedPrinters);
    }

    /// <summary>
    /// PreviousQuantity and NewQuantity are set only for increased and decreased lines; other
    /// sections keep 0. Merging sums them within a group.
    /// </summary>
    private sealed record DeltaPrintItem(string Section, PosPrintLine Line, decimal PreviousQuantity = 0, decimal NewQuantity = 0);

    /// <summary>
    /// An empty WarningMessage means no warning event is raised after the acknowledgement.
    /// </summary>
    private sealed record PrintJobProcessResult(IReadOnlyList<PrintResult> Results, string WarningMessage = "");
}
