/*
 * Handles note editing and voiding for the local order, plus the inbound call-center screen:
 * listing, opening, printing, paying and assigning delivery agents for orders fetched through the
 * branch call-center API client. Local actions change view-model properties, persist them with
 * SaveCurrentDraft and report through LocalDraftStatus. Each inbound action first gets an access
 * token from GetAccessTokenAsync, then calls the API client and loads the result through
 * ApplySelectedInboundOrder. Results are reported in InboundStatusMessage, often mirrored to
 * LastSyncMessage, and failures are usually shown with ShowBackendOperationError. Payment and
 * agent assignment run EnsureInboundOrderFreshAsync and send the order's RevisionNumber, then
 * reload the selected order and the list. Refreshing the list also passes every order to the
 * notification service and reloads notifications when any new one was inserted.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Sync;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Application.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Refuses to edit when CanEditOrderLines is false. If the dialog is cancelled, the note stays
    /// as it was and nothing is saved.
    /// </summary>
    private void EditOrderNote()
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }
        // The dialog opens with the current note, so confirming it unchanged just saves it again.
        var dialog = new TextInputDialog("Order Note", OrderNote);
        SetSafeOwner(dialog);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Whitespace-only input becomes null, which is how the note is cleared. HasOrderNote then
        // reads false, and the status message reports "cleared" instead of "saved".
        OrderNote = string.IsNullOrWhiteSpace(dialog.ResultText) ? null : dialog.ResultText;
        SaveCurrentDraft();
        LocalDraftStatus = HasOrderNote
            ? $"Order note saved · {DateTime.Now:hh:mm:ss tt}"
            : $"Order note cleared · {DateTime.Now:hh:mm:ss tt}";
    }

    /// <summary>
    /// The command parameter must be the ActiveOrderLine whose note is edited; any other parameter
    /// is ignored with no status message. The line is changed in place, and the whole draft is then
    /// saved.
    /// </summary>
    private void EditLineNote(object parameter)
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }
        if (parameter is not ActiveOrderLine orderLine)
        {
            return;
        }
        var dialog = new TextInputDialog("Line Note - " + orderLine.ProductName, orderLine.LineNote);
        SetSafeOwner(dialog);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // As with the order note, blank input clears the line note, so HasLineNote decides the
        // saved or cleared message.
        orderLine.LineNote = string.IsNullOrWhiteSpace(dialog.ResultText) ? null : dialog.ResultText;
        SaveCurrentDraft();
        LocalDraftStatus = orderLine.HasLineNote
            ? $"Line note saved · {DateTime.Now:hh:mm:ss tt}"
            : $"Line note cleared · {DateTime.Now:hh:mm:ss tt}";
    }

    /// <summary>
    /// The outcome depends on OrderState. Any empty order is rejected first, whatever its state. An
    /// Active order is cancelled with no reason. A Confirmed order needs a non-blank void reason
    /// and then prints a preparation void. Every other state only gets a status message.
    /// </summary>
    private void VoidOrder()
    {
        if (!OrderLines.Any())
        {
            LocalDraftStatus = "Cannot void empty order";
        }
        else if (OrderState == "Active")
        {
            // The draft service cancels the draft and the Cancelled state is saved before NewOrder
            // runs. NewOrder comes last, so the save applies to the cancelled order.
            _draftService.CancelDraft(_currentDraftId);
            OrderState = "Cancelled";
            SaveCurrentDraft();
            LocalDraftStatus = $"Order cancelled · {DateTime.Now:hh:mm:ss tt}";
            NewOrder();
        }
        else if (OrderState == "Confirmed")
        {
            // The dialog is prefilled with any earlier VoidReason. If it is cancelled, the method
            // returns with the state and status unchanged.
            var dialog = new TextInputDialog("Void Reason", VoidReason);
            SetSafeOwner(dialog);
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // A blank reason leaves the order Confirmed and saves nothing.
            if (string.IsNullOrWhiteSpace(dialog.ResultText))
            {
                LocalDraftStatus = "Void reason is required";
            }
            else
            {
                VoidReason = dialog.ResultText;
                OrderState = "Voided";
                SaveCurrentDraft();
                LocalDraftStatus = $"Order voided · {DateTime.Now:hh:mm:ss tt}";
                // The print task is discarded without being awaited, so the void finishes at once.
                // Any print failure is not observed here.
                _ = PrintPreparationVoidForCurrentDraftAsync();
            }
        }
        else
        {
            // States with no void path get a specific message. Any unlisted state falls to the
            // default arm, so a state "Draft" would give "Cannot void Draft order".
            LocalDraftStatus = OrderState switch
            {
                "Paid" => "Paid order requires refund flow",
                "SyncPending" => "Cannot void order waiting for sync",
                "Synced" => "Synced order requires Odoo correction/refund",
                "Cancelled" => "Order is already cancelled",
                "Voided" => "Order is already voided",
                _ => $"Cannot void {OrderState} order",
            };
        }
    }

    /// <summary>
    /// Appends the filter options in display order: eleven in all, from OPEN through ALL. Each Code
    /// is kept exactly as written, including the lowercase "partial".
    /// </summary>
    private void SeedOrderStateFilters()
    {
        // The OPEN option is kept in a variable so that this same instance can be made the
        // selected filter at the end.
        var active = new LocalOrderStateFilterOption
        {
            Code = "OPEN",
            DisplayName = "OPEN ORDERS",
        };
        OrderStateFilters.Add(active);
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "Active",
            DisplayName = "ACTIVE",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "Confirmed",
            DisplayName = "CONFIRMED",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "Paid",
            DisplayName = "PAID",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "SyncPending",
            DisplayName = "SYNC PENDING",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "SyncInProgress",
            DisplayName = "SYNCING",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "SyncFailed",
            DisplayName = "SYNC FAILED",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "partial",
            DisplayName = "PARTIAL",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "Voided",
            DisplayName = "VOIDED",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "Cancelled",
            DisplayName = "CANCELLED",
        });
        OrderStateFilters.Add(new LocalOrderStateFilterOption
        {
            Code = "ALL",
            DisplayName = "ALL AUDIT",
        });
        // Selecting by reference means the default is the exact object already in
        // OrderStateFilters.
        SelectedOrderStateFilter = active;
    }

    /// <summary>
    /// The sync queue list is loaded before the view switches, so the Sync view opens with current
    /// data.
    /// </summary>
    private void ShowSync()
    {
        LoadSyncQueueList();
        CurrentViewMode = MainPosViewMode.Sync;
    }

    /// <summary>
    /// The view switches first, so the inbound screen is visible while the fetch runs and shows its
    /// loading state and messages.
    /// </summary>
    private async Task ShowInboundAsync()
    {
        CurrentViewMode = MainPosViewMode.Inbound;
        await RefreshInboundOrdersAsync();
    }

    /// <summary>
    /// Everything is marked read, using the current UTC time, before the list loads.
    /// LoadNotifications therefore reads the unread count after the marking.
    /// </summary>
    private void ShowNotifications()
    {
        CurrentViewMode = MainPosViewMode.Notifications;
        _notificationService.MarkAllRead(DateTime.UtcNow);
        LoadNotifications();
        LocalDraftStatus = "Notifications opened.";
    }

    /// <summary>
    /// Rebuilds the notification list from the service. The selection is cleared through the
    /// backing field, and the property change is raised by hand so bindings drop the old selection
    /// before the collection is emptied.
    /// </summary>
    private void LoadNotifications()
    {
        _selectedNotification = null;
        OnPropertyChanged(nameof(SelectedNotification));
        Notifications.Clear();
        foreach (var notification in _notificationService.GetNotifications(100))
        {
            Notifications.Add(PosNotificationListItem.FromNotification(notification));
        }

        // The unread count comes from the service itself, not from counting the loaded items.
        UnreadNotificationCount = _notificationService.GetUnreadCount();
    }

    /// <summary>
    /// Only call-center notifications that carry an order id lead to an order; every other
    /// notification just shows an informational message. The inbound list is refreshed first, and
    /// the order's full details are fetched only if its id is still in that list. Any exception
    /// ends on the inbound view with the same not-available message, and the error goes only to
    /// debug output.
    /// </summary>
    private async Task OpenNotificationAsync(object? parameter)
    {
        if (parameter is not PosNotificationListItem notification)
        {
            return;
        }

        // The type matches, ignoring case, if it contains "CallCenterOrder" or starts with
        // "call_center_order_". For example, "call_center_order_paid" matches through the prefix,
        // and "CallCenterOrderUpdated" through the substring.
        if ((!notification.Type.Contains("CallCenterOrder", StringComparison.OrdinalIgnoreCase)
                && !notification.Type.StartsWith("call_center_order_", StringComparison.OrdinalIgnoreCase))
            || string.IsNullOrWhiteSpace(notification.CallCenterOrderId))
        {
            LocalDraftStatus = "This notification is informational only.";
            return;
        }

        if (_branchCallCenterOrdersApiClient is null)
        {
            LocalDraftStatus = "Call center order service is not available.";
            return;
        }

        var token = await GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            CurrentViewMode = MainPosViewMode.Inbound;
            LocalDraftStatus = "Related order is no longer available locally.";
            return;
        }

        try
        {
            CurrentViewMode = MainPosViewMode.Inbound;
            InboundStatusMessage = $"Opening inbound order {notification.OrderRef}...";
            await RefreshInboundOrdersAsync();
            // Ids are compared ignoring case against the freshly loaded rows, so an order that has
            // dropped off the branch list is not fetched.
            if (!InboundOrders.Any(c => string.Equals(c.Id, notification.CallCenterOrderId, StringComparison.OrdinalIgnoreCase)))
            {
                InboundStatusMessage = "Related order is no longer available locally.";
                LocalDraftStatus = InboundStatusMessage;
                return;
            }

            // The list holds only summaries, so the full order is fetched by id before it is
            // applied as the selection.
            var order = await _branchCallCenterOrdersApiClient.GetOrderAsync(notification.CallCenterOrderId, token);
            ApplySelectedInboundOrder(order);
            InboundStatusMessage = $"Opened inbound order {order.Name}.";
            LocalDraftStatus = InboundStatusMessage;
        }
        catch (Exception ex)
        {
            CurrentViewMode = MainPosViewMode.Inbound;
            InboundStatusMessage = "Related order is no longer available locally.";
            LocalDraftStatus = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine($"BelreVia notification open failed notification={notification.Id} order={notification.CallCenterOrderId}: {ex}");
        }
    }

    /// <summary>
    /// Reloads InboundOrders from the API. A missing client or token only sets a message. The list
    /// is cleared only after GetOrdersAsync returns, so a failed fetch leaves the previous rows in
    /// place. IsLoadingInboundOrders is reset in finally on every path through the try block.
    /// </summary>
    private async Task RefreshInboundOrdersAsync()
    {
        if (_branchCallCenterOrdersApiClient is null)
        {
            InboundStatusMessage = "Branch call-center order service is not available.";
            return;
        }

        var token = await GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            InboundStatusMessage = "Login session is missing. Sign in again.";
            return;
        }

        try
        {
            IsLoadingInboundOrders = true;
            InboundStatusMessage = "Loading inbound call-center orders...";
            // The branch profile is read only to fill the debug log line below. A missing local
            // database gives null, and the log then falls back to PosName.
            var branch = _localDatabase is null ? null : await _localDatabase.GetBranchProfileAsync();
            System.Diagnostics.Debug.WriteLine(
                $"BelreVia Call Center Orders fetch started runtimeMode=POS workstationCode={WorkstationCode} workstationName={WorkstationName} branchCode={branch?.BranchCode ?? ""} posConfig={branch?.PosConfigCode ?? PosName}");
            var orders = await _branchCallCenterOrdersApiClient.GetOrdersAsync(token);
            InboundOrders.Clear();
            foreach (var order in orders)
            {
                InboundOrders.Add(BranchCallCenterOrderListItem.FromDto(order));
                System.Diagnostics.Debug.WriteLine(
                    $"BelreVia Call Center Orders row id={order.Id} name={order.Name} payment={order.PaymentStatus} branchStatus={order.BranchStatus} state={order.State}");
            }

            // Every refresh also feeds the fetched orders to the notification service. The source
            // tag appears only in the debug log lines.
            ObserveCallCenterOrderNotifications(orders, "manual-refresh");
            InboundStatusMessage = $"Inbound call-center orders: {InboundOrders.Count}";
            // Mirrors the count message into LastSyncMessage, so the last inbound refresh result
            // also shows where sync messages appear.
            LastSyncMessage = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine($"BelreVia Call Center Orders returned count={InboundOrders.Count}");
        }
        catch (Exception ex)
        {
            InboundStatusMessage = "Inbound orders failed: " + ex.Message;
            LastSyncMessage = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center orders fetch failed: {ex}");
            ShowBackendOperationError(
                "Call Center Orders Error",
                "POS Express could not load inbound call-center orders.",
                ex);
        }
        finally
        {
            IsLoadingInboundOrders = false;
        }
    }

    /// <summary>
    /// Turns each summary DTO into a BranchCallCenterOrderSnapshot and passes it to the
    /// notification service, which reports whether it inserted a notification. The return value is
    /// true if any order caused an insert. For example, three orders where only the second inserts
    /// still return true.
    /// </summary>
    private bool ObserveCallCenterOrderNotifications(IEnumerable<BelreVia.Application.Contracts.Api.BranchCallCenterOrderSummaryDto> orders, string source)
    {
        var anyInserted = false;
        foreach (var order in orders)
        {
            var result = _notificationService.ObserveCallCenterOrder(new BranchCallCenterOrderSnapshot(
                order.Id,
                order.Name,
                order.FulfillmentMode,
                order.CustomerName,
                order.CustomerPhone,
                order.RevisionNumber,
                order.CustomerAddress,
                order.AmountUntaxed,
                order.AmountTax,
                order.DeliveryFee,
                order.AmountTotal,
                order.AmountPaid,
                order.PaymentStatus,
                order.BranchStatus,
                order.State,
                "",
                null));
            System.Diagnostics.Debug.WriteLine(
                $"BelreVia notifications observed source={source} order={order.Id}/{order.Name} revision={order.RevisionNumber} eventKey={result.EventKey} inserted={result.Inserted} type={result.Type} unread={result.UnreadCount}");
            // With |= the flag stays true once set, and the loop still passes every remaining
            // order to the service.
            anyInserted |= result.Inserted;
        }

        // The notification list reloads only when something was inserted, and the reload runs
        // through RunOnUi because it changes a bound collection.
        if (anyInserted)
        {
            RunOnUi(() =>
            {
                LoadNotifications();
                System.Diagnostics.Debug.WriteLine($"BelreVia notifications UI refreshed source={source} unread={UnreadNotificationCount} history={Notifications.Count}");
            });
        }

        return anyInserted;
    }

    /// <summary>
    /// Opens a row from the inbound list. It returns silently when the parameter is not a list
    /// item, when no client exists, or when the token is blank. The full order is fetched by the
    /// row's Id.
    /// </summary>
    private async Task OpenInboundOrderAsync(object? parameter)
    {
        if (parameter is not BranchCallCenterOrderListItem item || _branchCallCenterOrdersApiClient is null)
        {
            return;
        }

        var token = await GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            InboundStatusMessage = $"Opening inbound order {item.OrderNumber}...";
            var order = await _branchCallCenterOrdersApiClient.GetOrderAsync(item.Id, token);
            ApplySelectedInboundOrder(order);
            InboundStatusMessage = $"Opened inbound order {order.Name}.";
            System.Diagnostics.Debug.WriteLine(
                $"BelreVia Call Center Orders selected/opened order id={order.Id} name={order.Name} payment={order.PaymentStatus} branchStatus={order.BranchStatus}");
        }
        catch (Exception ex)
        {
            InboundStatusMessage = "Open inbound order failed: " + ex.Message;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center order open failed: {ex}");
            ShowBackendOperationError(
                "Call Center Order Error",
                "POS Express could not open the inbound call-center order.",
                ex);
        }
    }

    /// <summary>
    /// Prints a copy of the selected inbound order on the cashier receipt printer. The freshness
    /// check runs only when there is a client and a non-blank token. Otherwise printing goes ahead
    /// with the current selection. A missing printer setup is thrown as an exception, so it reaches
    /// the same catch and error dialog as a failed print.
    /// </summary>
    private async Task PrintInboundOrderAsync()
    {
        if (SelectedInboundOrder is null)
        {
            return;
        }

        if (_branchCallCenterOrdersApiClient is not null)
        {
            var token = await GetAccessTokenAsync();
            // If EnsureInboundOrderFreshAsync returns false, the method stops before any printer
            // check or print.
            if (!string.IsNullOrWhiteSpace(token) && !await EnsureInboundOrderFreshAsync(token, "print"))
            {
                return;
            }
        }

        try
        {
            if (_printingService is null)
            {
                throw new InvalidOperationException("Printing service is not available.");
            }

            if (!_printingService.Settings.Enabled)
            {
                throw new InvalidOperationException("Receipt printing is disabled.");
            }

            if (string.IsNullOrWhiteSpace(_printingService.Settings.PrinterName))
            {
                throw new InvalidOperationException("No cashier/customer receipt printer is configured.");
            }

            // The selection is read once into a local, so the mapping and the log lines use the
            // same order object.
            var order = SelectedInboundOrder;
            var paid = string.Equals(order.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase);
            System.Diagnostics.Debug.WriteLine($"BelreVia call-center print order requested id={order.Id} name={order.Name} payment={order.PaymentStatus} printer={_printingService.Settings.PrinterName} lines={order.Lines.Count}");
            var result = await _printingService.PrintReceiptAsync(ToPrintOrder(order), true);
            // Using "is not true" treats both false and a null Succeeded as failure, and the
            // result's message becomes the exception text.
            if (result.Succeeded is not true)
            {
                throw new InvalidOperationException(result.Message);
            }

            InboundStatusMessage = $"Order copy printed for {order.Name}.";
            LocalDraftStatus = InboundStatusMessage;
            LastSyncMessage = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine($"BelreVia call-center print order succeeded id={order.Id} name={order.Name} paid={paid}");
        }
        catch (Exception ex)
        {
            // The catch reads the selection again with null-conditional access, because it also
            // runs for exceptions thrown before the local above was set.
            var order = SelectedInboundOrder;
            InboundStatusMessage = "Order print failed: " + ex.Message;
            Debug.WriteLine($"BelreVia call-center print order failed id={order?.Id} name={order?.Name}: {ex}");
            ShowBackendOperationError(
                "Call Center Order Print Error",
                "POS Express could not print the call-center order copy.",
                ex);
        }
    }

    /// <summary>
    /// Builds the print model for a call-center order. Print settings fall back to a new
    /// PrintSettings when there is no printing service. The OrderId gets the prefix "call-center-",
    /// so Id "42" prints as "call-center-42". The order's Note fills both CustomerNote and
    /// OrderNote. OrderTypeName upper-cases FulfillmentMode ("delivery" becomes "DELIVERY") or uses
    /// "Call Center" when it is blank. The order has no payment lines.
    /// </summary>
    private PosPrintOrder ToPrintOrder(BelreVia.Application.Contracts.Api.BranchCallCenterOrderDto order)
    {
        var settings = _printingService?.Settings ?? new PrintSettings();
        // The created time prefers TransferredAt, then CreatedAt, then the current local time when
        // neither parses.
        var createdAt = ParseDisplayDate(order.TransferredAt) ?? ParseDisplayDate(order.CreatedAt) ?? DateTime.Now;
        // The business name falls back from the target branch name to PosName, and then to
        // settings.BusinessName.
        var branchName = string.IsNullOrWhiteSpace(order.TargetBranchName) ? PosName : order.TargetBranchName;
        return new PosPrintOrder
        {
            OrderId = $"call-center-{order.Id}",
            OrderNumber = order.Name,
            BusinessName = string.IsNullOrWhiteSpace(branchName) ? settings.BusinessName : branchName,
            CashierName = CurrentUsername,
            OriginCode = "CALL_CENTER",
            OriginLabel = "Call Center",
            OrderTypeName = string.IsNullOrWhiteSpace(order.FulfillmentMode) ? "Call Center" : order.FulfillmentMode.ToUpperInvariant(),
            CustomerName = order.CustomerName,
            CustomerPhone = order.CustomerPhone,
            CustomerAddress = order.CustomerAddress,
            CustomerNote = order.Note,
            DeliveryShippingTime = FormatInboundDeliveryTime(order),
            DeliveryAgentName = order.DeliveryAgentName,
            DeliveryAgentPhone = order.DeliveryAgentPhone,
            OrderNote = order.Note,
            CreatedAt = createdAt,
            Subtotal = order.AmountUntaxed,
            Taxes = order.AmountTax,
            DeliveryFee = order.DeliveryFee,
            DineInServiceMode = settings.DineInServiceMode,
            DineInServicePercent = settings.DineInServicePercent,
            Total = order.AmountTotal,
            AmountPaid = order.AmountPaid,
            AmountReceived = order.AmountReceived,
            ChangeAmount = order.ChangeAmount,
            FooterText = settings.FooterText,
            Lines = order.Lines.Select(line => new PosPrintLine
            {
                LineId = line.Id,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                LineNote = line.Note,
                Quantity = line.Qty,
                UnitPrice = line.PriceUnit,
                LineTotal = line.Total,
            }).ToList(),
            PaymentLines = Array.Empty<PosPrintPaymentLine>(),
        };
    }

    /// <summary>
    /// Tries the current culture first, treating text without a zone as local time. It then tries
    /// the invariant culture, treating such text as UTC and converting it to local time. Null,
    /// empty or unparseable text returns null.
    /// </summary>
    private static DateTime? ParseDisplayDate(string? value)
    {
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var currentCultureValue))
        {
            return currentCultureValue;
        }

        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var invariantValue))
        {
            return invariantValue.ToLocalTime();
        }

        return null;
    }

    /// <summary>
    /// Uses ShippedAt when it is present and DeliveredAt otherwise, and returns an empty string
    /// when both are blank. A parsed value is shown as "yyyy-MM-dd HH:mm". Text that will not parse
    /// is returned trimmed as it came.
    /// </summary>
    private static string FormatInboundDeliveryTime(BelreVia.Application.Contracts.Api.BranchCallCenterOrderDto order)
    {
        var raw = !string.IsNullOrWhiteSpace(order.ShippedAt) ? order.ShippedAt : order.DeliveredAt;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        return ParseDisplayDate(raw)?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            ?? raw?.Trim();
    }

    /// <summary>
    /// Collects full payment for the selected inbound order. The order is checked for freshness
    /// before the payment dialog opens and again after it closes, because it may have changed while
    /// the dialog was open. The payment must be full both times. After a successful call, the
    /// selected order and the list are reloaded.
    /// </summary>
    private async Task PayInboundOrderAsync()
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null)
        {
            return;
        }

        var token = await GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        if (!await EnsureInboundOrderFreshAsync(token, "payment"))
        {
            return;
        }

        // The dialog starts from the order total with no existing payment lines, and the currently
        // selected payment method is preselected.
        var dialog = new PaymentPromptDialog(
            SelectedInboundOrder.AmountTotal,
            ResolvePaymentMethodsForDialog(),
            Array.Empty<LocalOrderPaymentLine>(),
            SelectedPaymentMethodCode);
        // The owner comes from ResolveDialogOwner here, not from SetSafeOwner as in the other
        // dialogs.
        dialog.Owner = ResolveDialogOwner(dialog);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // This only blocks partial or short payment; the exact amount is checked after the second
        // freshness check.
        if (dialog.SaveAsPartial || dialog.AmountPaid < SelectedInboundOrder.AmountTotal)
        {
            InboundStatusMessage = "Call-center orders require full payment in this phase.";
            return;
        }

        // The second check picks up any revision made while the dialog was open, so the total and
        // CanCollectInboundPayment below apply to the refreshed order.
        if (!await EnsureInboundOrderFreshAsync(token, "payment"))
        {
            return;
        }

        if (!CanCollectInboundPayment)
        {
            return;
        }
        // Compares the amount entered with the possibly updated total, allowing 0.05 either way. A
        // paid amount of 100.00 against a new total of 100.04 differs by 0.04 and goes ahead;
        // against 100.10 it differs by 0.10 and is rejected.
        if (dialog.SaveAsPartial || Math.Abs(dialog.AmountPaid - SelectedInboundOrder.AmountTotal) > 0.05m)
        {
            InboundStatusMessage = "Order total changed. Please review the updated order before continuing.";
            return;
        }

        try
        {
            // The method id comes from the first payment line, or an empty string when there are
            // none. All lines and the order's RevisionNumber are still sent with the request.
            var request = new BelreVia.Application.Contracts.Api.BranchCallCenterPaymentRequest(
                dialog.PaymentLines.FirstOrDefault()?.PaymentMethodId ?? string.Empty,
                dialog.PaymentMethodCode,
                dialog.AmountPaid,
                dialog.AmountReceived,
                dialog.ChangeAmount,
                dialog.PaymentLines,
                SelectedInboundOrder.RevisionNumber);
            System.Diagnostics.Debug.WriteLine(
                $"BelreVia branch call-center payment started id={SelectedInboundOrder.Id} name={SelectedInboundOrder.Name} total={SelectedInboundOrder.AmountTotal:N2} method={dialog.PaymentMethodCode} received={dialog.AmountReceived:N2} paid={dialog.AmountPaid:N2} change={dialog.ChangeAmount:N2} lines={dialog.PaymentLines.Count}");
            var result = await _branchCallCenterOrdersApiClient.PayAsync(SelectedInboundOrder.Id, request, token);
            InboundStatusMessage = "Payment recorded: " + result.Message;
            LastSyncMessage = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine(
                $"BelreVia branch call-center payment backend response order={result.CallCenterOrderId} linked={result.LinkedPosOrderId}/{result.LinkedPosOrderName} status={result.PaymentStatus}/{result.BranchStatus} amountPaid={result.AmountPaid:N2} change={result.ChangeAmount:N2} message={result.Message}");
            // The selected order is reloaded before the list, so the detail view and the rows both
            // show the state returned after payment.
            await ReloadSelectedInboundOrderAsync(token);
            await RefreshInboundOrdersAsync();
        }
        catch (Exception ex)
        {
            InboundStatusMessage = "Payment failed: " + ex.Message;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center payment failed: {ex}");
            ShowBackendOperationError(
                "Call Center Payment Error",
                "POS Express could not record the call-center order payment.",
                ex);
        }
    }

    /// <summary>
    /// Gets a token and runs the freshness check, then runs the shared assignment step and asks it
    /// to reload afterwards.
    /// </summary>
    private async Task AssignInboundDeliveryAgentAsync()
    {
        var token = await GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        if (!await EnsureInboundOrderFreshAsync(token, "agent assignment"))
        {
            return;
        }

        await AssignInboundDeliveryAgentCoreAsync(token, refreshAfterAssignment: true);
    }

    /// <summary>
    /// Returns true only when AssignAgentAsync completes without throwing. No selection, no client,
    /// an empty agent list, a cancelled dialog or any exception all return false. When
    /// refreshAfterAssignment is false, the selected order and the list are not reloaded here, and
    /// the caller must do it.
    /// </summary>
    private async Task<bool> AssignInboundDeliveryAgentCoreAsync(string token, bool refreshAfterAssignment)
    {
        if (SelectedInboundOrder is null || _branchCallCenterOrdersApiClient is null)
        {
            return false;
        }

        try
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center loading allowed agents order={SelectedInboundOrder.Id}/{SelectedInboundOrder.Name} zone={SelectedInboundOrder.DeliveryZoneName}");
            // Agents are fetched for this order's id, so the list is the set the API returns for
            // that order.
            var agents = await _branchCallCenterOrdersApiClient.GetDeliveryAgentsAsync(SelectedInboundOrder.Id, token);
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center allowed agents loaded count={agents.Count}");
            foreach (var agent in agents)
            {
                System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center allowed agent id={agent.Id} name={agent.Name} code={agent.Code} phone={agent.Phone}");
            }

            // With no agents, an information box is shown and no assignment call is made.
            if (agents.Count == 0)
            {
                MessageBox.Show("No active delivery agents are allowed for this order branch/zone.", "Assign Delivery Agent", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The dialog preselects the order's current DeliveryAgentId when one is set.
            var dialog = new DeliveryAgentSelectionDialog(agents, SelectedInboundOrder.DeliveryAgentId);
            SetSafeOwner(dialog);
            if (dialog.ShowDialog() != true || dialog.SelectedAgent is null)
            {
                return false;
            }

            var selected = dialog.SelectedAgent;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center assigned agent request order={SelectedInboundOrder.Id}/{SelectedInboundOrder.Name} agent={selected.Id}/{selected.Name}");
            // The RevisionNumber is sent with the agent id, as in payment, so the order's revision
            // travels with the assignment request.
            var result = await _branchCallCenterOrdersApiClient.AssignAgentAsync(SelectedInboundOrder.Id, selected.Id, SelectedInboundOrder.RevisionNumber, token);
            InboundStatusMessage = result.Message;
            LastSyncMessage = InboundStatusMessage;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center assigned agent result order={SelectedInboundOrder.Id} agent={result.DeliveryAgentId}/{result.DeliveryAgentName} status={result.BranchStatus} message={result.Message}");
            if (refreshAfterAssignment)
            {
                await ReloadSelectedInboundOrderAsync(token);
                await RefreshInboundOrdersAsync();
            }
            return true;
        }
        catch (Exception ex)
        {
            InboundStatusMessage = "Agent assignment failed: " + ex.Message;
            System.Diagnostics.Debug.WriteLine($"BelreVia branch call-center assigned agent failed: {ex}");
            ShowBackendOperationError(
                "Call Center Delivery Agent Error",
                "POS Express could not assign the delivery agent.",
                ex);
            // Failures are reported in the status message and an error dialog, and returned as
            // false, so callers do not see the exception.
            return false;
        }
    }
}
