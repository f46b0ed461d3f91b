/*
 * Keeps local orders moving out of the register through three background loops: queue sync,
 * print-job checks and call-center order polling. Each loop starts at most once, behind a
 * null-task guard, and runs until its token is cancelled. Sync passes from the timer,
 * TriggerAutoSync or a manual push all go through RunSyncAsync, which one semaphore serializes and
 * which writes each outcome back onto the stored drafts and the queue list. Kitchen printing
 * records the last printed lines and table on the draft, so later deltas, voids and table-change
 * notices are worked out against what was last printed. Inbound call-center actions reload the
 * selected order first and do not act when its revision has moved. Most results and failures
 * surface through LastSyncMessage, LocalDraftStatus or InboundStatusMessage instead of escaping as
 * exceptions.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.UseCases.Orders;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Common;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels;

/// <summary>
/// Sync queue and workers, printing, inbound call-center orders and the small helpers the other
/// pieces call.
/// </summary>
public partial class MainPosViewModel
{
    /// <summary>
    /// Timeout for each auto-sync wait. With no trigger, a pass starts 20 seconds after the
    /// previous pass finished, because the wait only begins when the loop comes back around.
    /// </summary>
    private static readonly TimeSpan AutoSyncInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Started once. Each pass runs when TriggerAutoSync signals or when the interval elapses.
    /// </summary>
    private void StartAutoSyncWorker()
    {
        // A second call does nothing while a loop task exists, so only one loop waits on the
        // signal.
        if (_autoSyncTask is not null) return;
        _autoSyncCts = new CancellationTokenSource();
        // The task is stored but not awaited; cancelling _autoSyncCts's token ends the loop.
        _autoSyncTask = RunAutoSyncLoopAsync(_autoSyncCts.Token);
    }

    private async Task RunAutoSyncLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Returns on a signal (true) or after the interval (false), and both cases run a pass.
            // A cancelled token throws here, outside the try, which ends the loop.
            await _autoSyncSignal.WaitAsync(AutoSyncInterval, cancellationToken);
            // A failing pass is reported and swallowed so the loop keeps running, and the next
            // pass tries again.
            try
            {
                await RunSyncAsync(null, "auto-sync");
            }
            catch (Exception ex)
            {
                LastSyncMessage = "Auto-sync failed: " + ex.Message;
                Debug.WriteLine($"BelreVia auto-sync failed: {ex}");
            }
        }
    }

    /// <summary>
    /// At most one pending signal is kept, so many triggers before a pass start one pass.
    /// </summary>
    private void TriggerAutoSync()
    {
        // Without this check every trigger would add a permit, and the loop would run one
        // back-to-back pass per trigger.
        if (_autoSyncSignal.CurrentCount == 0) _autoSyncSignal.Release();
    }

    /// <summary>
    /// Pushes the queue (or one order) through SyncQueuedOrdersUseCase and copies each outcome's
    /// state (Synced or SyncFailed) onto its draft; the draft id is the order's id.
    /// </summary>
    private async Task<SyncQueuedOrdersResult?> RunSyncAsync(Guid? localOrderId, string label)
    {
        // Resolved per pass from the application's service provider. With no provider or no
        // registration the pass is skipped and callers get null.
        var useCase = App.Services?.GetService<SyncQueuedOrdersUseCase>();
        if (useCase is null) return null;

        // Waits instead of skipping, so a manual push that arrives during an auto-sync pass runs
        // after it rather than being lost.
        await _autoSyncGate.WaitAsync();
        // Read by PushSyncAsync to refuse a push while any pass holds the gate.
        _isSyncing = true;
        SyncInProgressOrder = label;
        try
        {
            // A null id syncs whatever is due; an id syncs that one order only.
            var result = localOrderId is null ? await useCase.ExecuteDueAsync() : await useCase.ExecuteAsync(localOrderId);
            var drafts = _draftService.GetAllDrafts();
            // A null Outcomes list is treated as empty.
            foreach (var outcome in result.Outcomes ?? [])
            {
                // Drafts whose id does not parse as a Guid never match an outcome and keep their
                // state.
                var draft = drafts.FirstOrDefault(x => Guid.TryParse(x.DraftId, out var id) && id == outcome.LocalOrderId);
                if (draft is null) continue;
                // Updates the stored state. The next line updates the in-memory copy too, so
                // LoadSyncQueueList below, which reuses this list, sees the new state rather than
                // the one read before the loop.
                _draftService.UpdateDraftState(draft.DraftId, outcome.SyncState);
                (draft.State, draft.UpdatedAtUtc) = (outcome.SyncState, DateTime.UtcNow);
                // Only the open order's visible state follows the outcome.
                if (_currentDraftId == draft.DraftId) OrderState = outcome.SyncState;
            }

            // Passing the same result and drafts keeps the list and the counts on one snapshot and
            // avoids a second read.
            LoadSyncQueueList(result, drafts);
            return result;
        }
        finally
        {
            // Runs even when the use case throws, so the flag clears and the gate is released; a
            // gate left held would make every later pass wait forever.
            SyncInProgressOrder = null;
            _isSyncing = false;
            _autoSyncGate.Release();
        }
    }

    /// <summary>
    /// Pushes one listed draft now. A partial payment needs manager approval first, and a hall
    /// draft needs its table free.
    /// </summary>
    private async Task PushSyncAsync(object? parameter)
    {
        // Only queue-list items are accepted; any other parameter is ignored.
        if (parameter is not LocalOrderDraftListItem item) return;
        var draft = _draftService.GetDraft(item.DraftId);
        // The listed item can be stale, and reloading the list drops it.
        if (draft is null)
        {
            LocalDraftStatus = "Sync order not found";
            LoadSyncQueueList();
            return;
        }

        // Checked before any dialog. A pass that starts later is still waited for by
        // RunSyncAsync's gate.
        if (_isSyncing)
        {
            LocalDraftStatus = "Sync is already in progress.";
            return;
        }

        try
        {
            // The approval prompt appears only for a partial payment whose normalized approval
            // status is not "approved". A partial draft that is already approved goes straight on.
            if (ResolvePaymentStatus(draft) == "partial" && NormalizeApprovalStatus(draft.ManagerApprovalStatus) != "approved")
            {
                // Compared after the dialog to tell a rejection (the counter rose) from a
                // dismissed dialog.
                var rejectedBefore = ManagerApprovalRejectedCount;
                if (!await CaptureManagerApprovalForPartialSyncAsync(draft))
                {
                    // Only a manager's rejection resets the payment; a closed dialog leaves it.
                    if (ManagerApprovalRejectedCount > rejectedBefore && _currentDraftId == draft.DraftId)
                        MarkPartialApprovalRejected("Partial payment", LastManagerApprovalMessage ?? string.Empty);
                    else
                        LocalDraftStatus = "Partial order sync needs manager approval.";
                    return;
                }
            }

            // A false result stops the push before anything is queued.
            if (!await ValidateDraftHallTableAvailableAsync(draft)) return;

            // The draft is first written to the local queue with an empty sync reason, then synced
            // on its own id.
            var orderId = await QueueDraftAsync(draft, string.Empty);
            var result = await RunSyncAsync(orderId, draft.OrderNumber);
            // A null result means the sync use case could not be resolved.
            LocalDraftStatus = result is null
                ? "Sync service is not available."
                : $"Sync #{draft.OrderNumber}: {string.Join(" | ", result.Messages)}";
        }
        catch (Exception ex)
        {
            // Covers failures from approval, table validation, queueing and the sync itself.
            LastSyncMessage = $"Sync failed for order #{draft.OrderNumber}: {ex.Message}";
            LocalDraftStatus = LastSyncMessage;
            Debug.WriteLine($"BelreVia sync push failed UUID={draft.DraftId}: {ex}");
        }
        finally
        {
            // Reloaded on every path, failures included, so the list shows the stored states.
            LoadSyncQueueList();
        }
    }

    /// <summary>
    /// Not awaited by its callers, so every failure is reported here.
    /// </summary>
    private async Task QueueCurrentDraftForSyncAsync(string syncReason)
    {
        try
        {
            // A missing draft throws into the catch below, so it ends as a status message like any
            // other failure.
            var draft = _draftService.GetDraft(_currentDraftId)
                ?? throw new InvalidOperationException("The current order has no saved draft.");
            // The reason is saved on the draft before queueing, so the stored draft and the queued
            // order carry the same reason.
            draft.SyncReason = syncReason;
            _draftService.SaveDraft(draft);
            await QueueDraftAsync(draft, syncReason);
            LoadSyncQueueList();
            // Wakes the auto-sync loop so the queued order goes out now instead of at the next
            // interval.
            TriggerAutoSync();
        }
        catch (Exception ex)
        {
            LocalDraftStatus = $"Sync queue failed: {ex.Message}";
            Debug.WriteLine($"BelreVia queue for sync failed UUID={_currentDraftId} reason={syncReason}: {ex}");
        }
    }

    /// <summary>
    /// Writes the draft into the local store's sync queue as a LocalOrder under the draft's id.
    /// </summary>
    private async Task<Guid> QueueDraftAsync(LocalOrderDraft draft, string syncReason)
    {
        // Thrown to the caller; both callers in this class catch it and show the message.
        if (_localDatabase is null) throw new InvalidOperationException("Local database is not available.");
        // Totals are recomputed on the passed draft under the current rules before conversion, so
        // the queued order carries those totals.
        NormalizeDraftTotalsFromCurrentRules(draft);
        // The returned id is what RunSyncAsync later matches against the draft's parsed id.
        var orderId = GetDraftOrderId(draft);
        await _localDatabase.CreateLocalOrderAsync(await ToLocalOrderAsync(draft, orderId, syncReason));
        return orderId;
    }

    /// <summary>
    /// Reads the drafts once (unless given) for both the list and the counts.
    /// </summary>
    private void LoadSyncQueueList(SyncQueuedOrdersResult? result = null, IReadOnlyCollection<LocalOrderDraft>? drafts = null)
    {
        // Drafts passed in are reused as they are, including states changed only in memory.
        drafts ??= _draftService.GetAllDrafts();
        SyncQueueOrders.Clear();
        // The is-pattern binds tighter than &&, so a draft needs at least one line and one of the
        // three states, and the newest update comes first. For example, a SyncFailed draft with no
        // lines is not listed but is still counted below.
        foreach (var draft in drafts
                     .Where(x => x.Lines.Count > 0 && x.State is "SyncPending" or "SyncInProgress" or "SyncFailed")
                     .OrderByDescending(x => x.UpdatedAtUtc))
        {
            SyncQueueOrders.Add(ToDraftListItem(draft));
        }

        UpdateSyncStatusCounts(result, drafts);
    }

    /// <summary>
    /// Counts come from the drafts; a result that handled any order also becomes the last sync
    /// message.
    /// </summary>
    private void UpdateSyncStatusCounts(SyncQueuedOrdersResult? result, IReadOnlyCollection<LocalOrderDraft>? drafts = null)
    {
        drafts ??= _draftService.GetAllDrafts();
        // In-progress drafts count as pending; Synced and any other states count in neither total.
        SyncPendingCount = drafts.Count(x => x.State is "SyncPending" or "SyncInProgress");
        SyncFailedCount = drafts.Count(x => x.State == "SyncFailed");
        // No result, or a result that handled no orders (Total 0), leaves the previous message in
        // place.
        if (result is { Total: > 0 })
            LastSyncMessage = $"Sync: {result.Succeeded} synced, {result.Failed} failed · {string.Join(" | ", result.Messages)}";
    }

    private void StartPrintJobPollingWorker()
    {
        // Needs polling on by default, a processor and no running loop. The loop check also keeps
        // the event handlers below from being subscribed twice.
        if (!PrintJobPollingEnabledByDefault || _printJobProcessorService is null || _printJobPollingTask is not null) return;

        // Handlers go through RunOnUi before touching bound properties or showing a dialog.
        _printJobProcessorService.PrintJobFailed += (_, e) => RunOnUi(() =>
        {
            LastSyncMessage = $"Print job {e.Job.OrderRef} failed: {e.PrintException.Message}";
            ShowBackendOperationError(
                "Print Job Error",
                $"POS Express could not print job {e.Job.OrderRef} on {e.PrinterName ?? "its printer"}.",
                e.PrintException);
        });
        _printJobProcessorService.PrintJobWarning += (_, e) => RunOnUi(() => LastSyncMessage = e.WarningMessage);
        _printJobPollingCts = new CancellationTokenSource();
        // The loop ends when this token is cancelled, because Task.Delay then throws.
        _printJobPollingTask = RunPrintJobPollingLoopAsync(_printJobPollingCts.Token);
    }

    private async Task RunPrintJobPollingLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Checks first and then waits, so the first check runs as soon as the worker starts.
            // Check failures are caught inside and do not end the loop.
            await CheckPrintJobsAsync();
            await Task.Delay(PrintJobPollingInterval, cancellationToken);
        }
    }

    /// <summary>
    /// One check at a time; the outcome is the print-job status line (LastSyncMessage).
    /// </summary>
    private async Task CheckPrintJobsAsync()
    {
        if (_printJobProcessorService is null)
        {
            LastSyncMessage = "Print job service is not available.";
            return;
        }

        // A zero timeout returns false at once while a check is running, so an overlapping call is
        // dropped rather than queued.
        if (!await _printJobCheckGate.WaitAsync(0)) return;
        _isCheckingPrintJobs = true;
        try
        {
            // The processor's returned text becomes the status line unchanged.
            LastSyncMessage = await _printJobProcessorService.CheckAndPrintPendingJobsAsync();
        }
        catch (Exception ex)
        {
            LastSyncMessage = "Print job check failed: " + ex.Message;
            Debug.WriteLine($"BelreVia print job check failed: {ex}");
        }
        finally
        {
            _isCheckingPrintJobs = false;
            _printJobCheckGate.Release();
        }
    }

    private void LoadPrintSettingsForUi()
    {
        if (_printingService is null) return;
        var settings = _printingService.Settings;
        PrintSettingsEnabled = settings.Enabled;
        PrintSettingsReceiptWidth = settings.ReceiptWidth;
        PrintSettingsCopies = settings.Copies;
        PrintSettingsAutoPrintAfterSale = settings.AutoPrintAfterSale;
        PrintSettingsEnableReceiptReprint = settings.EnableReceiptReprint;
        PrintSettingsBusinessName = settings.BusinessName;
        PrintSettingsFooterText = settings.FooterText;
        PreparationPrinterConfigStatus = settings.PreparationConfigStatus;
        // DateTime.MinValue marks a configuration that has never synced. Any other value is
        // converted from UTC to local time and shown as year-month-day hours:minutes.
        PreparationPrinterConfigLastSynced = settings.PreparationConfigSyncedAtUtc == DateTime.MinValue
            ? "Never"
            : settings.PreparationConfigSyncedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        PreparationPrinterConfigError = settings.PreparationConfigLastError;
        // Cleared and refilled so the collection matches the loaded settings exactly.
        PreparationPrinters.Clear();
        foreach (var printer in settings.PreparationPrinters) PreparationPrinters.Add(printer);
        AvailablePrinterNames.Clear();
        foreach (var printerName in _printingService.GetAvailablePrinters()) AvailablePrinterNames.Add(printerName);
        // Set after the printer list is refilled so a selector bound to that list can find the
        // name.
        PrintSettingsPrinterName = settings.PrinterName;
        // These two are raised explicitly once the whole load is done.
        OnPropertyChanged(nameof(IsReceiptReprintEnabled));
        OnPropertyChanged(nameof(ReceiptReprintStatusMessage));
    }

    private void SavePrintSettings()
    {
        if (_printingService is null)
        {
            LocalDraftStatus = "Printing service is not available.";
            return;
        }

        // Fields not edited on this screen, such as the preparation-printer configuration, carry
        // over from the current settings.
        var settings = _printingService.Settings.Clone();
        settings.Enabled = PrintSettingsEnabled;
        settings.PrinterName = PrintSettingsPrinterName;
        settings.ReceiptWidth = PrintSettingsReceiptWidth;
        settings.Copies = PrintSettingsCopies;
        settings.AutoPrintAfterSale = PrintSettingsAutoPrintAfterSale;
        settings.EnableReceiptReprint = PrintSettingsEnableReceiptReprint;
        settings.BusinessName = PrintSettingsBusinessName;
        settings.FooterText = PrintSettingsFooterText;
        _printingService.SaveSettings(settings);
        // Reloads so the screen shows the settings as the service holds them after the save.
        LoadPrintSettingsForUi();
        LocalDraftStatus = $"Print settings saved · {DateTime.Now:hh:mm:ss tt}";
    }

    /// <summary>
    /// The settings view opens only with a manager's approval.
    /// </summary>
    private async Task ShowSettingsAsync()
    {
        // A refusal leaves the current view mode unchanged.
        if (!await RequestManagerApprovalAsync("Open settings", "settings_access", "Manager approval is required to open settings."))
        {
            LocalDraftStatus = LastManagerApprovalMessage ?? "Manager approval is required to open settings.";
            return;
        }

        // Settings are reloaded each time the view opens, so it shows the service's current
        // values.
        LoadPrintSettingsForUi();
        CurrentViewMode = MainPosViewMode.Settings;
    }

    private async Task TestPrintAsync()
    {
        if (_printingService is null)
        {
            LocalDraftStatus = "Printing service is not available.";
            return;
        }

        try
        {
            LocalDraftStatus = "Test print: " + (await _printingService.PrintTestAsync()).Message;
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Test print failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Reprints (manual true) and auto-print after a sale (manual false) share one path. A missing
    /// draft turns the call into a no-op.
    /// </summary>
    private Task ReprintCurrentReceiptAsync() => PrintDraftReceiptAsync(_draftService.GetDraft(_currentDraftId), true);

    private Task ReprintDraftReceiptAsync(object? parameter) =>
        parameter is LocalOrderDraftListItem item ? PrintDraftReceiptAsync(_draftService.GetDraft(item.DraftId), true) : Task.CompletedTask;

    private Task AutoPrintReceiptForCurrentDraftAsync() => PrintDraftReceiptAsync(_draftService.GetDraft(_currentDraftId), false);

    private async Task PrintDraftReceiptAsync(LocalOrderDraft? draft, bool manual)
    {
        // With no printing service or no stored draft the call returns silently.
        if (_printingService is null || draft is null) return;
        try
        {
            // The single result is wrapped in a list so it is reported the same way as routed
            // ticket results.
            ReportPrintResults("Receipt", [await _printingService.PrintReceiptAsync(ToPrintOrder(draft), manual)], manual);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Receipt print failed: " + ex.Message;
            Debug.WriteLine($"BelreVia receipt print failed UUID={draft.DraftId}: {ex}");
        }
    }

    /// <summary>
    /// First kitchen send on confirm: the whole order goes to its routed printers, and the printed
    /// lines and table become the base for later deltas and table-change notices.
    /// </summary>
    private async Task AutoPrintInitialPreparationForCurrentDraftAsync()
    {
        var draft = _draftService.GetDraft(_currentDraftId);
        if (_printingService is null || draft is null) return;
        try
        {
            // Sends the whole order; which printers get which lines is decided by the printing
            // service.
            var results = await _printingService.PrintRoutedTicketsAsync(ToPrintOrder(draft));
            ReportPrintResults("Kitchen", results, false);
            // One successful printer is enough to set the base. For example, with two printers
            // where one fails, the printed lines are still recorded, and later deltas are worked
            // out against them for both printers.
            if (results.Any(x => x.Succeeded)) MarkPreparationPrinted(draft, true);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Kitchen print failed: " + ex.Message;
            Debug.WriteLine($"BelreVia initial preparation print failed UUID={draft.DraftId}: {ex}");
        }
    }

    /// <summary>
    /// Prints only what changed since the lines last sent to the kitchen.
    /// </summary>
    private async Task AutoPrintPreparationDeltaForCurrentDraftAsync()
    {
        var draft = _draftService.GetDraft(_currentDraftId);
        if (_printingService is null || draft is null) return;
        try
        {
            // The old order is built from the lines last recorded as printed and the new order
            // from the current lines; the service works out the difference.
            var results = await _printingService.PrintPreparationDeltaTicketsAsync(ToPrintOrder(draft, draft.PreparationPrintedLines), ToPrintOrder(draft));
            ReportPrintResults("Kitchen update", results, false);
            // Passing initial as false advances only the printed lines and leaves the notified
            // table as it is.
            if (results.Any(x => x.Succeeded)) MarkPreparationPrinted(draft, false);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Kitchen update print failed: " + ex.Message;
            Debug.WriteLine($"BelreVia preparation delta print failed UUID={draft.DraftId}: {ex}");
        }
    }

    /// <summary>
    /// Re-reads the stored draft so edits saved while printing are kept.
    /// </summary>
    private void MarkPreparationPrinted(LocalOrderDraft printed, bool initial)
    {
        // Returns quietly if the draft was deleted in the meantime.
        var draft = _draftService.GetDraft(printed.DraftId);
        if (draft is null) return;
        // The base comes from the printed snapshot, not the re-read draft, so lines added while
        // printing still appear in the next delta. Cloning keeps the base from sharing line
        // objects with the current lines.
        draft.PreparationPrintedLines = printed.Lines.Select(CloneDraftLine).ToList();
        // A blank id plus a blank number concatenates to whitespace, meaning no table has been
        // notified yet. For example, a null id and an empty number give an empty string, so the
        // printed table is recorded; a table already recorded is not overwritten here.
        if (initial && string.IsNullOrWhiteSpace(draft.LastNotifiedTableId + draft.LastNotifiedTableNumber))
        {
            draft.LastNotifiedTableId = printed.TableId;
            draft.LastNotifiedTableNumber = printed.TableNumber;
        }

        _draftService.SaveDraft(draft);
        // Raised so bindings re-read the table-change state after the save.
        OnPropertyChanged(nameof(HasPendingTableChangeNotification));
        OnPropertyChanged(nameof(CanNotifyTableChange));
    }

    private async Task PrintPreparationVoidForCurrentDraftAsync()
    {
        var draft = _draftService.GetDraft(_currentDraftId);
        // The flag blocks a second void while one is printing. Once a void notice has succeeded,
        // its timestamp makes every later call return here.
        if (_printingService is null || draft is null || _isPrintingPreparationVoid || draft.PreparationVoidNotifiedAtUtc is not null) return;
        _isPrintingPreparationVoid = true;
        try
        {
            // Voids what was last sent to the kitchen, not the current lines.
            var sentOrder = ToPrintOrder(draft, draft.PreparationPrintedLines);
            sentOrder.VoidingUser = CurrentUsername ?? string.Empty;
            var results = await _printingService.PrintPreparationVoidTicketsAsync(sentOrder);
            ReportPrintResults("Kitchen void", results, false);
            // The draft is re-read before stamping so edits saved during printing are kept. If the
            // draft was deleted, nothing is saved.
            if (results.Any(x => x.Succeeded) && _draftService.GetDraft(draft.DraftId) is { } latest)
            {
                latest.PreparationVoidNotifiedAtUtc = DateTime.UtcNow;
                _draftService.SaveDraft(latest);
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Kitchen void print failed: " + ex.Message;
            Debug.WriteLine($"BelreVia preparation void print failed UUID={draft.DraftId}: {ex}");
        }
        finally
        {
            _isPrintingPreparationVoid = false;
        }
    }

    private async Task ReprintKitchenTicketsAsync()
    {
        var draft = _draftService.GetDraft(_currentDraftId);
        // CanReprintKitchenTickets is checked here too, so a direct call is gated the same way.
        if (_printingService is null || draft is null || !CanReprintKitchenTickets) return;
        // Set and raised before the await so views re-query the action states while the reprint
        // runs; both are undone in finally.
        _isReprintingKitchenTickets = true;
        OnOperationalActionStateChanged();
        try
        {
            ReportPrintResults("Kitchen reprint", await _printingService.PrintKitchenReprintTicketsAsync(ToPrintOrder(draft)), true);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Kitchen reprint failed: " + ex.Message;
        }
        finally
        {
            _isReprintingKitchenTickets = false;
            OnOperationalActionStateChanged();
        }
    }

    /// <summary>
    /// An amended hall order: the kitchen gets the changes and the amendment is queued for sync.
    /// </summary>
    private async Task SendKitchenUpdateAsync()
    {
        if (!CanSendKitchenUpdate) return;
        _isSendingKitchenUpdate = true;
        OnOperationalActionStateChanged();
        try
        {
            // Saved first so the delta print and the queued order both read the latest edits from
            // the draft store.
            SaveCurrentDraft();
            // Both calls catch their own failures, so a failed print does not stop the sync
            // queueing.
            await AutoPrintPreparationDeltaForCurrentDraftAsync();
            await QueueCurrentDraftForSyncAsync("order_update");
        }
        finally
        {
            _isSendingKitchenUpdate = false;
            OnOperationalActionStateChanged();
        }
    }

    /// <summary>
    /// Tells the preparation printers the order moved from the last notified table to the current
    /// one; once no ticket failed, the current table becomes the notified one.
    /// </summary>
    private async Task NotifyTableChangeAsync()
    {
        var draft = _draftService.GetDraft(_currentDraftId);
        if (_printingService is null || draft is null || !CanNotifyTableChange) return;
        _isSendingTableChangeNotification = true;
        OnOperationalActionStateChanged();
        try
        {
            // The old table is the last notified number or, when that is blank, the pending-from
            // number, or else empty. For example, a blank last-notified number and a pending-from
            // number of 5 print 5 as the old table.
            var oldTable = string.IsNullOrWhiteSpace(draft.LastNotifiedTableNumber) ? draft.PendingTableChangeFromNumber ?? string.Empty : draft.LastNotifiedTableNumber;
            var results = await _printingService.PrintTableChangeTicketsAsync(ToPrintOrder(draft), oldTable, draft.TableNumber ?? string.Empty);
            ReportPrintResults("Table change", results, true);
            // Every result must have succeeded or been skipped. One failed ticket keeps the old
            // notified table, so a later notice still starts from it.
            if (results.All(x => x.Succeeded || x.Skipped) && _draftService.GetDraft(draft.DraftId) is { } latest)
            {
                latest.LastNotifiedTableId = draft.TableId;
                latest.LastNotifiedTableNumber = draft.TableNumber;
                _draftService.SaveDraft(latest);
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Table change notice failed: " + ex.Message;
        }
        finally
        {
            _isSendingTableChangeNotification = false;
            // Raised on every path, because a success changes the notified table.
            OnPropertyChanged(nameof(HasPendingTableChangeNotification));
            OnOperationalActionStateChanged();
        }
    }

    /// <summary>
    /// Automatic prints stay quiet about skipped tickets; manual ones report every result.
    /// </summary>
    private void ReportPrintResults(string label, IReadOnlyList<PrintResult> results, bool manual)
    {
        // In an automatic run, results [skipped, printed] show only the printed message. If every
        // result is skipped, nothing is shown and the status line keeps its text.
        var shown = results.Where(x => manual || !x.Skipped).Select(x => x.Message).ToList();
        if (shown.Count > 0) LocalDraftStatus = $"{label}: {string.Join("; ", shown)}";
    }

    /// <summary>
    /// Print model of a stored draft; lines default to the draft's own lines.
    /// </summary>
    private PosPrintOrder ToPrintOrder(LocalOrderDraft draft, IEnumerable<LocalOrderDraftLine>? lines = null)
    {
        // Without a printing service, a default PrintSettings supplies the business name, footer
        // and service-fee settings.
        var settings = _printingService?.Settings ?? new PrintSettings();
        // Line totals use the tax-inclusive subtotal when it is positive and LineTotal otherwise;
        // for example, a SubtotalIncl of 0 prints LineTotal. Null customer and note fields print
        // as empty strings.
        return new PosPrintOrder
        {
            OrderId = draft.DraftId,
            OrderNumber = draft.OrderNumber,
            BusinessName = settings.BusinessName,
            CashierName = CurrentUsername ?? string.Empty,
            OriginCode = draft.SourceModeCode,
            OriginLabel = draft.SourceModeName,
            OrderTypeName = draft.OrderTypeName,
            TableNumber = draft.TableNumber ?? string.Empty,
            CustomerName = draft.CustomerName ?? string.Empty,
            CustomerPhone = draft.CustomerPhone ?? string.Empty,
            CustomerAddress = draft.CustomerAddress ?? string.Empty,
            CustomerNote = draft.CustomerNote ?? string.Empty,
            OrderNote = draft.OrderNote ?? string.Empty,
            VoidReason = draft.VoidReason ?? string.Empty,
            CreatedAt = draft.CreatedAtUtc.ToLocalTime(),
            Subtotal = draft.Subtotal,
            Discount = draft.Discount,
            Taxes = draft.Taxes,
            DeliveryFee = draft.DeliveryFee,
            DineInServiceFee = draft.DineInServiceFee,
            DineInServiceMode = settings.DineInServiceMode,
            DineInServicePercent = settings.DineInServicePercent,
            Total = draft.Total,
            AmountPaid = draft.AmountPaid,
            AmountReceived = draft.AmountReceived,
            ChangeAmount = draft.ChangeAmount,
            PaymentMethod = draft.PaymentMethodCode,
            FooterText = settings.FooterText,
            Lines = (lines ?? draft.Lines).Select(line => new PosPrintLine
            {
                LineId = line.LineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                CategoryId = line.CategoryId,
                CategoryName = line.CategoryName,
                ModifierSummary = line.ModifierSummary,
                ComboDetailsText = BuildReceiptComboDetails(line.ComboSelections),
                ComboDetailsKitchenText = BuildKitchenComboDetails(line.ComboSelections),
                LineNote = line.LineNote ?? string.Empty,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                DiscountAmount = line.DiscountAmount,
                LineTotal = line.SubtotalIncl > 0m ? line.SubtotalIncl : line.LineTotal
            }).ToList(),
            PaymentLines = draft.PaymentLines.Select(payment => new PosPrintPaymentLine
            {
                Name = payment.PaymentMethodName,
                Amount = payment.Amount,
                TenderedAmount = payment.TenderedAmount
            }).ToList()
        };
    }

    private void StartCallCenterOrderPollingWorker()
    {
        // Needs the API client and no running loop.
        if (_branchCallCenterOrdersApiClient is null || _callCenterOrderPollingTask is not null) return;
        _callCenterOrderPollingCts = new CancellationTokenSource();
        _callCenterOrderPollingTask = RunCallCenterOrderPollingLoopAsync(_callCenterOrderPollingCts.Token);
    }

    /// <summary>
    /// Each poll turns new or changed branch orders into notifications.
    /// </summary>
    private async Task RunCallCenterOrderPollingLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // A zero-timeout wait skips this round when the gate is held, and the delay below
            // still runs. A cancelled token throws here.
            if (await _callCenterOrderPollingGate.WaitAsync(0, cancellationToken))
            {
                try
                {
                    var token = await GetAccessTokenAsync();
                    // With no access token (no stored session), this round is skipped.
                    if (!string.IsNullOrWhiteSpace(token))
                        ObserveCallCenterOrderNotifications(await _branchCallCenterOrdersApiClient!.GetOrdersAsync(token, cancellationToken), "polling");
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets exceptions raised after cancellation propagate and end the
                    // loop. Other failures are only logged, and the next round tries again.
                    Debug.WriteLine($"BelreVia call-center order polling failed: {ex}");
                }
                finally
                {
                    // Released only when it was acquired, since this sits inside the
                    // successful-wait branch.
                    _callCenterOrderPollingGate.Release();
                }
            }

            // Cancellation during the delay ends the loop by throwing.
            await Task.Delay(CallCenterOrderPollingInterval, cancellationToken);
        }
    }

    private async Task ReceiveInboundOrderAsync()
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null) return;
        var token = await GetAccessTokenAsync();
        // With no token, the action is dropped without a message.
        if (string.IsNullOrWhiteSpace(token)) return;

        try
        {
            // The reload and list refresh below run only after a successful receive.
            var result = await _branchCallCenterOrdersApiClient.ReceiveAsync(SelectedInboundOrder.Id, token);
            InboundStatusMessage = result.Message;
            LastSyncMessage = InboundStatusMessage;
            await ReloadSelectedInboundOrderAsync(token);
            await RefreshInboundOrdersAsync();
        }
        catch (Exception ex)
        {
            InboundStatusMessage = "Receive failed: " + ex.Message;
            Debug.WriteLine($"BelreVia branch call-center receive failed: {ex}");
            ShowBackendOperationError(
                "Call Center Order Error",
                "POS Express could not receive the call-center order.",
                ex);
        }
    }

    /// <summary>
    /// action is "ship", "deliver" or "pickup"; the order's revision goes with the change.
    /// </summary>
    private async Task UpdateInboundFulfillmentAsync(string action)
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null) return;
        var token = await GetAccessTokenAsync();
        // The freshness check runs before acting and may replace SelectedInboundOrder with the
        // reloaded copy.
        if (string.IsNullOrWhiteSpace(token) || !await EnsureInboundOrderFreshAsync(token, action)) return;

        // Read after the check, so the id and revision sent are the reloaded ones.
        var order = SelectedInboundOrder;
        try
        {
            // Any action other than ship or deliver takes the pickup branch. The agent name is
            // sent with ship and deliver only.
            var result = action switch
            {
                "ship" => await _branchCallCenterOrdersApiClient.ShipAsync(order.Id, token, order.DeliveryAgentName, order.RevisionNumber),
                "deliver" => await _branchCallCenterOrdersApiClient.DeliverAsync(order.Id, token, order.DeliveryAgentName, order.RevisionNumber),
                _ => await _branchCallCenterOrdersApiClient.PickupAsync(order.Id, token, order.RevisionNumber)
            };
            InboundStatusMessage = result.Message;
            LastSyncMessage = InboundStatusMessage;
            await ReloadSelectedInboundOrderAsync(token);
            await RefreshInboundOrdersAsync();
        }
        catch (Exception ex)
        {
            InboundStatusMessage = $"Order {action} failed: " + ex.Message;
            Debug.WriteLine($"BelreVia branch call-center {action} failed order={order.Id}: {ex}");
            ShowBackendOperationError(
                "Call Center Fulfillment Error",
                $"POS Express could not {action} the call-center order.",
                ex);
        }
    }

    /// <summary>
    /// The one fulfillment button: pick up, deliver, or ship; a delivery order with no agent gets
    /// one assigned first.
    /// </summary>
    private async Task ExecuteInboundFulfillmentActionAsync()
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null) return;
        // Checks run in the order pickup, deliver, ship, and the first that applies wins.
        if (CanPickupInboundOrder)
        {
            await UpdateInboundFulfillmentAsync("pickup");
            return;
        }

        if (CanDeliverInboundDeliveryOrder)
        {
            await UpdateInboundFulfillmentAsync("deliver");
            return;
        }

        // When shipping is not yet possible, the order is refreshed, an agent is assigned with a
        // refresh afterwards, and the state is checked again. A failure at any step stops here.
        if (!CanShipInboundDeliveryOrder)
        {
            var token = await GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token)
                || !await EnsureInboundOrderFreshAsync(token, "agent assignment")
                || !await AssignInboundDeliveryAgentCoreAsync(token, refreshAfterAssignment: true))
            {
                return;
            }
        }

        // If shipping is still not possible after the assignment, nothing more happens.
        if (CanShipInboundDeliveryOrder) await UpdateInboundFulfillmentAsync("ship");
    }

    /// <summary>
    /// Reloads the selected order; false when it cannot be read or its revision moved on, so the
    /// cashier reviews the new figures before acting.
    /// </summary>
    private async Task<bool> EnsureInboundOrderFreshAsync(string token, string action)
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null) return false;
        // The revision is captured before reloading. For example, revision 3 before and 4 after
        // returns false and shows the change message.
        var revision = SelectedInboundOrder.RevisionNumber;
        try
        {
            var latest = await _branchCallCenterOrdersApiClient.GetOrderAsync(SelectedInboundOrder.Id, token);
            // Applied even when the revision changed, so the cashier sees the new lines before
            // trying again.
            ApplySelectedInboundOrder(latest);
            if (latest.RevisionNumber == revision) return true;
            InboundStatusMessage = $"Order {latest.Name} changed. Please review the updated order before {action}.";
            return false;
        }
        catch (Exception ex)
        {
            // A failed reload blocks the action as well.
            InboundStatusMessage = $"Could not refresh the order before {action}: {ex.Message}";
            Debug.WriteLine($"BelreVia inbound freshness check failed action={action}: {ex}");
            return false;
        }
    }

    private async Task ReloadSelectedInboundOrderAsync(string token)
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null) return;
        ApplySelectedInboundOrder(await _branchCallCenterOrdersApiClient.GetOrderAsync(SelectedInboundOrder.Id, token));
    }

    private void ApplySelectedInboundOrder(BranchCallCenterOrderDto order)
    {
        SelectedInboundOrder = order;
        // Lines are rebuilt from the DTO each time an order is applied.
        InboundOrderLines.Clear();
        foreach (var line in order.Lines) InboundOrderLines.Add(BranchCallCenterOrderLineItem.FromDto(line));
    }

    private void RaiseInboundCommandState()
    {
        // OfType skips commands that are null or are not RelayCommand.
        foreach (var command in new[]
                 {
                     PrintInboundOrderCommand, PayInboundOrderCommand, InboundFulfillmentActionCommand, AssignInboundDeliveryAgentCommand,
                     ReceiveInboundOrderCommand, ShipInboundOrderCommand, DeliverInboundOrderCommand, PickupInboundOrderCommand
                 }.OfType<RelayCommand>())
        {
            command.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The stored login session's access token, or empty when there is none.
    /// </summary>
    private async Task<string> GetAccessTokenAsync()
    {
        // Empty when there is no local database or no stored session; callers here treat empty as
        // a reason to do nothing.
        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        return session?.AccessToken ?? string.Empty;
    }

    private void ShowBackendOperationError(string title, string explanation, Exception ex)
    {
        RunOnUi(() =>
        {
            _errorDialogService.ShowError(ResolveDialogOwner(null!)!, title, explanation, ex.ToString());
        });
    }

    /// <summary>
    /// Runs at once on the UI thread (or without an application); otherwise queues to the dispatcher.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        // With no running Application there is no dispatcher, so the action runs inline on the
        // caller's thread.
        var dispatcher = Application.Current?.Dispatcher;
        // BeginInvoke queues the action without waiting, so the caller continues before it runs.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Raises what derives from the session fields (also written by the subclasses through
    /// reflection, which finds this method by name).
    /// </summary>
    private void OnSessionStateChanged()
    {
        foreach (var name in new[]
                 {
                     nameof(CanSell), nameof(CanEditOrderLines), nameof(IsOrderLocked), nameof(OrderLockedMessage), nameof(CanSendKitchenUpdate),
                     nameof(CurrentSessionStatusText), nameof(SessionName), nameof(SessionStatusText), nameof(BusinessDate),
                     nameof(BusinessDateStatusText), nameof(CompactStatusText)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    private void OnOperationalActionStateChanged()
    {
        OnPropertyChanged(nameof(CanSendKitchenUpdate));
        OnPropertyChanged(nameof(CanNotifyTableChange));
        OnPropertyChanged(nameof(CanReprintKitchenTickets));
    }

    /// <summary>
    /// Copies each field into a new selection, so a cloned line does not share selection objects
    /// with its source.
    /// </summary>
    private static ComboOrderSelection CloneComboSelection(ComboOrderSelection selection) => new()
    {
        GroupExternalId = selection.GroupExternalId,
        ComboItemExternalId = selection.ComboItemExternalId,
        ProductExternalId = selection.ProductExternalId,
        ProductName = selection.ProductName,
        ExtraPrice = selection.ExtraPrice,
        Sequence = selection.Sequence
    };

    /// <summary>
    /// Builds the printed-lines base, with combo selections cloned item by item into a new list.
    /// </summary>
    private static LocalOrderDraftLine CloneDraftLine(LocalOrderDraftLine line) => new()
    {
        LineId = line.LineId,
        ProductId = line.ProductId,
        ProductName = line.ProductName,
        CategoryId = line.CategoryId,
        CategoryName = line.CategoryName,
        ModifierSummary = line.ModifierSummary,
        LineNote = line.LineNote,
        Quantity = line.Quantity,
        UnitPrice = line.UnitPrice,
        DiscountAmount = line.DiscountAmount,
        TaxRatePercent = line.TaxRatePercent,
        TaxAmount = line.TaxAmount,
        SubtotalExcl = line.SubtotalExcl,
        SubtotalIncl = line.SubtotalIncl,
        TaxIds = line.TaxIds,
        TaxNames = line.TaxNames,
        PriceIncludesTax = line.PriceIncludesTax,
        IsComboParent = line.IsComboParent,
        ComboSelections = line.ComboSelections.Select(CloneComboSelection).ToList(),
        LineTotal = line.LineTotal
    };
}
