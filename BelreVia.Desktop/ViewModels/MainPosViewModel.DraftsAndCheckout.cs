/*
 * Manages the point-of-sale screen's saved order drafts and checkout flow: it lists drafts by
 * filter, opens or cancels them, and copies a stored draft back into the editable order. The
 * primary action moves the open order to its next state. Moving to payment runs a modal payment
 * dialog, saves the draft, queues it for sync and prints. Partial payments are saved without
 * advancing the order state, and a separate manager-approval path can force a partial draft into
 * the sync queue. Checkout, cancellation and approval outcomes are written to LocalDraftStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels
{
    public partial class MainPosViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds LocalDrafts from every stored draft that has at least one line, so empty drafts
        /// never appear under any filter.
        /// </summary>
        private void LoadLocalDraftsList()
        {
            LocalDrafts.Clear();
            // With no filter selected the list behaves as the "OPEN" filter.
            var selectedFilterCode = SelectedOrderStateFilter?.Code ?? "OPEN";
            var allDrafts = _draftService.GetAllDrafts().Where(x => x.Lines.Count > 0);

            // "OPEN" hides only cancelled drafts, "ALL" keeps everything, and "partial" filters on
            // payment status rather than order state. Any other code must match State exactly, so
            // a filter of "Paid" shows only drafts whose State is "Paid".
            var filteredDrafts = selectedFilterCode switch
            {
                "OPEN" => allDrafts.Where(x => x.State != "Cancelled"),
                "ALL" => allDrafts,
                "partial" => allDrafts.Where(x => x.PaymentStatus == "partial"),
                _ => allDrafts.Where(x => x.State == selectedFilterCode)
            };

            // Newest updates come first, and the query is materialised before LocalDrafts is
            // filled.
            var drafts = filteredDrafts.OrderByDescending(x => x.UpdatedAtUtc).ToList();
            foreach (var draft in drafts)
            {
                LocalDrafts.Add(ToDraftListItem(draft));
            }
        }

        /// <summary>
        /// Builds a flat list row from a draft, storing only the line count instead of the lines
        /// themselves.
        /// </summary>
        private static LocalOrderDraftListItem ToDraftListItem(LocalOrderDraft draft) => new LocalOrderDraftListItem
        {
            DraftId = draft.DraftId,
            OrderNumber = draft.OrderNumber,
            OrderTypeName = draft.OrderTypeName,
            State = draft.State,
            PaymentStatus = draft.PaymentStatus,
            VoidReason = draft.VoidReason,
            Total = draft.Total,
            LineCount = draft.Lines.Count,
            UpdatedAtUtc = draft.UpdatedAtUtc
        };

        /// <summary>
        /// Ignores anything that is not a list row, and does nothing when the draft has been
        /// removed from storage since the list was built.
        /// </summary>
        private void OpenDraft(object? parameter)
        {
            if (parameter is not LocalOrderDraftListItem listItem) return;
            var draft = _draftService.GetDraft(listItem.DraftId);
            if (draft == null) return;

            LoadDraftIntoCurrentOrder(draft);
            // Switches to the catalog view after loading, so the reopened order can be edited
            // straight away.
            CurrentViewMode = MainPosViewMode.Catalog;
            LocalDraftStatus = $"Opened draft · {DateTime.Now:hh:mm:ss tt}";
        }

        /// <summary>
        /// Cancels a draft only when the row allows it and the stored draft is still "Active".
        /// </summary>
        private void CancelDraft(object? parameter)
        {
            if (parameter is not LocalOrderDraftListItem listItem) return;
            // The row's CanCancel reflects the state when the list was built, so the stored draft
            // is checked again below.
            if (!listItem.CanCancel)
            {
                LocalDraftStatus = $"Cannot cancel {listItem.State} order";
                return;
            }

            var draft = _draftService.GetDraft(listItem.DraftId);
            if (draft == null) return;

            // The stored state may have moved on since the row was built, so the list is reloaded
            // to show the real state.
            if (draft.State != "Active")
            {
                LocalDraftStatus = $"Cannot cancel {draft.State} order";
                LoadLocalDraftsList();
                return;
            }

            _draftService.CancelDraft(listItem.DraftId);
            LoadLocalDraftsList();
            // When the open order is the one being cancelled, NewOrder clears it so the cancelled
            // draft cannot be edited further.
            if (_currentDraftId == listItem.DraftId) NewOrder();
            LocalDraftStatus = $"Order cancelled · {DateTime.Now:hh:mm:ss tt}";
        }

        /// <summary>
        /// Replaces every field of the open order with the draft's values, and then recalculates
        /// totals and catalog reservations.
        /// </summary>
        private void LoadDraftIntoCurrentOrder(LocalOrderDraft draft)
        {
            // The flag stays set until every field has been copied, and is cleared after the
            // totals and notifications below have run.
            _isLoadingDraft = true;
            _currentDraftId = draft.DraftId;
            _currentSequenceNumber = draft.SequenceNumber;
            CurrentOrderNumber = draft.OrderNumber;
            OnPropertyChanged(nameof(CurrentOrderNumber));

            // Restore order type context
            var matchedType = ResolveOrderTypeOption(draft.OrderTypeCode, draft.OrderTypeName);
            // Each lookup only replaces the current selection when a match exists, so an unknown
            // stored code keeps whatever was selected before.
            if (matchedType != null) SelectedOrderType = matchedType;
            var matchedSource = SourceModes.FirstOrDefault(x => x.Code == draft.SourceModeCode);
            if (matchedSource != null) SelectedSourceMode = matchedSource;
            var matchedProvider = DeliveryProviders.FirstOrDefault(x => x.Code == draft.DeliveryProviderCode);
            if (matchedProvider != null) SelectedDeliveryProvider = matchedProvider;

            CustomerName = draft.CustomerName;
            CustomerPhone = draft.CustomerPhone;
            CustomerAddress = draft.CustomerAddress;
            PartnerExternalId = draft.PartnerExternalId;
            TableId = draft.TableId;
            TableNumber = draft.TableNumber;
            FloorId = draft.FloorId;
            FloorName = draft.FloorName;
            CaptainId = draft.CaptainId;
            CaptainName = draft.CaptainName;
            CustomerNote = draft.CustomerNote;

            OrderLines.Clear();
            foreach (var line in draft.Lines)
            {
                OrderLines.Add(new ActiveOrderLine
                {
                    LineId = string.IsNullOrWhiteSpace(line.LineId) ? Guid.NewGuid().ToString("N") : line.LineId,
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
                    ComboSelections = line.ComboSelections.Select(CloneComboSelection).ToList()
                });
            }

            OrderNote = draft.OrderNote;
            VoidReason = draft.VoidReason;
            // A draft with no stored payment method opens with "CASH" selected.
            SelectedPaymentMethodCode = string.IsNullOrWhiteSpace(draft.PaymentMethodCode) ? "CASH" : draft.PaymentMethodCode;
            // The payment status comes from ResolvePaymentStatus rather than from a direct copy of
            // the draft field.
            PaymentStatus = ResolvePaymentStatus(draft);
            AmountPaid = draft.AmountPaid;
            AmountReceived = draft.AmountReceived;
            ChangeAmount = draft.ChangeAmount;
            PaymentLines.Clear();
            foreach (var paymentLine in draft.PaymentLines) PaymentLines.Add(ClonePaymentLine(paymentLine));
            RequiresManagerApproval = draft.RequiresManagerApproval;
            ManagerApprovalStatus = draft.ManagerApprovalStatus;
            ManagerId = draft.ManagerId;
            ManagerName = draft.ManagerName;
            ApprovalToken = draft.ApprovalToken;
            ApprovedBy = draft.ApprovedBy;
            ApprovedAtUtc = draft.ApprovedAtUtc;
            ApprovalReason = draft.ApprovalReason;
            Subtotal = draft.Subtotal;
            // Both discount properties are set from the single stored Discount value.
            DiscountAmount = draft.Discount;
            Discount = draft.Discount;
            TaxRatePercent = draft.TaxRatePercent;
            Taxes = draft.Taxes;
            DeliveryFee = draft.DeliveryFee;
            DineInServiceFee = draft.DineInServiceFee;
            Total = draft.Total;
            // A draft saved with a blank state reopens as "Active".
            OrderState = string.IsNullOrWhiteSpace(draft.State) ? "Active" : draft.State;

            // Recalculation runs only after every stored line, fee and figure is back in place.
            RecalculateTotals();
            ApplyCurrentOrderReservationsToCatalog();
            OnPropertyChanged(nameof(HasPendingTableChangeNotification));
            OnPropertyChanged(nameof(CanNotifyTableChange));
            _isLoadingDraft = false;

            // For a partly paid order the remaining amount is floored at zero. With Total 100 and
            // AmountPaid 60 it shows 40, and with AmountPaid 110 it shows 0.
            if (PaymentStatus == "partial")
            {
                LocalDraftStatus = $"Partial order - remaining amount can be collected. Paid={AmountPaid:N2}, received={AmountReceived:N2}, remaining={Math.Max(0m, Total - AmountPaid):N2}, change={ChangeAmount:N2}";
                System.Diagnostics.Debug.WriteLine($"BelreVia: partial order reopened UUID={_currentDraftId} state={OrderState} paymentLines={PaymentLines.Count} total={Total:N2} paid={AmountPaid:N2} received={AmountReceived:N2} remaining={Math.Max(0m, Total - AmountPaid):N2} lockReason={(CanEditOrderLines ? "editable" : OrderLockedMessage)}");
            }
        }

        /// <summary>
        /// Advances the open order one step through its state flow, taking payment when the next
        /// step is "Paid".
        /// </summary>
        private async Task ExecutePrimaryOrderActionAsync()
        {
            // The flag blocks a second run while an earlier one is still waiting on a dialog. The
            // finally block always clears it, including after an early return or an exception.
            if (_isPrimaryOrderActionRunning) return;
            _isPrimaryOrderActionRunning = true;
            try
            {
                if (!CanSell)
                {
                    LocalDraftStatus = "No open POS session. Please open a session first.";
                    return;
                }

                if (!OrderLines.Any())
                {
                    LocalDraftStatus = "Cannot confirm empty order";
                    return;
                }

                var type = SelectedOrderType?.Code;
                var state = OrderState;
                // A dine-in order without a table opens the context editor first. The action stops
                // if no table has been chosen once the editor closes.
                if (type == "DINE_IN" && string.IsNullOrWhiteSpace(TableId))
                {
                    LocalDraftStatus = "Hall orders require an available Odoo table selection.";
                    await EditOrderContextAsync();
                    if (string.IsNullOrWhiteSpace(TableId)) return;
                }
                if (type == "DINE_IN" && !await ValidateSelectedHallTableAvailableAsync()) return;
                // A partially paid order in "Active", "Confirmed" or "Synced" goes straight to
                // "Paid" so the rest can be collected. Otherwise the order type and state pick the
                // step. A counter takeaway goes Active to Paid in one step, but a call-centre
                // takeaway and the other types stop at Confirmed first.
                var nextState = (PaymentStatus == "partial" && state is "Active" or "Confirmed" or "Synced") ? "Paid"
                    : (type, state) switch
                    {
                        ("TAKEAWAY", "Active") => SelectedSourceMode?.Code == "CALL_CENTER" ? "Confirmed" : "Paid",
                        ("TAKEAWAY", "Confirmed") => "Paid",
                        ("TAKEAWAY", "Paid") => "SyncPending",
                        ("DINE_IN", "Active") => "Confirmed",
                        ("DINE_IN", "Confirmed") => "Paid",
                        ("DINE_IN", "Paid") => "SyncPending",
                        ("DINE_IN", "Synced") when PaymentStatus != "paid" => "Paid",
                        ("DELIVERY", "Active") => "Confirmed",
                        ("DELIVERY", "Confirmed") => "Paid",
                        ("DELIVERY", "Paid") => "SyncPending",
                        ("PICKUP", "Active") => "Confirmed",
                        ("PICKUP", "Confirmed") => "Paid",
                        ("PICKUP", "Paid") => "SyncPending",
                        (_, "Synced") => PaymentStatus == "partial" ? "Paid" : IsFinalizedBusinessState ? state : "SyncPending",
                        (_, "SyncFailed") => "SyncPending",
                        _ => state
                    };

                // Combinations the switch does not list keep their state, and nothing is saved in
                // that case.
                if (nextState == state)
                {
                    LocalDraftStatus = PrimaryActionText + " · no state change";
                    return;
                }
                bool completedSale = false;
                // "Paid" is never saved as such: a successful capture moves the order on to
                // "SyncPending". A cancelled dialog or a partial payment returns before OrderState
                // is touched.
                if (nextState == "Paid")
                {
                    if (!await CaptureCheckoutPaymentAsync()) return;
                    nextState = "SyncPending";
                    // A completed sale is one that ended fully paid. It decides below between
                    // printing a receipt and printing only the preparation changes.
                    completedSale = PaymentStatus == "paid";
                    if (completedSale && string.Equals(type, "TAKEAWAY", StringComparison.OrdinalIgnoreCase))
                        System.Diagnostics.Debug.WriteLine($"BelreVia: takeaway payment completed UUID={_currentDraftId} order={CurrentOrderNumber} payment={PaymentStatus} total={Total:N2}");
                }

                // The new state is set before saving, so the stored draft carries it.
                OrderState = nextState;
                SaveCurrentDraft();
                LocalDraftStatus = nextState switch
                {
                    "Confirmed" => $"Confirmed locally · {DateTime.Now:hh:mm:ss tt}",
                    "Paid" => $"Paid locally: payment={PaymentStatus}, method={SelectedPaymentMethodCode}, total={Total:N2}, received={AmountReceived:N2}, change={ChangeAmount:N2}",
                    "SyncPending" => $"Queued for sync: payment={PaymentStatus}, method={SelectedPaymentMethodCode}, total={Total:N2}, received={AmountReceived:N2}, change={ChangeAmount:N2}",
                    _ => $"Updated locally · {DateTime.Now:hh:mm:ss tt}"
                };

                // A sync-pending order prints either a receipt or the preparation changes and is
                // queued as "payment" or "order_update". A newly confirmed order prints the first
                // preparation ticket and is queued as "initial_confirm".
                if (nextState == "SyncPending")
                {
                    if (completedSale) AutoPrintReceiptForCurrentDraftAsync();
                    else AutoPrintPreparationDeltaForCurrentDraftAsync();
                    QueueCurrentDraftForSyncAsync(completedSale ? "payment" : "order_update");
                    TriggerAutoSync();
                }
                else if (nextState == "Confirmed")
                {
                    AutoPrintInitialPreparationForCurrentDraftAsync();
                    QueueCurrentDraftForSyncAsync("initial_confirm");
                    TriggerAutoSync();
                }
            }
            catch (Exception ex)
            {
                LocalDraftStatus = $"Order action failed: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"BelreVia: primary order action failed UUID={_currentDraftId}: {ex}");
            }
            finally
            {
                _isPrimaryOrderActionRunning = false;
            }
        }

        /// <summary>
        /// Runs the modal payment dialog and reports whether the order was fully paid. The method
        /// blocks on ShowDialog and returns an already completed task.
        /// </summary>
        private Task<bool> CaptureCheckoutPaymentAsync()
        {
            // Totals are recalculated and saved first, so the dialog gets the current Total and
            // the draft is stored even if checkout is cancelled.
            RecalculateTotals();
            SaveCurrentDraft();

            var paymentMethods = ResolvePaymentMethodsForDialog();
            var dialog = new PaymentPromptDialog(Total, paymentMethods, PaymentLines, SelectedPaymentMethodCode);
            var dialogOwner = ResolveDialogOwner(dialog);
            if (dialogOwner != null) dialog.Owner = dialogOwner;

            var accepted = dialog.ShowDialog() == true;
            if (!accepted)
            {
                LocalDraftStatus = "Checkout cancelled";
                return Task.FromResult(false);
            }

            // The dialog's method, amounts and payment lines replace the order's payment data.
            // Each line is copied through ClonePaymentLine.
            SelectedPaymentMethodCode = dialog.PaymentMethodCode;
            AmountReceived = dialog.AmountReceived;
            AmountPaid = dialog.AmountPaid;
            ChangeAmount = dialog.ChangeAmount;
            PaymentLines.Clear();
            foreach (var paymentLine in dialog.PaymentLines) PaymentLines.Add(ClonePaymentLine(paymentLine));

            System.Diagnostics.Debug.WriteLine($"BelreVia: checkout payment lines UUID={_currentDraftId} count={PaymentLines.Count} tendered={AmountReceived:N2} applied={AmountPaid:N2} remaining={Math.Max(0m, Total - AmountPaid):N2} status={(dialog.SaveAsPartial ? "partial" : "paid")} change={ChangeAmount:N2}");
            foreach (var paymentLine in PaymentLines)
                System.Diagnostics.Debug.WriteLine($"BelreVia: checkout payment line UUID={_currentDraftId} method={paymentLine.PaymentMethodCode}/{paymentLine.PaymentMethodName} tendered={paymentLine.TenderedAmount:N2} applied={paymentLine.Amount:N2}");

            // A payment is treated as partial only when the cashier asked for it and the applied
            // amount is below Total. Asking for partial on a fully covered order still completes
            // the sale.
            if (dialog.SaveAsPartial && AmountPaid < Total)
            {
                PaymentStatus = "partial";
                // Any earlier approval fields are cleared, so a partial payment saved here never
                // carries a manager approval.
                RequiresManagerApproval = false;
                ManagerApprovalStatus = "none";
                ManagerId = null;
                ManagerName = null;
                ApprovalToken = null;
                ApprovedBy = null;
                ApprovedAtUtc = null;
                ApprovalReason = null;
                SaveCurrentDraft();
                LocalDraftStatus = $"Partial saved locally UUID {_currentDraftId}: total={Total:N2}, paid={AmountPaid:N2}, received={AmountReceived:N2}, remaining={Math.Max(0m, Total - AmountPaid):N2}, change={ChangeAmount:N2}";
                System.Diagnostics.Debug.WriteLine($"BelreVia: partial saved locally UUID={_currentDraftId} paymentLines={PaymentLines.Count} total={Total:N2} paid={AmountPaid:N2} received={AmountReceived:N2} remaining={Math.Max(0m, Total - AmountPaid):N2} change={ChangeAmount:N2}; manager approval not requested");
                // Returning false stops the caller before the order state changes, while the
                // partial payment has already been saved.
                return Task.FromResult(false);
            }

            PaymentStatus = "paid";
            // A full payment records the whole Total as paid, whatever applied amount the dialog
            // reported. For example, 120 tendered on a total of 100 leaves AmountPaid at 100.
            AmountPaid = Total;
            RequiresManagerApproval = false;
            ManagerApprovalStatus = "none";
            ManagerId = null;
            ManagerName = null;
            ApprovalToken = null;
            ApprovedBy = null;
            ApprovedAtUtc = null;
            ApprovalReason = null;

            System.Diagnostics.Debug.WriteLine($"BelreVia: checkout payment captured UUID={_currentDraftId} payment={PaymentStatus} method={SelectedPaymentMethodCode} lines={PaymentLines.Count} total={Total:N2} received={AmountReceived:N2} change={ChangeAmount:N2}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Asks a manager to approve a general action. It returns true only when the dialog is
        /// accepted and its final result is approved.
        /// </summary>
        private Task<bool> RequestManagerApprovalAsync(string reason, string reasonCode, string rejectedMessage)
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia: manager approval required reason={reasonCode} currentDraft={_currentDraftId}");
            // The dialog calls this callback for each credential entered. Every attempt is counted
            // and sent to the approval service with zero amounts.
            var dialog = new ManagerApprovalDialog(reason, 0m, 0m, async credential =>
            {
                ManagerApprovalAttemptCount++;
                LastManagerApprovalMessage = "Manager approval validation sent.";
                var result = await _managerApprovalService.ApproveAsync(new ManagerApprovalRequest(_currentDraftId, reasonCode, reason, 0m, 0m, 0m, credential));
                LastManagerApprovalMessage = result.Message;
                if (result.Approved)
                {
                    ManagerApprovalApprovedCount++;
                    LastApprovedManagerName = result.ManagerName ?? string.Empty;
                }
                else ManagerApprovalRejectedCount++;
                return result;
            }, ManagerApprovalPurpose.SettingsAccess);
            SetSafeOwner(dialog);
            if (dialog.ShowDialog() == true && dialog.ApprovalResult?.Approved == true) return Task.FromResult(true);
            // When no result exists, the caller's rejectedMessage becomes the last approval
            // message.
            LastManagerApprovalMessage = dialog.ApprovalResult?.Message ?? rejectedMessage;
            return Task.FromResult(false);
        }

        /// <summary>
        /// Asks a manager to approve sending a partly paid draft to sync. On success the approval
        /// is written to the stored draft, and also to the open order when it is the same draft.
        /// </summary>
        private Task<bool> CaptureManagerApprovalForPartialSyncAsync(LocalOrderDraft draft)
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia: manager approval required for partial force-sync UUID={draft.DraftId} total={draft.Total:N2} paid={draft.AmountPaid:N2} received={draft.AmountReceived:N2} remaining={Math.Max(0m, draft.Total - draft.AmountPaid):N2}");
            // The dialog shows the draft total and the amount received, and the request also sends
            // the unpaid remainder floored at zero.
            var dialog = new ManagerApprovalDialog("Partial payment", draft.Total, draft.AmountReceived, async credential =>
            {
                ManagerApprovalAttemptCount++;
                LastManagerApprovalMessage = "Manager approval validation sent.";
                var result = await _managerApprovalService.ApproveAsync(new ManagerApprovalRequest(draft.DraftId, "partial_payment", "Partial payment", draft.Total, draft.AmountReceived, Math.Max(0m, draft.Total - draft.AmountPaid), credential));
                LastManagerApprovalMessage = result.Message;
                if (result.Approved)
                {
                    ManagerApprovalApprovedCount++;
                    LastApprovedManagerName = result.ManagerName ?? string.Empty;
                }
                else ManagerApprovalRejectedCount++;
                return result;
            }, ManagerApprovalPurpose.PaymentShortfall);
            SetSafeOwner(dialog);
            var dialogResult = dialog.ShowDialog() == true ? dialog.ApprovalResult : null;
            // A closed dialog, a missing result and a rejected result all return false. The
            // message is updated only when a result exists.
            if (dialogResult is not { Approved: true })
            {
                if (dialog.ApprovalResult != null) LastManagerApprovalMessage = dialog.ApprovalResult.Message;
                return Task.FromResult(false);
            }

            // The approved draft is marked as needing approval, stamped with the manager's details
            // and set to "SyncPending" before it is saved.
            draft.RequiresManagerApproval = true;
            draft.ManagerApprovalStatus = dialogResult.Status;
            draft.ManagerId = dialogResult.ManagerId;
            draft.ManagerName = dialogResult.ManagerName;
            draft.ApprovalToken = dialogResult.ApprovalToken;
            draft.ApprovedBy = dialogResult.ManagerName;
            draft.ApprovedAtUtc = dialogResult.ApprovedAtUtc;
            draft.ApprovalReason = "Partial payment";
            draft.State = "SyncPending";
            _draftService.SaveDraft(draft);

            // The open order is updated only when it shows this draft, so its later saves do not
            // drop the approval.
            if (_currentDraftId == draft.DraftId)
            {
                RequiresManagerApproval = true;
                ManagerApprovalStatus = dialogResult.Status;
                ManagerId = dialogResult.ManagerId;
                ManagerName = dialogResult.ManagerName;
                ApprovalToken = dialogResult.ApprovalToken;
                ApprovedBy = dialogResult.ManagerName;
                ApprovedAtUtc = dialogResult.ApprovedAtUtc;
                ApprovalReason = "Partial payment";
                OrderState = "SyncPending";
            }

            System.Diagnostics.Debug.WriteLine($"BelreVia: partial force-sync approved UUID={draft.DraftId} managerId={dialogResult.ManagerId} manager={dialogResult.ManagerName}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears all payment data from the open order, leaves RequiresManagerApproval set with
        /// status "rejected", keeps the reason, and saves.
        /// </summary>
        private void MarkPartialApprovalRejected(string reason, string message)
        {
            PaymentStatus = "unpaid";
            AmountPaid = 0m;
            AmountReceived = 0m;
            ChangeAmount = 0m;
            PaymentLines.Clear();
            RequiresManagerApproval = true;
            ManagerApprovalStatus = "rejected";
            ManagerId = null;
            ManagerName = null;
            ApprovalToken = null;
            ApprovedBy = null;
            ApprovedAtUtc = null;
            ApprovalReason = reason;
            SaveCurrentDraft();
            LocalDraftStatus = $"Partial approval rejected UUID {_currentDraftId}: {message}";
            System.Diagnostics.Debug.WriteLine($"BelreVia: partial approval rejected UUID={_currentDraftId} total={Total:N2} received={AmountReceived:N2}: {message}");
        }

        /// <summary>
        /// Picks an owner for a dialog: first a visible main POS window, then any active window,
        /// then the application's main window. WPF rejects a window as its own owner, so the dialog
        /// itself is never returned.
        /// </summary>
        private static Window? ResolveDialogOwner(Window dialog)
        {
            var app = System.Windows.Application.Current;
            // Without a running application there is no owner, and null is returned.
            if (app == null) return null;

            var owner = app.Windows
                .OfType<MainPosWindow>()
                .FirstOrDefault(window => window.IsVisible && !ReferenceEquals(window, dialog))
                ?? app.Windows
                    .OfType<Window>()
                    .FirstOrDefault(window => window.IsActive && !ReferenceEquals(window, dialog))
                ?? app.MainWindow;

            return ReferenceEquals(owner, dialog) ? null : owner;
        }

        /// <summary>
        /// Returns the cached payment methods as a copy. When none are cached, it builds a single
        /// method from the selected code.
        /// </summary>
        private IReadOnlyList<PaymentMethod> ResolvePaymentMethodsForDialog()
        {
            if (PaymentMethods.Count > 0)
            {
                return PaymentMethods.ToList();
            }

            var fallbackCode = string.IsNullOrWhiteSpace(SelectedPaymentMethodCode)
                ? "CASH"
                : SelectedPaymentMethodCode;

            System.Diagnostics.Debug.WriteLine($"BelreVia: no Odoo payment methods cached; using legacy selected method {fallbackCode}");
            return new[]
            {
                new PaymentMethod
                {
                    Id = fallbackCode,
                    Code = fallbackCode,
                    Name = fallbackCode,
                    IsCash = fallbackCode.Equals("CASH", StringComparison.OrdinalIgnoreCase),
                    AllowsOverpayment = fallbackCode.Equals("CASH", StringComparison.OrdinalIgnoreCase)
                }
            };
        }

        /// <summary>
        /// Copies a payment line. A tendered amount of zero or less falls back to the applied
        /// amount, so a line with Amount 25 and TenderedAmount 0 is copied with 25 tendered.
        /// </summary>
        private static LocalOrderPaymentLine ClonePaymentLine(LocalOrderPaymentLine line)
        {
            return new LocalOrderPaymentLine
            {
                PaymentMethodId = line.PaymentMethodId,
                PaymentMethodCode = line.PaymentMethodCode,
                PaymentMethodName = line.PaymentMethodName,
                TenderedAmount = line.TenderedAmount > 0m ? line.TenderedAmount : line.Amount,
                Amount = line.Amount,
                IsCash = line.IsCash
            };
        }

        /// <summary>
        /// Sets the dialog's owner only when one is found that is not the dialog itself. Otherwise
        /// the dialog keeps its default owner.
        /// </summary>
        private static void SetSafeOwner(Window dialog)
        {
            var owner = ResolveDialogOwner(dialog);
            if (owner != null && !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
            }
        }
    }
}
