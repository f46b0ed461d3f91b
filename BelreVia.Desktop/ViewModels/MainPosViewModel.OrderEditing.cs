/*
 * Builds and edits the point-of-sale order held in the view model. Line commands change
 * quantities, discount and void reasons, reserve or release product stock, then recalculate totals
 * and save the current draft. Saved drafts have their totals recomputed and are converted into
 * LocalOrder records for syncing, with payment data removed unless the sync is a payment or
 * partial payment. Sync queue entries move between SyncPending and SyncFailed. Hall orders must
 * pass a local and then a remote table availability check.
 */
using System.ComponentModel;
using System.Diagnostics;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Recomputes the draft's stored money fields from its lines and the current dine-in service
    /// settings, so a draft saved under older rules syncs with current figures. For example, lines
    /// with SubtotalIncl 50 and with SubtotalIncl 0 and LineTotal 20 give 70; with delivery 10 and
    /// a service fee of 5 the total is 85.
    /// </summary>
    private void NormalizeDraftTotalsFromCurrentRules(LocalOrderDraft draft)
    {
        // Gross is quantity times unit price before line discounts or tax. It is only the base for
        // the service fee, not a stored field.
        var gross = draft.Lines.Sum(line => line.Quantity * line.UnitPrice);
        var subtotal = draft.Lines.Sum(line => line.SubtotalExcl);
        var taxes = draft.Lines.Sum(line => line.TaxAmount);
        // A line with no positive tax-inclusive subtotal falls back to its LineTotal, so the line
        // still counts toward the total.
        var total = draft.Lines.Sum(line => line.SubtotalIncl > 0m ? line.SubtotalIncl : line.LineTotal);
        // With no printing service, a freshly constructed PrintSettings supplies the dine-in
        // service configuration.
        var printSettings = _printingService?.Settings ?? new PrintSettings();
        var serviceFee = CalculateDineInServiceFee(
            draft.OrderTypeCode,
            gross,
            draft.Discount,
            printSettings.DineInServiceEnabled,
            printSettings.DineInServiceMode,
            printSettings.DineInServiceFixedAmount,
            printSettings.DineInServicePercent,
            printSettings.DineInServiceApplyOn);

        draft.Subtotal = subtotal;
        draft.Taxes = taxes;
        draft.DineInServiceFee = serviceFee;
        // The order discount is passed to the fee calculation but is not subtracted here; the
        // total is only line totals plus delivery fee plus service fee.
        draft.Total = total + draft.DeliveryFee + serviceFee;

        System.Diagnostics.Debug.WriteLine(
            "BelreVia: normalized draft totals before sync " +
            $"UUID={draft.DraftId} order={draft.OrderNumber} type={draft.OrderTypeCode} " +
            $"gross={gross:N2} subtotal={draft.Subtotal:N2} discount={draft.Discount:N2} " +
            $"tax={draft.Taxes:N2} delivery={draft.DeliveryFee:N2} " +
            $"dineInServiceFee={draft.DineInServiceFee:N2} total={draft.Total:N2}");
    }

    /// <summary>
    /// Converts a draft into a LocalOrder for syncing under the given id. The order is always
    /// stamped SyncPending. A non-empty syncReason overrides the draft's own reason.
    /// </summary>
    private async Task<LocalOrder> ToLocalOrderAsync(LocalOrderDraft draft, Guid orderId, string syncReason = "")
    {
        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        // A missing database, a non-positive session or shift id, or a shift state other than
        // "open" (any case) stops the conversion with an exception.
        if (session is null || session.SessionId <= 0 || session.CashierShiftId <= 0 ||
            !string.Equals(session.CashierShiftState, "open", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("No open POS session. Please open a session first.");
        }
        var branch = _localDatabase is null ? null : await _localDatabase.GetBranchProfileAsync();
        // The branch profile's business date wins, and the view model's BusinessDate is used only
        // when the branch has none.
        var sessionBusinessDate = string.IsNullOrWhiteSpace(branch?.BusinessDate)
            ? BusinessDate
            : branch.BusinessDate;

        var effectiveSyncReason = string.IsNullOrWhiteSpace(syncReason) ? draft.SyncReason : syncReason;
        var paymentStatus = ResolvePaymentStatus(draft);
        var paymentState = paymentStatus;
        var amountPaid = draft.AmountPaid;
        var amountReceived = draft.AmountReceived;
        var changeAmount = draft.ChangeAmount;
        // Payment lines are cloned, so clearing the list below leaves the draft's own lines
        // intact.
        var paymentLines = draft.PaymentLines.Select(ClonePaymentLine).ToList();
        var isPaymentSync = string.Equals(effectiveSyncReason, "payment", StringComparison.OrdinalIgnoreCase);
        // A partial status counts only when money has actually been paid. Partial with AmountPaid
        // 0 is treated as a normal sync and reset to unpaid.
        var isPartialSync = string.Equals(paymentStatus, "partial", StringComparison.OrdinalIgnoreCase) && amountPaid > 0m;
        if (!isPaymentSync && !isPartialSync)
        {
            // Draft cloning/reuse must never carry paid/partial payment data into
            // a normal order or amendment sync.
            paymentStatus = "unpaid";
            paymentState = "unpaid";
            amountPaid = 0m;
            amountReceived = 0m;
            changeAmount = 0m;
            paymentLines.Clear();
        }

        return new LocalOrder
        {
            Id = orderId,
            LocalOrderNumber = string.IsNullOrWhiteSpace(draft.OrderNumber)
                ? $"LCL-{orderId:N}"[..16].ToUpperInvariant()
                : draft.OrderNumber,
            BranchCode = session.BranchCode,
            CashierUsername = session.Username,
            CashierName = CurrentUsername,
            CashierShiftId = session.CashierShiftId,
            WorkstationId = _deviceOptions?.Code ?? WorkstationCode,
            BusinessDate = sessionBusinessDate,
            SessionId = session.SessionId,
            SessionName = session.SessionName,
            SessionOpenedAt = session.SessionOpenedAt,
            FulfillmentMode = ToFulfillmentMode(draft.OrderTypeCode),
            SourceMode = ToSourceMode(draft.SourceModeCode),
            CustomerName = draft.CustomerName ?? string.Empty,
            CustomerPhone = draft.CustomerPhone ?? string.Empty,
            CustomerAddress = draft.CustomerAddress ?? string.Empty,
            PartnerExternalId = draft.PartnerExternalId ?? string.Empty,
            TableId = draft.TableId ?? string.Empty,
            TableName = draft.TableNumber ?? string.Empty,
            FloorId = draft.FloorId ?? string.Empty,
            FloorName = draft.FloorName ?? string.Empty,
            CaptainId = draft.CaptainId ?? string.Empty,
            CaptainName = draft.CaptainName ?? string.Empty,
            CustomerNote = draft.CustomerNote ?? string.Empty,
            Note = draft.OrderNote ?? string.Empty,
            SyncReason = effectiveSyncReason,
            VoidReason = draft.VoidReason ?? string.Empty,
            PaymentState = paymentState,
            PaymentStatus = paymentStatus,
            PaymentMethodCode = string.IsNullOrWhiteSpace(draft.PaymentMethodCode)
                ? SelectedPaymentMethodCode
                : draft.PaymentMethodCode,
            AmountPaid = amountPaid,
            AmountReceived = amountReceived,
            ChangeAmount = changeAmount,
            PaymentLines = paymentLines,
            RequiresManagerApproval = draft.RequiresManagerApproval,
            ManagerApprovalStatus = draft.ManagerApprovalStatus,
            ManagerId = draft.ManagerId ?? string.Empty,
            ManagerName = draft.ManagerName ?? string.Empty,
            ApprovalToken = draft.ApprovalToken ?? string.Empty,
            ApprovedBy = draft.ApprovedBy ?? string.Empty,
            ApprovedAtUtc = draft.ApprovedAtUtc,
            ApprovalReason = draft.ApprovalReason ?? string.Empty,
            SequenceNumber = draft.SequenceNumber,
            SubtotalAmount = draft.Subtotal,
            DiscountAmount = draft.Discount,
            TaxAmount = draft.Taxes,
            DeliveryFee = draft.DeliveryFee,
            DineInServiceFee = draft.DineInServiceFee,
            TotalAmount = draft.Total,
            CreatedAtUtc = draft.CreatedAtUtc == default ? DateTime.UtcNow : draft.CreatedAtUtc,
            SyncState = "SyncPending",
            Lines = draft.Lines
                .Select(line => new LocalOrderLine
                {
                    Id = Guid.TryParse(line.LineId, out var lineId) ? lineId : Guid.NewGuid(),
                    LocalOrderId = orderId,
                    ProductExternalId = line.ProductId,
                    ProductName = line.ProductName,
                    Qty = line.Quantity,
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
                    ComboSelections = line.ComboSelections.Select(CloneComboSelection).ToList()
                })
                .ToList()
        };
    }

    /// <summary>
    /// Draft ids are written in GUID N format by NewOrder, and the same value is used as the
    /// order's external id. Any id that does not parse throws instead of creating a new id.
    /// </summary>
    private static Guid GetDraftOrderId(LocalOrderDraft draft)
    {
        if (!Guid.TryParse(draft.DraftId, out var orderId))
        {
            throw new InvalidOperationException($"Draft id '{draft.DraftId}' is not a valid order external UUID.");
        }

        return orderId;
    }

    /// <summary>
    /// Matching is case-sensitive. Any other code, including null or lowercase values, maps to
    /// "hall".
    /// </summary>
    private static string ToFulfillmentMode(string orderTypeCode) =>
        orderTypeCode switch
        {
            "TAKEAWAY" => "takeaway",
            "DELIVERY" => "delivery",
            "PICKUP" => "pickup",
            _ => "hall"
        };

    /// <summary>
    /// Only the exact code CALL_CENTER maps to call_center. Every other value, including null, is
    /// reported as desktop_pos.
    /// </summary>
    private static string ToSourceMode(string sourceModeCode) =>
        sourceModeCode == "CALL_CENTER" ? "call_center" : "desktop_pos";

    /// <summary>
    /// Both comparisons are case-sensitive, so "Paid" in PaymentStatus does not match here.
    /// </summary>
    private bool IsPaidBusinessState => PaymentStatus == "paid" || OrderState == "Paid";
    private bool IsCancelledBusinessState => OrderState is "Cancelled" or "Voided";
    private bool IsFinalizedBusinessState => IsPaidBusinessState || IsCancelledBusinessState;

    /// <summary>
    /// A paid order (any case) can never be amended for the kitchen. Otherwise only the Confirmed,
    /// Synced and SyncFailed states qualify, compared case-sensitively.
    /// </summary>
    private static bool IsKitchenUpdateAmendableState(string orderState, string paymentStatus)
    {
        if (string.Equals(paymentStatus, "paid", StringComparison.OrdinalIgnoreCase)) return false;
        return orderState is "Confirmed" or "Synced" or "SyncFailed";
    }

    /// <summary>
    /// Checks PaymentStatus first, then PaymentState, then the draft state. For example,
    /// PaymentStatus "refunded" normalizes to unpaid, so a PaymentState of " Partial " decides the
    /// result and gives "partial".
    /// </summary>
    private static string ResolvePaymentStatus(LocalOrderDraft draft)
    {
        var paymentStatus = NormalizePaymentStatus(draft.PaymentStatus);
        if (paymentStatus != "unpaid") return paymentStatus;

        if (!string.IsNullOrWhiteSpace(draft.PaymentState))
        {
            var paymentState = NormalizePaymentStatus(draft.PaymentState);
            if (paymentState != "unpaid") return paymentState;
        }

        // With no recognised payment field, a draft in state Paid or SyncPending is reported as
        // paid.
        return draft.State is "Paid" or "SyncPending" ? "paid" : "unpaid";
    }

    /// <summary>
    /// Trims and lowercases the value. Anything outside paid, partial and unpaid, including blank,
    /// becomes unpaid.
    /// </summary>
    private static string NormalizePaymentStatus(string? value)
    {
        var status = string.IsNullOrWhiteSpace(value) ? "unpaid" : value.Trim().ToLowerInvariant();
        return status is "paid" or "partial" or "unpaid" ? status : "unpaid";
    }

    /// <summary>
    /// Trims and lowercases the value. Anything outside none, pending, approved and rejected,
    /// including blank, becomes none.
    /// </summary>
    private static string NormalizeApprovalStatus(string? value)
    {
        var status = string.IsNullOrWhiteSpace(value) ? "none" : value.Trim().ToLowerInvariant();
        return status is "none" or "pending" or "approved" or "rejected" ? status : "none";
    }

    /// <summary>
    /// Moves a queued order from SyncFailed back to SyncPending and starts an automatic sync.
    /// Orders in any other state are refused with a status message.
    /// </summary>
    private void RetrySync(object? parameter)
    {
        if (parameter is not LocalOrderDraftListItem item)
        {
            return;
        }

        // The draft is read again from the draft service, so a stale list item is checked against
        // the stored state.
        var draft = _draftService.GetDraft(item.DraftId);
        if (draft is null)
        {
            LocalDraftStatus = "Sync order not found";
            LoadSyncQueueList();
            return;
        }

        if (draft.State != "SyncFailed")
        {
            LocalDraftStatus = $"Cannot retry {draft.State} order";
            LoadSyncQueueList();
            return;
        }

        _draftService.UpdateDraftState(draft.DraftId, "SyncPending");
        // The on-screen state changes only when the retried draft is the one being edited.
        if (_currentDraftId == draft.DraftId)
        {
            OrderState = "SyncPending";
        }

        LoadSyncQueueList();
        LastSyncMessage = $"Retry queued for order #{draft.OrderNumber}";
        LocalDraftStatus = $"Retry queued for order #{draft.OrderNumber} · {DateTime.Now:hh:mm:ss tt}";
        TriggerAutoSync();
    }

    /// <summary>
    /// Prompts for an order-level discount amount and clamps it between zero and the current
    /// Subtotal. For example, entering 100 on a subtotal of 80 stores 80, and entering -5 stores 0.
    /// </summary>
    private void EditDiscount()
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        var dialog = new TextInputDialog("Order Discount Amount", DiscountAmount.ToString("0.00"));
        SetSafeOwner(dialog);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Parsing uses the current culture. Text that does not parse leaves the discount
        // unchanged.
        if (!decimal.TryParse(dialog.ResultText, out var discount))
        {
            LocalDraftStatus = "Invalid discount amount";
            return;
        }

        if (discount < 0)
        {
            discount = 0;
        }

        if (discount > Subtotal)
        {
            discount = Subtotal;
        }

        DiscountAmount = discount;
        RecalculateTotals();
        SaveCurrentDraft();
        // A discount clamped to zero reports "cleared" instead of "saved".
        LocalDraftStatus = DiscountAmount > 0
            ? $"Discount saved · {DateTime.Now:hh:mm:ss tt}"
            : $"Discount cleared · {DateTime.Now:hh:mm:ss tt}";
    }

    private void IncreaseLineQuantity(object? parameter)
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        if (parameter is not ActiveOrderLine line)
        {
            return;
        }

        // Stock is reserved only when a catalogue product is found for the line. A line with no
        // matching product still gains one unit without a reservation.
        var product = FindProductForLine(line);
        if (product is not null && !TryReserveProductStock(product, 1))
        {
            return;
        }

        line.Quantity += 1;
        RecalculateTotals();
        SaveCurrentDraft();
    }

    /// <summary>
    /// Removes one unit, or removes the line entirely when one unit is left. Either way exactly one
    /// unit of stock is released, and only after any required void reason is given.
    /// </summary>
    private void DecreaseLineQuantity(object? parameter)
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        if (parameter is not ActiveOrderLine line)
        {
            return;
        }

        if (line.Quantity > 1)
        {
            if (!TryEnsureVoidReasonForLines(new[] { line }))
            {
                return;
            }

            line.Quantity -= 1;
            ReleaseProductStock(line.ProductId, 1);
        }
        else
        {
            if (!TryEnsureVoidReasonForLines(new[] { line }))
            {
                return;
            }

            OrderLines.Remove(line);
            ReleaseProductStock(line.ProductId, 1);
        }

        RecalculateTotals();
        SaveCurrentDraft();
    }

    /// <summary>
    /// Removes the whole line and releases its full quantity of stock, once the void reason check
    /// passes.
    /// </summary>
    private void RemoveLine(object? parameter)
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        if (parameter is not ActiveOrderLine line)
        {
            return;
        }

        if (!TryEnsureVoidReasonForLines(new[] { line }))
        {
            return;
        }

        OrderLines.Remove(line);
        ReleaseProductStock(line.ProductId, line.Quantity);
        RecalculateTotals();
        SaveCurrentDraft();
    }

    /// <summary>
    /// Voids every line under one void reason, releases each line's stock, and clears payment lines
    /// too, so no payment stays on an empty order.
    /// </summary>
    private void ClearOrder()
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        // The lines are copied before the dialog so that the same set is checked and released.
        var linesToClear = OrderLines.ToList();
        if (!TryEnsureVoidReasonForLines(linesToClear))
        {
            return;
        }

        foreach (var line in linesToClear)
        {
            ReleaseProductStock(line.ProductId, line.Quantity);
        }

        OrderLines.Clear();
        PaymentLines.Clear();
        RecalculateTotals();
        SaveCurrentDraft();
    }

    /// <summary>
    /// Returns true when no affected product requires a void reason, or when the order already has
    /// one. Otherwise it prompts once for all affected lines and stores the trimmed answer as the
    /// order's single VoidReason.
    /// </summary>
    private bool TryEnsureVoidReasonForLines(IEnumerable<ActiveOrderLine> affectedLines)
    {
        var requiresReason = affectedLines
            .Select(FindProductForLine)
            .Where(product => product is not null)
            .Any(product => product!.RequireVoidReason);

        if (!requiresReason)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(VoidReason))
        {
            return true;
        }

        // The dialog title lists only the products that require a reason, each name once
        // regardless of case.
        var itemNames = string.Join(", ", affectedLines
            .Where(line => FindProductForLine(line)?.RequireVoidReason == true)
            .Select(line => line.ProductName)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        var dialog = new TextInputDialog(string.IsNullOrWhiteSpace(itemNames) ? "Void Reason" : $"Void Reason - {itemNames}", VoidReason);
        SetSafeOwner(dialog);
        // Cancelling or entering only whitespace blocks the edit and leaves VoidReason unchanged.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.ResultText))
        {
            LocalDraftStatus = "Void reason is required";
            return false;
        }

        VoidReason = dialog.ResultText.Trim();
        return true;
    }

    /// <summary>
    /// Discards the current order, releasing its stock, and starts a new draft with a new id and a
    /// reserved order number. A second call while one is in progress is ignored.
    /// </summary>
    private void NewOrder()
    {
        if (_isStartingNewOrder)
        {
            Debug.WriteLine("BelreVia: duplicate NewOrder request ignored while a new draft is already starting.");
            return;
        }

        _isStartingNewOrder = true;
        // _isLoadingDraft stays true while every field is reset. Both flags are cleared in
        // finally, so a failure does not leave later calls blocked.
        _isLoadingDraft = true;

        try
        {
            // Stock must be released before OrderLines is cleared, since the quantities are read
            // from the lines.
            foreach (var line in OrderLines.ToList())
            {
                ReleaseProductStock(line.ProductId, line.Quantity);
            }

            OrderLines.Clear();
            PaymentLines.Clear();
            OrderNote = null;
            VoidReason = null;
            CustomerName = null;
            CustomerPhone = null;
            CustomerAddress = null;
            PartnerExternalId = null;
            TableId = null;
            TableNumber = null;
            FloorId = null;
            FloorName = null;
            CaptainId = null;
            CaptainName = null;
            CustomerNote = null;
            DiscountAmount = 0m;
            DeliveryFee = 0m;
            DineInServiceFee = 0m;
            TaxRatePercent = 0m;
            PaymentStatus = "unpaid";
            AmountPaid = 0m;
            AmountReceived = 0m;
            ChangeAmount = 0m;
            RequiresManagerApproval = false;
            ManagerApprovalStatus = "none";
            ManagerId = null;
            ManagerName = null;
            ApprovalToken = null;
            ApprovedBy = null;
            ApprovedAtUtc = null;
            ApprovalReason = null;
            // The N format matches what GetDraftOrderId parses back into the order GUID.
            _currentDraftId = Guid.NewGuid().ToString("N");
            ReserveNextOrderNumber();
            Debug.WriteLine(
                $"BelreVia: new order reservation completed orderNumber={CurrentOrderNumber} draftId={_currentDraftId}");
            OrderState = "Active";
            // Falls back to the current selection if the seeded option is no longer in the list.
            SelectedSourceMode = SourceModes.FirstOrDefault(x => x.Code == "POS_EXPRESS") ?? SelectedSourceMode;
            SelectedDeliveryProvider = DeliveryProviders.FirstOrDefault(x => x.Code == "NONE") ?? SelectedDeliveryProvider;
            OnPropertyChanged(nameof(OrderStatus));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(OrderContextHint));
            RecalculateTotals();
            SaveCurrentDraft();
            LocalDraftStatus = $"New draft started · {DateTime.Now:hh:mm:ss tt}";
        }
        catch (Exception ex)
        {
            LocalDraftStatus = $"New draft failed: {ex.Message}";
            Debug.WriteLine($"BelreVia: new draft failed: {ex}");
        }
        finally
        {
            _isLoadingDraft = false;
            _isStartingNewOrder = false;
        }
    }

    /// <summary>
    /// The reverse of RetrySync: moves a SyncPending order to SyncFailed. It does not start any
    /// sync.
    /// </summary>
    private void MockMarkSyncFailed(object? parameter)
    {
        if (parameter is not LocalOrderDraftListItem item)
        {
            return;
        }

        var draft = _draftService.GetDraft(item.DraftId);
        if (draft is null)
        {
            LocalDraftStatus = "Sync order not found";
            LoadSyncQueueList();
            return;
        }

        if (draft.State != "SyncPending")
        {
            LocalDraftStatus = $"Cannot fail {draft.State} order";
            LoadSyncQueueList();
            return;
        }

        _draftService.UpdateDraftState(draft.DraftId, "SyncFailed");
        if (_currentDraftId == draft.DraftId)
        {
            OrderState = "SyncFailed";
        }

        LoadSyncQueueList();
        LastSyncMessage = $"Mock sync failed for order #{draft.OrderNumber}";
        LocalDraftStatus = $"Mock sync failed for order #{draft.OrderNumber} · {DateTime.Now:hh:mm:ss tt}";
    }

    /// <summary>
    /// Seeds the two source modes and selects POS_EXPRESS, the code NewOrder looks up again for
    /// each new order.
    /// </summary>
    private void SeedSourceModes()
    {
        var pos = new SourceModeOption { Code = "POS_EXPRESS", DisplayName = "POS Express" };
        SourceModes.Add(pos);
        SourceModes.Add(new SourceModeOption { Code = "CALL_CENTER", DisplayName = "Call Center" });
        SelectedSourceMode = pos;
    }

    /// <summary>
    /// Seeds the delivery options and selects NONE, the code NewOrder restores for each new order.
    /// </summary>
    private void SeedDeliveryProviders()
    {
        var none = new DeliveryProviderOption { Code = "NONE", DisplayName = "No Integration" };
        DeliveryProviders.Add(none);
        DeliveryProviders.Add(new DeliveryProviderOption { Code = "ROBOOST", DisplayName = "Roboost" });
        DeliveryProviders.Add(new DeliveryProviderOption { Code = "OTHER", DisplayName = "Other" });
        SelectedDeliveryProvider = none;
    }

    private async Task EditOrderContextAsync()
    {
        await EditDineInContextAsync();
    }

    /// <summary>
    /// Returns true at once for non-hall orders. Hall orders need a selected table that is not held
    /// by another local order and that the remote availability list shows as free or occupied by
    /// this same draft.
    /// </summary>
    private async Task<bool> ValidateSelectedHallTableAvailableAsync()
    {
        if (!IsHallFulfillment)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(TableId))
        {
            LocalDraftStatus = "Hall orders require an available Odoo table selection.";
            return false;
        }

        // Local reservations are checked first, so a clash with an order on this workstation fails
        // without a remote call.
        var localReservation = GetLocalTableReservations().FirstOrDefault(x => SameTable(TableId, TableNumber, x));
        if (localReservation is not null)
        {
            LocalDraftStatus = $"Table {TableNumber ?? TableId} is already occupied by order {localReservation.OccupiedByOrderNumber}.";
            Debug.WriteLine($"BelreVia: checkout table validation failed local table={TableId}/{TableNumber} occupiedBy={localReservation.OccupiedByOrderNumber}");
            return false;
        }

        // Without the API client, the database or an access token the check fails instead of
        // passing unchecked.
        if (_tableAvailabilityApiClient is null || _localDatabase is null)
        {
            LocalDraftStatus = "Cannot validate Hall table availability from Odoo.";
            return false;
        }

        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            LocalDraftStatus = "Cannot validate Hall table availability without an active session.";
            return false;
        }

        try
        {
            var availability = await _tableAvailabilityApiClient.GetAvailabilityAsync(session.AccessToken, _currentDraftId);
            var selected = availability.Tables.FirstOrDefault(x => SameTable(TableId, TableNumber, x));
            // A table missing from the remote list is refused, and the message then names "another
            // order" because there is no occupant.
            var allowed = selected is not null && (selected.IsAvailable || IsCurrentDraftTableOccupancy(selected, _currentDraftId, CurrentOrderNumber));
            Debug.WriteLine($"BelreVia: checkout table validation table={TableId}/{TableNumber} allowed={allowed} remoteCount={availability.Tables.Count}");
            if (allowed)
            {
                return true;
            }

            var occupiedBy = selected?.OccupiedByOrderNumber;
            LocalDraftStatus = $"Table {TableNumber ?? TableId} is already occupied by order {(string.IsNullOrWhiteSpace(occupiedBy) ? "another order" : occupiedBy)}.";
            return false;
        }
        catch (Exception ex)
        {
            LocalDraftStatus = $"Could not validate table availability: {ex.Message}";
            Debug.WriteLine($"BelreVia: checkout table validation error table={TableId}/{TableNumber}: {ex}");
            return false;
        }
    }

}
