/*
 * Turns point-of-sale orders into print jobs: customer receipts, kitchen tickets, per-station
 * routed tickets, change (delta) and void tickets, table-move notices, plain text jobs and a test
 * print. Most print methods check the current Settings, build content through the renderer and
 * pass a PrintJob to the printer adapter through RenderAndPrintAsync, which turns render
 * exceptions into failed results. Routing goes through the Build methods, which group order lines
 * by printer using product overrides first and category routes second, and through
 * BuildPreparationDeltas, which compares two snapshots of an order line by line. Five
 * case-insensitive in-memory key sets stop the same automatic receipt, routed ticket, delta, void
 * or table notice from printing twice, and a key is released when its print fails so a retry can
 * print.
 */
namespace BelreVia.Desktop.Services.Printing;

public class PosPrintingService : IPosPrintingService
{
    private readonly IPrintSettingsStore _settingsStore;
    private readonly IReceiptRenderer _renderer;
    private readonly IPrinterAdapter _printerAdapter;
    /// <summary>
    /// Holds "&lt;OrderId&gt;:receipt" keys for automatic receipts. Like the four sets below,
    /// entries last for the lifetime of this instance, and only a failed print removes one.
    /// </summary>
    private readonly HashSet<string> _autoPrintedReceiptKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "&lt;OrderId&gt;:route:&lt;destination name&gt;" keys, so each destination gets the
    /// full routed ticket once per order.
    /// </summary>
    private readonly HashSet<string> _routedTicketKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds keys from BuildDeltaIdempotencyKey, so an identical change set replayed for the same
    /// printer is skipped.
    /// </summary>
    private readonly HashSet<string> _routedDeltaTicketKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "&lt;OrderId&gt;:table:&lt;printer&gt;:&lt;old&gt;-&gt;&lt;new&gt;" keys. Moving from
    /// 5 to 7 twice prints once, while moving 5 to 7 and then 7 to 5 prints two notices.
    /// </summary>
    private readonly HashSet<string> _tableChangeTicketKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds keys built in PrintPreparationVoidTicketsAsync from the order, the printer and each
    /// voided line's previous quantity.
    /// </summary>
    private readonly HashSet<string> _voidTicketKeys = new(StringComparer.OrdinalIgnoreCase);

    public PosPrintingService(
        IPrintSettingsStore settingsStore,
        IReceiptRenderer renderer,
        IPrinterAdapter printerAdapter)
    {
        _settingsStore = settingsStore;
        _renderer = renderer;
        _printerAdapter = printerAdapter;
        // Settings are read once here. Later changes in the store are picked up only through
        // SaveSettings.
        Settings = _settingsStore.Load();
    }

    /// <summary>
    /// Every check and every job reads this property when it runs, so after a save the next print
    /// uses the new printer, copies and routes.
    /// </summary>
    public PrintSettings Settings { get; private set; }

    public IReadOnlyList<string> GetAvailablePrinters() => _printerAdapter.GetAvailablePrinters();

    public void SaveSettings(PrintSettings settings)
    {
        // Reloads after saving, so Settings holds what the store returns rather than the caller's
        // instance. The dedupe key sets are not reset.
        _settingsStore.Save(settings);
        Settings = _settingsStore.Load();
    }

    public async Task<PrintResult> PrintReceiptAsync(PosPrintOrder order, bool manual, CancellationToken cancellationToken = default)
    {
        // A null order is checked before the enabled flag, so it reports a failure even when
        // printing is off.
        if (order == null)
            return PrintResult.Failure("Receipt data is missing.");

        if (!Settings.Enabled)
            return PrintResult.SkippedResult("Printing is disabled.");

        // Manual prints ignore AutoPrintAfterSale, and only automatic prints are gated by it.
        if (!manual && !Settings.AutoPrintAfterSale)
            return PrintResult.SkippedResult("Auto-print after sale is disabled.");

        // Dedupe covers automatic prints only. A manual reprint always prints, and a manual print
        // does not block a later auto print. A key is kept for this service instance once its
        // receipt printed; a failed print releases it.
        var key = order.OrderId + ":receipt";
        if (!manual && !_autoPrintedReceiptKeys.Add(key))
            return PrintResult.SkippedResult("Receipt already printed for this sale.");

        // ApplySettings runs inside the render delegate and writes the default business name and
        // footer into the caller's order object. A render exception becomes a failed result, which
        // also releases the key.
        var result = await RenderAndPrintAsync(() => _renderer.RenderReceipt(ApplySettings(order), Settings), "POS receipt " + order.OrderNumber, cancellationToken);
        if (!manual && !result.Succeeded)
            _autoPrintedReceiptKeys.Remove(key);
        return result;
    }

    public Task<PrintResult> PrintKitchenTicketAsync(PosPrintOrder order, CancellationToken cancellationToken = default)
    {
        // This path has no dedupe and no routing: it produces one ticket for Settings.PrinterName.
        if (!Settings.Enabled)
            return Task.FromResult(PrintResult.SkippedResult("Printing is disabled."));

        return RenderAndPrintAsync(() => _renderer.RenderKitchenTicket(ApplySettings(order), Settings), "POS kitchen ticket " + order.OrderNumber, cancellationToken);
    }

    public Task<PrintResult> PrintTextTicketAsync(string content, string jobName, CancellationToken cancellationToken = default)
        => PrintTextTicketAsync(content, jobName, Settings.PrinterName, cancellationToken);

    /// <summary>
    /// Prints ready-made text without the renderer and without dedupe. A blank job name falls back
    /// to a generic name, and a blank printer name falls back to Settings.PrinterName.
    /// </summary>
    public Task<PrintResult> PrintTextTicketAsync(string content, string jobName, string printerName, CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return Task.FromResult(PrintResult.SkippedResult("Printing is disabled."));

        // Empty or whitespace content counts as a failure, not a skip, but only once printing is
        // known to be enabled.
        if (string.IsNullOrWhiteSpace(content))
            return Task.FromResult(PrintResult.Failure("Print ticket content is empty."));

        return _printerAdapter.PrintAsync(
            new PrintJob
            {
                JobName = string.IsNullOrWhiteSpace(jobName) ? "POS Express print job" : jobName,
                Content = content,
                PrinterName = string.IsNullOrWhiteSpace(printerName) ? Settings.PrinterName : printerName,
                Copies = Settings.Copies,
            },
            cancellationToken);
    }

    /// <summary>
    /// Prints the first full ticket for each preparation destination of an order. A null order, or
    /// one whose lines match no route, yields a single skipped result rather than an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PrintResult>> PrintRoutedTicketsAsync(
        PosPrintOrder order,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return new[] { PrintResult.SkippedResult("Printing is disabled.") };

        if (!Settings.PreparationRoutingEnabled)
            return new[] { PrintResult.SkippedResult("Preparation routing is disabled.") };

        var tickets = BuildRoutedTickets(order);

        if (tickets.Count == 0)
            return new[] { PrintResult.SkippedResult("No routed ticket lines matched category routes.") };

        var results = new List<PrintResult>();
        foreach (var ticket in tickets)
        {
            // One printed routed ticket per order and destination; a failed print may be sent again.
            // Lines added later to the same order are not printed here, and changes must go
            // through the delta path.
            var idempotencyKey = ticket.Order.OrderId + ":route:" + ticket.DestinationName;
            if (!_routedTicketKeys.Add(idempotencyKey))
            {
                results.Add(PrintResult.SkippedResult("Routed ticket already printed for " + ticket.DestinationName + "."));
                continue;
            }

            // Each ticket goes to its own Windows printer name, not to Settings.PrinterName.
            // Tickets are awaited one after another, so one slow printer delays the rest.
            var result = await RenderAndPrintAsync(
                () => _renderer.RenderRoutedTicket(ticket, Settings),
                "POS routed ticket " + ticket.Order.OrderNumber + " " + ticket.DestinationName,
                ticket.PrinterName,
                cancellationToken);
            if (!result.Succeeded)
                _routedTicketKeys.Remove(idempotencyKey);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Reprints every routed ticket with IsReprint set and no idempotency check. Each call prints
    /// again and leaves _routedTicketKeys untouched.
    /// </summary>
    public async Task<IReadOnlyList<PrintResult>> PrintKitchenReprintTicketsAsync(
        PosPrintOrder order,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return new[] { PrintResult.SkippedResult("Printing is disabled.") };

        if (!Settings.PreparationRoutingEnabled)
            return new[] { PrintResult.SkippedResult("Preparation routing is disabled.") };

        var tickets = BuildRoutedTickets(order).ToList();

        if (tickets.Count == 0)
            return new[] { PrintResult.SkippedResult("No routed preparation lines matched category routes.") };

        var results = new List<PrintResult>();
        foreach (var ticket in tickets)
        {
            // The flag is set on a ticket that BuildRoutedTickets has just created, so it does not
            // carry over into later first prints.
            ticket.IsReprint = true;
            var result = await RenderAndPrintAsync(
                () => _renderer.RenderPreparationTicket(ticket, Settings),
                "POS kitchen reprint " + ticket.Order.OrderNumber + " " + ticket.DestinationName,
                ticket.PrinterName,
                cancellationToken);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Prints only what changed between two snapshots of one order, with one ticket per printer.
    /// previousOrder may be null, in which case every current line with a positive quantity is New.
    /// </summary>
    public async Task<IReadOnlyList<PrintResult>> PrintPreparationDeltaTicketsAsync(
        PosPrintOrder previousOrder,
        PosPrintOrder currentOrder,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return new[] { PrintResult.SkippedResult("Printing is disabled.") };

        if (!Settings.PreparationRoutingEnabled)
            return new[] { PrintResult.SkippedResult("Preparation routing is disabled.") };

        var tickets = BuildRoutedDeltaTickets(previousOrder, currentOrder);

        if (tickets.Count == 0)
            return new[] { PrintResult.SkippedResult("No preparation ticket changes detected.") };

        var results = new List<PrintResult>();
        foreach (var ticket in tickets)
        {
            var idempotencyKey = BuildDeltaIdempotencyKey(ticket);
            // The key is taken before printing and released on failure, so repeating the same call
            // can resend a change that failed.
            if (!_routedDeltaTicketKeys.Add(idempotencyKey))
            {
                results.Add(PrintResult.SkippedResult("Preparation delta already printed for " + ticket.DestinationName + "."));
                continue;
            }

            var result = await RenderAndPrintAsync(
                () => _renderer.RenderPreparationDeltaTicket(ticket, Settings),
                "POS preparation delta " + ticket.Order.OrderNumber + " " + ticket.DestinationName,
                ticket.PrinterName,
                cancellationToken);
            if (!result.Succeeded)
                _routedDeltaTicketKeys.Remove(idempotencyKey);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Cancels everything already sent for an order by diffing the sent snapshot against a copy
    /// with no lines. Each sent line with a positive quantity becomes a Void delta, routed to the
    /// printers recorded on it.
    /// </summary>
    public async Task<IReadOnlyList<PrintResult>> PrintPreparationVoidTicketsAsync(
        PosPrintOrder sentPreparationOrder,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return new[] { PrintResult.SkippedResult("Printing is disabled.") };

        if (!Settings.PreparationRoutingEnabled)
            return new[] { PrintResult.SkippedResult("Preparation routing is disabled.") };

        // Checked before cloning, because CloneOrderForVoid reads the source's fields and lines.
        if (sentPreparationOrder == null || sentPreparationOrder.Lines.Count == 0)
            return new[] { PrintResult.SkippedResult("No sent preparation lines to cancel.") };

        // The copy keeps OrderNote, so the diff produces no order-note change. It also keeps the
        // order identity that ends up in ticket.Order and in the keys.
        var emptyOrder = CloneOrderForVoid(sentPreparationOrder);
        // Select mutates and returns each ticket, and ToList makes that run exactly once before
        // the count check.
        var tickets = BuildRoutedDeltaTickets(sentPreparationOrder, emptyOrder)
            .Select(ticket =>
            {
                ticket.IsOrderVoid = true;
                ticket.VoidReason = sentPreparationOrder.VoidReason;
                ticket.VoidingUser = sentPreparationOrder.VoidingUser;
                return ticket;
            })
            .ToList();

        // This can still be empty when every sent line has zero or negative quantity, or when no
        // active printer matches them.
        if (tickets.Count == 0)
            return new[] { PrintResult.SkippedResult("No sent preparation lines to cancel.") };

        var results = new List<PrintResult>();
        foreach (var ticket in tickets)
        {
            // Example: order A, printer Grill, and lines line:7 at 2 and line:9 at 1.5 give
            // "A:void:Grill:line:7:2|line:9:1.5". The 0.#### format drops trailing zeros, so 2.00
            // and 2 produce the same key.
            var idempotencyKey = $"{ticket.Order.OrderId}:void:{ticket.PrinterName}:{string.Join("|", ticket.Lines.Select(line => $"{LineKey(line.Line)}:{line.PreviousQuantity:0.####}"))}";
            if (!_voidTicketKeys.Add(idempotencyKey))
            {
                results.Add(PrintResult.SkippedResult("Preparation void already printed for " + ticket.DestinationName + "."));
                continue;
            }

            var result = await RenderAndPrintAsync(
                () => _renderer.RenderPreparationDeltaTicket(ticket, Settings),
                "POS preparation void " + ticket.Order.OrderNumber + " " + ticket.DestinationName,
                ticket.PrinterName,
                cancellationToken);
            if (!result.Succeeded)
                _voidTicketKeys.Remove(idempotencyKey);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Prints one prebuilt delta or void ticket to the given printer with no idempotency key, so
    /// callers that retry will print again.
    /// </summary>
    public Task<PrintResult> PrintPreparationDeltaTicketAsync(
        PreparationDeltaPrintTicket ticket,
        string printerName,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return Task.FromResult(PrintResult.SkippedResult("Printing is disabled."));

        // Null and empty tickets are failures, but they are checked after the enabled flag, so
        // with printing off they are skipped instead.
        if (ticket == null)
            return Task.FromResult(PrintResult.Failure("Preparation delta ticket is missing."));

        if (ticket.Lines.Count == 0)
            return Task.FromResult(PrintResult.Failure("Preparation delta ticket has no changed lines."));

        return RenderAndPrintAsync(
            () => _renderer.RenderPreparationDeltaTicket(ticket, Settings),
            $"POS preparation {(ticket.IsOrderVoid ? "void" : "delta")} {ticket.Order.OrderNumber} {ticket.DestinationName}",
            printerName,
            cancellationToken);
    }

    /// <summary>
    /// Tells preparation printers that an order moved tables. A move to the same table builds no
    /// tickets, so the caller gets one skipped result.
    /// </summary>
    public async Task<IReadOnlyList<PrintResult>> PrintTableChangeTicketsAsync(
        PosPrintOrder order,
        string? oldTableNumber,
        string? newTableNumber,
        CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return new[] { PrintResult.SkippedResult("Printing is disabled.") };

        if (!Settings.PreparationRoutingEnabled)
            return new[] { PrintResult.SkippedResult("Preparation routing is disabled.") };

        // A null order builds no tickets here, so the key below is never built from it.
        var tickets = BuildTableChangeTickets(order, oldTableNumber, newTableNumber);
        if (tickets.Count == 0)
            return new[] { PrintResult.SkippedResult("No table change printers matched this order.") };

        var results = new List<PrintResult>();
        foreach (var ticket in tickets)
        {
            // Table numbers go into the key untrimmed, while BuildTableChangeTickets compares them
            // trimmed. The set itself ignores case.
            var key = $"{order.OrderId}:table:{ticket.PrinterName}:{oldTableNumber}->{newTableNumber}";
            if (!_tableChangeTicketKeys.Add(key))
            {
                results.Add(PrintResult.SkippedResult("Table change already notified for " + ticket.DestinationName + "."));
                continue;
            }

            var result = await RenderAndPrintAsync(
                () => _renderer.RenderTableChangeTicket(ticket, Settings),
                "POS table change " + order.OrderNumber + " " + ticket.DestinationName,
                ticket.PrinterName,
                cancellationToken);
            if (!result.Succeeded)
                _tableChangeTicketKeys.Remove(key);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Groups order lines into one ticket per printer key, and a line that matches several printers
    /// lands on each of their tickets. Each ticket references the original order object.
    /// </summary>
    public IReadOnlyList<RoutedPrintTicket> BuildRoutedTickets(PosPrintOrder order)
    {
        if (order == null || !Settings.PreparationRoutingEnabled)
            return Array.Empty<RoutedPrintTicket>();

        var printers = Settings.PreparationPrinters
            .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.WindowsPrinterName))
            .ToList();

        var buckets = new Dictionary<string, RoutedPrintTicket>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in order.Lines)
        {
            foreach (var printer in GetMatchingPrinters(printers, line))
            {
                var key = PrinterKey(printer);

                if (!buckets.TryGetValue(key, out var ticket))
                {
                    ticket = new RoutedPrintTicket
                    {
                        DestinationName = printer.Name,
                        PrinterName = printer.WindowsPrinterName,
                        Order = order,
                        Lines = new List<PosPrintLine>()
                    };
                    buckets[key] = ticket;
                }

                // The cast relies on Lines having been created as a List just above.
                var lines = (List<PosPrintLine>)ticket.Lines;
                // Skips a line already on this ticket, when two printer configs share one bucket.
                // Separate lines with equal details keep their own line ids and both print.
                if (!lines.Any(existing => SameLine(existing, line)))
                    lines.Add(line);
            }
        }

        return buckets.Values.ToList();
    }

    /// <summary>
    /// Routes each delta from BuildPreparationDeltas to its printers and groups them into one
    /// ticket per printer key, with Order set to currentOrder. It returns empty when routing is
    /// off, no printer is usable or nothing changed.
    /// </summary>
    public IReadOnlyList<PreparationDeltaPrintTicket> BuildRoutedDeltaTickets(PosPrintOrder previousOrder, PosPrintOrder currentOrder)
    {
        if (currentOrder == null || !Settings.PreparationRoutingEnabled)
            return Array.Empty<PreparationDeltaPrintTicket>();

        var printers = Settings.PreparationPrinters
            .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.WindowsPrinterName))
            .ToList();
        if (printers.Count == 0)
            return Array.Empty<PreparationDeltaPrintTicket>();

        var deltas = BuildPreparationDeltas(previousOrder, currentOrder);
        if (deltas.Count == 0)
            return Array.Empty<PreparationDeltaPrintTicket>();

        var buckets = new Dictionary<string, PreparationDeltaPrintTicket>(StringComparer.OrdinalIgnoreCase);
        var addedLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var delta in deltas)
        {
            foreach (var printer in GetDeltaPrinters(printers, delta, currentOrder))
            {
                var key = PrinterKey(printer);

                // Stops the same delta being added twice to one bucket, which can happen when two
                // configs share a printer key. Quantities use 0.####, so 1.50 and 1.5 compare
                // equal.
                var addedKey = $"{key}|{LineKey(delta.Line)}|{delta.DeltaType}|{delta.PreviousQuantity:0.####}|{delta.NewQuantity:0.####}|{delta.ChangedQuantity:0.####}";
                if (!addedLines.Add(addedKey))
                    continue;

                if (!buckets.TryGetValue(key, out var ticket))
                {
                    ticket = new PreparationDeltaPrintTicket
                    {
                        DestinationName = printer.Name,
                        PrinterName = printer.WindowsPrinterName,
                        Order = currentOrder,
                        Lines = new List<PreparationDeltaPrintLine>()
                    };
                    buckets[key] = ticket;
                }

                ((List<PreparationDeltaPrintLine>)ticket.Lines).Add(delta);
            }
        }

        return buckets.Values.ToList();
    }

    /// <summary>
    /// Builds one notice per printer that the order's lines were recorded as sent to. When no line
    /// carries a destination with a printer name, it uses the printers the lines route to instead.
    /// </summary>
    public IReadOnlyList<TableChangePrintTicket> BuildTableChangeTickets(
        PosPrintOrder order,
        string? oldTableNumber,
        string? newTableNumber)
    {
        if (order == null)
            return Array.Empty<TableChangePrintTicket>();

        // Null and blank both count as empty, and the compare trims and ignores case, so " 12" to
        // "12", or null to "", is not a move.
        if (string.Equals((oldTableNumber ?? string.Empty).Trim(), (newTableNumber ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            return Array.Empty<TableChangePrintTicket>();

        var printers = Settings.PreparationPrinters
            .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.WindowsPrinterName))
            .ToList();
        if (printers.Count == 0)
            return Array.Empty<TableChangePrintTicket>();

        var assignedDestinations = order.Lines
            .SelectMany(line => line.PreparationPrintDestinations)
            .Where(x => !string.IsNullOrWhiteSpace(x.PrinterName))
            .ToList();
        // Recorded destinations take precedence over current routes. Filtering the printer list
        // already gives each printer once, while the route path needs DistinctPrinters because
        // several lines can match one printer.
        var selectedPrinters = assignedDestinations.Count > 0
            ? printers.Where(printer => assignedDestinations.Any(destination => SameDestination(destination, printer))).ToList()
            : DistinctPrinters(order.Lines.SelectMany(line => GetMatchingPrinters(printers, line))).ToList();

        return selectedPrinters
            .Select(printer => new TableChangePrintTicket
            {
                DestinationName = printer.Name,
                PrinterName = printer.WindowsPrinterName,
                Order = order,
                OldTableNumber = oldTableNumber ?? string.Empty,
                NewTableNumber = newTableNumber ?? string.Empty
            })
            .ToList();
    }

    /// <summary>
    /// Compares two order snapshots by LineKey. Current lines yield New, Add, QuantityChange or
    /// NoteModifierChange; a trimmed, case-insensitive difference in the order note then adds one
    /// OrderNoteChange; finally each previous line that has disappeared yields Void. Each line gets
    /// one type only, and a quantity change takes priority over a detail change.
    /// </summary>
    public static IReadOnlyList<PreparationDeltaPrintLine> BuildPreparationDeltas(
        PosPrintOrder previousOrder,
        PosPrintOrder currentOrder)
    {
        if (currentOrder == null)
            return Array.Empty<PreparationDeltaPrintLine>();

        // Lines with zero or negative quantity are dropped on both sides, so a line reduced to 0
        // shows as Void. Lines sharing a key merge into one line with the summed quantity and the
        // first line's details.
        var previous = (previousOrder?.Lines ?? Array.Empty<PosPrintLine>())
            .Where(line => line.Quantity > 0)
            .GroupBy(LineKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, MergeLines, StringComparer.OrdinalIgnoreCase);

        var current = currentOrder.Lines
            .Where(line => line.Quantity > 0)
            .GroupBy(LineKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, MergeLines, StringComparer.OrdinalIgnoreCase);

        var results = new List<PreparationDeltaPrintLine>();
        foreach (var item in current)
        {
            if (!previous.TryGetValue(item.Key, out var previousLine))
            {
                results.Add(new PreparationDeltaPrintLine
                {
                    DeltaType = PreparationDeltaType.New,
                    Line = CloneLine(item.Value, item.Value.Quantity),
                    PreviousQuantity = 0,
                    NewQuantity = item.Value.Quantity,
                    ChangedQuantity = item.Value.Quantity,
                });
                continue;
            }

            // Example: previous 2 and current 5 give Add with a printed quantity of 3. Current 1
            // gives QuantityChange with ChangedQuantity -1 and a printed quantity of 1. Line
            // carries the new details and the Previous fields carry the old ones.
            var quantityDelta = item.Value.Quantity - previousLine.Quantity;
            if (quantityDelta > 0)
            {
                results.Add(new PreparationDeltaPrintLine
                {
                    DeltaType = PreparationDeltaType.Add,
                    Line = CloneLine(item.Value, quantityDelta),
                    PreviousQuantity = previousLine.Quantity,
                    NewQuantity = item.Value.Quantity,
                    ChangedQuantity = quantityDelta,
                    PreviousModifierSummary = previousLine.ModifierSummary,
                    PreviousLineNote = previousLine.LineNote,
                    PreferredDestinations = previousLine.PreparationPrintDestinations,
                });
            }
            else if (quantityDelta < 0)
            {
                results.Add(new PreparationDeltaPrintLine
                {
                    DeltaType = PreparationDeltaType.QuantityChange,
                    Line = CloneLine(item.Value, Math.Abs(quantityDelta)),
                    PreviousQuantity = previousLine.Quantity,
                    NewQuantity = item.Value.Quantity,
                    ChangedQuantity = quantityDelta,
                    PreviousModifierSummary = previousLine.ModifierSummary,
                    PreviousLineNote = previousLine.LineNote,
                    PreferredDestinations = previousLine.PreparationPrintDestinations,
                });
            }
            else if (!SamePreparationDetails(previousLine, item.Value))
            {
                // Reached only when quantities are equal, so the full current quantity prints with
                // ChangedQuantity 0.
                results.Add(new PreparationDeltaPrintLine
                {
                    DeltaType = PreparationDeltaType.NoteModifierChange,
                    Line = CloneLine(item.Value, item.Value.Quantity),
                    PreviousQuantity = previousLine.Quantity,
                    NewQuantity = item.Value.Quantity,
                    ChangedQuantity = 0,
                    PreviousModifierSummary = previousLine.ModifierSummary,
                    PreviousLineNote = previousLine.LineNote,
                    PreferredDestinations = previousLine.PreparationPrintDestinations,
                });
            }
        }

        var previousOrderNote = previousOrder?.OrderNote ?? string.Empty;
        var currentOrderNote = currentOrder.OrderNote ?? string.Empty;
        if (!string.Equals(previousOrderNote.Trim(), currentOrderNote.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The synthetic order-note line has a fixed LineId and carries the destinations of
            // every current line, which GetDeltaPrinters uses to reach each station involved.
            results.Add(new PreparationDeltaPrintLine
            {
                DeltaType = PreparationDeltaType.OrderNoteChange,
                Line = new PosPrintLine
                {
                    LineId = "order-note",
                    ProductName = "Order note",
                    Quantity = 1,
                    PreparationPrintDestinations = currentOrder.Lines
                        .SelectMany(line => line.PreparationPrintDestinations)
                        .ToList(),
                },
                PreviousOrderNote = previousOrderNote,
                NewQuantity = 1,
            });
        }

        // A previous key missing from current becomes Void with ChangedQuantity equal to minus the
        // previous quantity; for example, 3 sent and then removed gives -3.
        foreach (var previousItem in previous)
        {
            if (current.ContainsKey(previousItem.Key))
                continue;

            results.Add(new PreparationDeltaPrintLine
            {
                DeltaType = PreparationDeltaType.Void,
                Line = CloneLine(previousItem.Value, previousItem.Value.Quantity),
                PreviousQuantity = previousItem.Value.Quantity,
                NewQuantity = 0,
                ChangedQuantity = -previousItem.Value.Quantity,
                PreviousModifierSummary = previousItem.Value.ModifierSummary,
                PreviousLineNote = previousItem.Value.LineNote,
                PreferredDestinations = previousItem.Value.PreparationPrintDestinations,
            });
        }

        return results;
    }

    private static bool MatchesProduct(PreparationRouteProduct product, PosPrintLine line)
        => !string.IsNullOrWhiteSpace(product.Id) && string.Equals(product.Id, line.ProductId, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(product.Name) && string.Equals(product.Name, line.ProductName, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesCategory(PreparationRouteCategory category, PosPrintLine line)
        => !string.IsNullOrWhiteSpace(category.Id) && string.Equals(category.Id, line.CategoryId, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(category.Name) && string.Equals(category.Name, line.CategoryName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Product overrides take precedence: if any printer lists the line's product by id or name,
    /// only those printers get the line and category routes are ignored. Example: the drinks
    /// category routes to Bar but Kitchen overrides Latte, so Latte goes only to Kitchen. With no
    /// match the list is empty.
    /// </summary>
    private static IReadOnlyList<PreparationPrinterConfig> GetMatchingPrinters(
        IReadOnlyList<PreparationPrinterConfig> printers,
        PosPrintLine line)
    {
        var productMatches = printers
            .Where(printer => printer.ProductOverrides.Any(product => MatchesProduct(product, line)))
            .ToList();

        if (productMatches.Count > 0)
            return productMatches;

        return printers
            .Where(printer => printer.Categories.Any(category => MatchesCategory(category, line)))
            .ToList();
    }

    private static IReadOnlyList<PreparationPrinterConfig> GetDeltaPrinters(
        IReadOnlyList<PreparationPrinterConfig> printers,
        PreparationDeltaPrintLine delta,
        PosPrintOrder currentOrder)
    {
        // Prefers the previous line's destinations, which BuildPreparationDeltas copies into
        // PreferredDestinations, and otherwise uses those on the delta line itself.
        var preferredDestinations = delta.PreferredDestinations.Count > 0
            ? delta.PreferredDestinations
            : delta.Line.PreparationPrintDestinations;
        var isVoidLike = delta.DeltaType == PreparationDeltaType.Void
            || delta.DeltaType == PreparationDeltaType.QuantityChange
            || delta.DeltaType == PreparationDeltaType.OrderNoteChange;

        // Voids, reductions and order-note changes go to the printers the lines were recorded as
        // sent to, even if routes have changed since. When none of those is still an active
        // printer, they fall back to route matching below. New, Add and detail changes always use
        // current routes.
        if (isVoidLike && preferredDestinations.Count > 0)
        {
            var assignedPrinters = printers
                .Where(printer => preferredDestinations.Any(destination => SameDestination(destination, printer)))
                .GroupBy(PrinterKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            if (assignedPrinters.Count > 0)
                return assignedPrinters;
        }

        // A note change reaches every printer that any current line routes to, once per printer
        // key.
        if (delta.DeltaType == PreparationDeltaType.OrderNoteChange)
        {
            return DistinctPrinters(currentOrder.Lines.SelectMany(line => GetMatchingPrinters(printers, line))).ToList();
        }

        return GetMatchingPrinters(printers, delta.Line);
    }

    /// <summary>
    /// Matches when the ids are equal or when the Windows printer names are equal, ignoring case. A
    /// blank value on the destination side never matches.
    /// </summary>
    private static bool SameDestination(PreparationPrintDestination destination, PreparationPrinterConfig printer)
        => !string.IsNullOrWhiteSpace(destination.Id) && string.Equals(destination.Id, printer.Id, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(destination.PrinterName)
            && string.Equals(destination.PrinterName, printer.WindowsPrinterName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the first config per printer key, in the order the configs first appear.
    /// </summary>
    private static IEnumerable<PreparationPrinterConfig> DistinctPrinters(IEnumerable<PreparationPrinterConfig> printers)
        => printers
            .GroupBy(PrinterKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());

    /// <summary>
    /// Example: id 3 and printer Kitchen1 give "3|Kitchen1", while a blank id gives just
    /// "Kitchen1", so two id-less configs on one device share a bucket.
    /// </summary>
    private static string PrinterKey(PreparationPrinterConfig printer)
        => string.IsNullOrWhiteSpace(printer.Id) ? printer.WindowsPrinterName : printer.Id + "|" + printer.WindowsPrinterName;

    /// <summary>
    /// Full equality, including line id and quantity; it is used only to avoid duplicate lines
    /// inside one routed ticket.
    /// </summary>
    private static bool SameLine(PosPrintLine left, PosPrintLine right)
        => string.Equals(left.LineId, right.LineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ProductId, right.ProductId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ProductName, right.ProductName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ModifierSummary, right.ModifierSummary, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsText, right.ComboDetailsText, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsKitchenText, right.ComboDetailsKitchenText, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.LineNote, right.LineNote, StringComparison.OrdinalIgnoreCase)
            && left.Quantity == right.Quantity;

    /// <summary>
    /// Compares only the text that changes how a line is prepared, ignoring quantity and product
    /// identity.
    /// </summary>
    private static bool SamePreparationDetails(PosPrintLine left, PosPrintLine right)
        => string.Equals(left.ModifierSummary, right.ModifierSummary, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsText, right.ComboDetailsText, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ComboDetailsKitchenText, right.ComboDetailsKitchenText, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.LineNote, right.LineNote, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A line with a LineId is tracked by it. Other lines fall back to product id, name and
    /// category, so two id-less lines of the same product merge in BuildPreparationDeltas. Example:
    /// "line:42" versus "product:P1|name:Tea|category:C2".
    /// </summary>
    private static string LineKey(PosPrintLine line)
        => !string.IsNullOrWhiteSpace(line.LineId)
            ? "line:" + line.LineId.Trim()
            : $"product:{line.ProductId.Trim()}|name:{line.ProductName.Trim()}|category:{line.CategoryId.Trim()}"
              ;

    private static PosPrintLine MergeLines(IEnumerable<PosPrintLine> lines)
    {
        var items = lines.ToList();
        // GroupBy never yields an empty group, so items[0] always exists.
        var first = items[0];
        return CloneLine(first, items.Sum(line => line.Quantity));
    }

    /// <summary>
    /// Copies a line at a new quantity into a new destination list. LineTotal is recomputed as
    /// UnitPrice times quantity without DiscountAmount; for example, 4.50 at quantity 2 gives 9.00.
    /// </summary>
    private static PosPrintLine CloneLine(PosPrintLine source, decimal quantity)
        => new PosPrintLine
        {
            LineId = source.LineId,
            ProductId = source.ProductId,
            ProductName = source.ProductName,
            CategoryId = source.CategoryId,
            CategoryName = source.CategoryName,
            ModifierSummary = source.ModifierSummary,
            ComboDetailsText = source.ComboDetailsText,
            ComboDetailsKitchenText = source.ComboDetailsKitchenText,
            LineNote = source.LineNote,
            PreparationPrintDestinations = source.PreparationPrintDestinations.ToList(),
            Quantity = quantity,
            UnitPrice = source.UnitPrice,
            DiscountAmount = source.DiscountAmount,
            LineTotal = source.UnitPrice * quantity,
        };

    /// <summary>
    /// Copies an order's header with an empty line array, which serves as the after side of a void
    /// diff.
    /// </summary>
    private static PosPrintOrder CloneOrderForVoid(PosPrintOrder source)
        => new PosPrintOrder
        {
            OrderId = source.OrderId,
            OrderNumber = source.OrderNumber,
            BusinessName = source.BusinessName,
            CashierName = source.CashierName,
            OriginCode = source.OriginCode,
            OriginLabel = source.OriginLabel,
            OrderTypeName = source.OrderTypeName,
            TableNumber = source.TableNumber,
            CustomerName = source.CustomerName,
            CustomerPhone = source.CustomerPhone,
            CustomerMobile = source.CustomerMobile,
            CustomerAddress = source.CustomerAddress,
            CustomerNote = source.CustomerNote,
            OrderNote = source.OrderNote,
            VoidReason = source.VoidReason,
            VoidingUser = source.VoidingUser,
            CreatedAt = source.CreatedAt,
            FooterText = source.FooterText,
            Lines = Array.Empty<PosPrintLine>(),
        };

    /// <summary>
    /// The key covers the quantity transition, every preparation detail of each line and the
    /// order-note change. An
    /// identical edit replayed for the same order and printer prints once, while any further change
    /// yields a new key and prints.
    /// </summary>
    private static string BuildDeltaIdempotencyKey(PreparationDeltaPrintTicket ticket)
        => $"{ticket.Order.OrderId}:delta:{ticket.PrinterName}:{string.Join("|", ticket.Lines.Select(line => $"{LineKey(line.Line)}:{line.DeltaType}:{line.PreviousQuantity:0.####}>{line.NewQuantity:0.####}:{line.Line.ModifierSummary}:{line.Line.ComboDetailsText}:{line.Line.ComboDetailsKitchenText}:{line.Line.LineNote}:{line.PreviousOrderNote}>{ticket.Order.OrderNote}"))}";

    /// <summary>
    /// Prints a fixed sample receipt to the default printer with no dedupe. The sample adds up: 10
    /// plus 1.40 tax is 11.40, and 20 received leaves 8.60 change.
    /// </summary>
    public Task<PrintResult> PrintTestAsync(CancellationToken cancellationToken = default)
    {
        if (!Settings.Enabled)
            return Task.FromResult(PrintResult.SkippedResult("Printing is disabled."));

        var order = new PosPrintOrder
        {
            OrderId = "test-print",
            OrderNumber = "TEST",
            BusinessName = Settings.BusinessName,
            CashierName = Environment.UserName,
            OriginCode = "BRANCH",
            OriginLabel = "Branch",
            CreatedAt = DateTime.Now,
            Subtotal = 10m,
            Taxes = 1.40m,
            Total = 11.40m,
            AmountPaid = 11.40m,
            AmountReceived = 20m,
            ChangeAmount = 8.60m,
            PaymentMethod = "Cash",
            FooterText = Settings.FooterText,
            Lines = new[]
            {
                new PosPrintLine
                {
                    ProductName = "Test item",
                    Quantity = 1,
                    UnitPrice = 10m,
                    LineTotal = 11.40m
                }
            },
            PaymentLines = new[]
            {
                new PosPrintPaymentLine
                {
                    Name = "Cash",
                    TenderedAmount = 20m,
                    Amount = 11.40m
                }
            }
        };

        return RenderAndPrintAsync(() => _renderer.RenderTestPrint(order, Settings), "POS Express test print", cancellationToken);
    }

    /// <summary>
    /// Uses Settings.PrinterName as it stands when this is called.
    /// </summary>
    private async Task<PrintResult> RenderAndPrintAsync(
        Func<string> render,
        string jobName,
        CancellationToken cancellationToken)
    {
        return await RenderAndPrintAsync(render, jobName, Settings.PrinterName, cancellationToken);
    }

    /// <summary>
    /// Only exceptions from the render delegate are caught and turned into a failed result;
    /// exceptions from the adapter reach the caller. Copies comes from the current Settings.
    /// </summary>
    private async Task<PrintResult> RenderAndPrintAsync(
        Func<string> render,
        string jobName,
        string printerName,
        CancellationToken cancellationToken)
    {
        string content;
        try
        {
            content = render();
        }
        catch (Exception ex)
        {
            return PrintResult.Failure("Receipt data is invalid: " + ex.Message);
        }

        return await _printerAdapter.PrintAsync(
            new PrintJob
            {
                JobName = jobName,
                Content = content,
                PrinterName = printerName,
                Copies = Settings.Copies,
            },
            cancellationToken);
    }

    /// <summary>
    /// Fills a blank business name or footer from Settings on the passed order itself and returns
    /// the same instance, so the caller sees the change.
    /// </summary>
    private PosPrintOrder ApplySettings(PosPrintOrder order)
    {
        order.BusinessName = string.IsNullOrWhiteSpace(order.BusinessName) ? Settings.BusinessName : order.BusinessName;
        order.FooterText = string.IsNullOrWhiteSpace(order.FooterText) ? Settings.FooterText : order.FooterText;
        return order;
    }
}
