/*
 * Exposes the bindable state of the point-of-sale screen: the current order's type, state, note,
 * discount and table, the local print settings, the selected inbound order and the notification
 * badge. Most properties are computed on each read from stored fields or other properties. Raising
 * change events for these computed values falls to the setters of their inputs, so each setter
 * names every dependent property whose text or flag it can alter. Changing the order type also
 * recalculates totals and saves the current draft. Choosing a notification starts opening it
 * without waiting for that to finish.
 */
using System;
using System.ComponentModel;
using System.Linq;
using BelreVia.Application.Contracts.Api;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// True only for hall orders whose table differs from the last one notified, and while no
    /// notification send is in flight, so a second press cannot start a parallel send.
    /// </summary>
    public bool CanNotifyTableChange => IsHallFulfillment && HasPendingTableChangeNotification && !_isSendingTableChangeNotification;
    /// <summary>
    /// Needs at least one order line and no reprint already running.
    /// </summary>
    public bool CanReprintKitchenTickets => OrderLines.Any() && !_isReprintingKitchenTickets;

    /// <summary>
    /// The order of checks decides which message wins. A paid business state is reported even when
    /// no session is open, and a missing session hides the cancelled and partial messages. An empty
    /// result means no lock message applies.
    /// </summary>
    public string OrderLockedMessage
    {
        get
        {
            // This message and the no-session message below are plain text, while the locked
            // states carry the "ORDER LOCKED" prefix.
            if (IsPaidBusinessState) return "Paid synced orders cannot be edited.";
            if (!CanSell) return "No open POS session. Please open a session first.";
            if (IsCancelledBusinessState) return "ORDER LOCKED · Cancelled or voided orders cannot be edited";
            // Partial payment yields a message that allows further collection rather than a lock.
            if (PaymentStatus == "partial") return "Partial order - remaining amount can be collected.";

            // A failed sync counts as locked only when the payment status is "paid". Any other
            // failed sync gets no message.
            return OrderState switch
            {
                "Paid" => "ORDER LOCKED · Paid orders cannot be edited",
                "SyncInProgress" => "ORDER LOCKED · Sync is in progress",
                "SyncPending" => "ORDER LOCKED · Order is waiting for sync",
                "SyncFailed" when PaymentStatus == "paid" => "ORDER LOCKED · Paid sync failed; retry or view only",
                _ => string.Empty
            };
        }
    }

    public decimal Total
    {
        get => _total;
        // No equality check here, so every assignment notifies listeners, even when the value is
        // unchanged.
        set
        {
            _total = value;
            OnPropertyChanged(nameof(Total));
        }
    }

    public string OrderNote
    {
        get => _orderNote;
        // HasOrderNote and OrderNoteDisplay are computed from the note, so they are raised here as
        // well, or their bindings would show stale text.
        set
        {
            if (_orderNote == value) return;
            _orderNote = value;
            OnPropertyChanged(nameof(OrderNote));
            OnPropertyChanged(nameof(HasOrderNote));
            OnPropertyChanged(nameof(OrderNoteDisplay));
        }
    }

    /// <summary>
    /// A note made only of whitespace counts as no note, so it gets no display line.
    /// </summary>
    public bool HasOrderNote => !string.IsNullOrWhiteSpace(OrderNote);
    public string OrderNoteDisplay => HasOrderNote ? $"Order Note: {OrderNote}" : string.Empty;
    /// <summary>
    /// Computed on every read from the current draft, which is fetched from the draft service each
    /// time. No setter in this class raises it, so bindings refresh only when another property
    /// change triggers them.
    /// </summary>
    public bool HasPendingTableChangeNotification
    {
        get
        {
            // With no draft for the current id there is nothing to compare against, so no change
            // is pending.
            var draft = _draftService.GetDraft(_currentDraftId);
            if (draft == null) return false;

            // Nulls become empty strings so that a draft never notified before compares as ""
            // against the current table.
            var lastTableId = draft.LastNotifiedTableId ?? string.Empty;
            var lastTableNumber = draft.LastNotifiedTableNumber ?? string.Empty;
            var currentTableId = TableId ?? string.Empty;
            var currentTableNumber = TableNumber ?? string.Empty;

            // A table must be set, either by id or by number. Then any difference in id or number,
            // ignoring case, counts as pending. Example: last "T1"/"5" and current "t1"/"5" give
            // false, while current "T1"/"6" gives true.
            return !string.IsNullOrWhiteSpace(currentTableId + currentTableNumber)
                   && (!string.Equals(lastTableId, currentTableId, StringComparison.OrdinalIgnoreCase)
                       || !string.Equals(lastTableNumber, currentTableNumber, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string VoidReason
    {
        get => _voidReason;
        set
        {
            if (_voidReason == value) return;
            _voidReason = value;
            OnPropertyChanged(nameof(VoidReason));
        }
    }

    /// <summary>
    /// Uses a reference comparison, so a different option object with the same content still
    /// reloads the drafts list.
    /// </summary>
    public LocalOrderStateFilterOption? SelectedOrderStateFilter
    {
        get => _selectedOrderStateFilter;
        set
        {
            if (ReferenceEquals(_selectedOrderStateFilter, value)) return;
            _selectedOrderStateFilter = value;
            OnPropertyChanged(nameof(SelectedOrderStateFilter));

            // The reload is skipped while _draftService is null, so the filter can be assigned
            // before the service is available.
            if (_draftService != null)
            {
                LoadLocalDraftsList();
            }
        }
    }

    public OrderTypeOption? SelectedOrderType
    {
        get => _selectedOrderType;
        // The lock check runs before the equality check, so re-selecting the current type is
        // allowed while locked.
        set
        {
            // Raising the event without storing the value makes a bound selector read back the old
            // type, which undoes the user's pick in the view.
            if (!CanChangeOrderType && !ReferenceEquals(value, _selectedOrderType))
            {
                LocalDraftStatus = "Order type locked after first action";
                OnPropertyChanged(nameof(SelectedOrderType));
                return;
            }

            if (ReferenceEquals(_selectedOrderType, value)) return;
            _selectedOrderType = value;
            OnPropertyChanged(nameof(SelectedOrderType));

            // Setting null clears the selection but leaves the mode texts and totals as they were,
            // and saves nothing.
            if (value != null)
            {
                OrderMode = value.DisplayName;
                OrderModeDetails = value.DetailsLabel;
                OnPropertyChanged(nameof(OrderMode));
                OnPropertyChanged(nameof(OrderModeDetails));
                // Each of these is derived from the order type, so every one must be raised after
                // the type changes.
                OnPropertyChanged(nameof(OrderContextHint));
                OnPropertyChanged(nameof(PrimaryActionText));
                OnPropertyChanged(nameof(IsDeliveryFulfillment));
                OnPropertyChanged(nameof(IsHallFulfillment));
                OnPropertyChanged(nameof(CanSendKitchenUpdate));
                OnPropertyChanged(nameof(ShowSourceModeSelector));
                OnPropertyChanged(nameof(ShowDeliveryProviderSelector));

                // Totals are recalculated before the draft is saved, so the saved draft holds
                // totals for the new type.
                RecalculateTotals();

                // No save runs during initialization or while a draft is loading, so that loading
                // a draft does not write it straight back.
                if (_draftService != null && !_isInitializing && !_isLoadingDraft)
                {
                    SaveCurrentDraft();
                }
            }
        }
    }

    /// <summary>
    /// A missing source counts as POS Express and a missing provider as "NONE". Fields that are
    /// still blank are shown as "pending" or "optional".
    /// </summary>
    public string OrderContextHint
    {
        get
        {
            var type = SelectedOrderType?.Code ?? string.Empty;
            var source = SelectedSourceMode?.Code ?? "POS_EXPRESS";
            var provider = SelectedDeliveryProvider?.Code ?? "NONE";
            var sourceLabel = source == "CALL_CENTER" ? "Call Center" : "POS Express";

            // Example: DELIVERY with no provider selected resolves to "NONE" and shows the address
            // branch, giving "Delivery · address pending" when the address is blank. The two named
            // provider codes show the source label and the phone instead.
            return type switch
            {
                "DINE_IN" => $"Dine-in · Table {(string.IsNullOrWhiteSpace(TableNumber) ? "pending" : TableNumber)} · Area {(string.IsNullOrWhiteSpace(FloorName) ? "pending" : FloorName)} · Captain {(string.IsNullOrWhiteSpace(CaptainName) ? "pending" : CaptainName)}",
                "TAKEAWAY" => $"Takeaway · {(source == "CALL_CENTER" ? "Call Center · " : string.Empty)}Customer {(string.IsNullOrWhiteSpace(CustomerName) ? "optional" : CustomerName)}",
                "PICKUP" => $"Pickup · {(source == "CALL_CENTER" ? "Call Center · " : string.Empty)}Customer {(string.IsNullOrWhiteSpace(CustomerName) ? (source == "CALL_CENTER" ? "pending" : "optional") : CustomerName)}",
                "DELIVERY" => provider switch
                {
                    "ROBOOST" => $"Delivery · {sourceLabel} · {(string.IsNullOrWhiteSpace(CustomerPhone) ? "phone pending" : CustomerPhone)}",
                    "OTHER" => $"Delivery · {sourceLabel} · {(string.IsNullOrWhiteSpace(CustomerPhone) ? "phone pending" : CustomerPhone)}",
                    _ => $"Delivery · {(string.IsNullOrWhiteSpace(CustomerAddress) ? "address pending" : CustomerAddress)}"
                },
                _ => "Order context pending"
            };
        }
    }

    /// <summary>
    /// The label depends on the order type, the order state and the source mode. A partial payment
    /// in the Active, Confirmed or Synced state overrides the type-specific label.
    /// </summary>
    public string PrimaryActionText
    {
        get
        {
            var type = SelectedOrderType?.Code;
            var source = SelectedSourceMode?.Code;
            // The "is ... or ... or" pattern applies only to OrderState, so this reads: payment is
            // partial AND the state is one of the three.
            var partial = PaymentStatus == "partial" && OrderState is "Active" or "Confirmed" or "Synced";
            if (partial) return "CONTINUE PAYMENT";

            // Unknown states fall to "CONFIRM ORDER" in every branch. Example: DINE_IN in the
            // Synced state, not partial and not finalized, reads "CLOSE / PAY TABLE", while the
            // other types read "QUEUE FOR SYNC".
            return type switch
            {
                "DINE_IN" => OrderState switch
                {
                    "Active" => "SEND ORDER",
                    "Confirmed" => "CLOSE / PAY TABLE",
                    "Paid" => "QUEUE FOR SYNC",
                    "SyncPending" => "WAITING SYNC",
                    "SyncFailed" => "RETRY SYNC",
                    "Synced" => PaymentStatus == "partial" ? "COMPLETE PAYMENT" : IsFinalizedBusinessState ? "VIEW / REPRINT" : "CLOSE / PAY TABLE",
                    "Cancelled" => "CANCELLED",
                    "Voided" => "VOIDED",
                    _ => "CONFIRM ORDER"
                },
                "DELIVERY" => OrderState switch
                {
                    "Active" => source == "CALL_CENTER" ? "ACCEPT DELIVERY" : "CONFIRM DELIVERY",
                    "Confirmed" => "MARK COLLECTED / PAY",
                    "Paid" => "QUEUE FOR SYNC",
                    "SyncPending" => "WAITING SYNC",
                    "SyncFailed" => "RETRY SYNC",
                    "Synced" => PaymentStatus == "partial" ? "COMPLETE PAYMENT" : IsFinalizedBusinessState ? "VIEW / REPRINT" : "QUEUE FOR SYNC",
                    "Cancelled" => "CANCELLED",
                    "Voided" => "VOIDED",
                    _ => "CONFIRM ORDER"
                },
                "PICKUP" => OrderState switch
                {
                    "Active" => source == "CALL_CENTER" ? "ACCEPT PICKUP" : "CONFIRM PICKUP",
                    "Confirmed" => "MARK PICKED UP / PAY",
                    "Paid" => "QUEUE FOR SYNC",
                    "SyncPending" => "WAITING SYNC",
                    "SyncFailed" => "RETRY SYNC",
                    "Synced" => PaymentStatus == "partial" ? "COMPLETE PAYMENT" : IsFinalizedBusinessState ? "VIEW / REPRINT" : "QUEUE FOR SYNC",
                    "Cancelled" => "CANCELLED",
                    "Voided" => "VOIDED",
                    _ => "CONFIRM ORDER"
                },
                "TAKEAWAY" => OrderState switch
                {
                    "Active" => source == "CALL_CENTER" ? "ACCEPT TAKEAWAY" : "PAY NOW",
                    "Paid" => "QUEUE FOR SYNC",
                    "SyncPending" => "WAITING SYNC",
                    "SyncFailed" => "RETRY SYNC",
                    "Synced" => PaymentStatus == "partial" ? "COMPLETE PAYMENT" : IsFinalizedBusinessState ? "VIEW / REPRINT" : "QUEUE FOR SYNC",
                    "Cancelled" => "CANCELLED",
                    "Voided" => "VOIDED",
                    _ => "CONFIRM ORDER"
                },
                _ => OrderState switch
                {
                    "SyncFailed" => "RETRY SYNC",
                    "Synced" => PaymentStatus == "partial" ? "COMPLETE PAYMENT" : IsFinalizedBusinessState ? "VIEW / REPRINT" : "QUEUE FOR SYNC",
                    "Cancelled" => "CANCELLED",
                    "Voided" => "VOIDED",
                    _ => "CONFIRM ORDER"
                }
            };
        }
    }

    public string LocalDraftStatus
    {
        get => _localDraftStatus;
        set
        {
            if (_localDraftStatus == value) return;
            _localDraftStatus = value;
            OnPropertyChanged(nameof(LocalDraftStatus));
        }
    }

    public MainPosViewMode CurrentViewMode
    {
        get => _currentViewMode;
        // The six Is*View flags are computed from this mode, so all of them are raised whenever it
        // changes.
        set
        {
            if (_currentViewMode == value) return;
            _currentViewMode = value;
            OnPropertyChanged(nameof(CurrentViewMode));
            OnPropertyChanged(nameof(IsCatalogView));
            OnPropertyChanged(nameof(IsOrdersView));
            OnPropertyChanged(nameof(IsInboundView));
            OnPropertyChanged(nameof(IsNotificationsView));
            OnPropertyChanged(nameof(IsSyncView));
            OnPropertyChanged(nameof(IsSettingsView));
        }
    }

    public bool IsCatalogView => CurrentViewMode == MainPosViewMode.Catalog;
    public bool IsOrdersView => CurrentViewMode == MainPosViewMode.Orders;
    public bool IsInboundView => CurrentViewMode == MainPosViewMode.Inbound;
    public bool IsNotificationsView => CurrentViewMode == MainPosViewMode.Notifications;
    public bool IsSyncView => CurrentViewMode == MainPosViewMode.Sync;
    public bool IsSettingsView => CurrentViewMode == MainPosViewMode.Settings;

    public bool PrintSettingsEnabled
    {
        get => _printSettingsEnabled;
        set
        {
            if (_printSettingsEnabled == value) return;
            _printSettingsEnabled = value;
            OnPropertyChanged(nameof(PrintSettingsEnabled));
        }
    }

    public string PrintSettingsPrinterName
    {
        get => _printSettingsPrinterName;
        set
        {
            var normalized = value ?? string.Empty;
            if (_printSettingsPrinterName == normalized) return;
            _printSettingsPrinterName = normalized;
            OnPropertyChanged(nameof(PrintSettingsPrinterName));
        }
    }

    public ReceiptWidth PrintSettingsReceiptWidth
    {
        get => _printSettingsReceiptWidth;
        set
        {
            if (_printSettingsReceiptWidth == value) return;
            _printSettingsReceiptWidth = value;
            OnPropertyChanged(nameof(PrintSettingsReceiptWidth));
        }
    }

    /// <summary>
    /// Clamped into 1 to 5 before comparing. Example: 0 is stored as 1 and 9 as 5, and if the
    /// clamped value equals the stored one, nothing is raised.
    /// </summary>
    public int PrintSettingsCopies
    {
        get => _printSettingsCopies;
        set
        {
            var normalized = Math.Clamp(value, 1, 5);
            if (_printSettingsCopies == normalized) return;
            _printSettingsCopies = normalized;
            OnPropertyChanged(nameof(PrintSettingsCopies));
        }
    }

    public bool PrintSettingsAutoPrintAfterSale
    {
        get => _printSettingsAutoPrintAfterSale;
        set
        {
            if (_printSettingsAutoPrintAfterSale == value) return;
            _printSettingsAutoPrintAfterSale = value;
            OnPropertyChanged(nameof(PrintSettingsAutoPrintAfterSale));
        }
    }

    public bool PrintSettingsEnableReceiptReprint
    {
        get => _printSettingsEnableReceiptReprint;
        set
        {
            if (_printSettingsEnableReceiptReprint == value) return;
            _printSettingsEnableReceiptReprint = value;
            OnPropertyChanged(nameof(PrintSettingsEnableReceiptReprint));
        }
    }

    /// <summary>
    /// Read from the printing service's current settings, not from the editable
    /// PrintSettingsEnableReceiptReprint field. Editing that field does not change this value until
    /// the service's settings change. With no printing service it is false.
    /// </summary>
    public bool IsReceiptReprintEnabled => _printingService?.Settings.EnableReceiptReprint ?? false;
    public string ReceiptReprintStatusMessage => IsReceiptReprintEnabled ? "Receipt reprint is enabled." : "Receipt reprint is disabled by settings.";

    public string PrintSettingsBusinessName
    {
        get => _printSettingsBusinessName;
        set
        {
            var normalized = value ?? string.Empty;
            if (_printSettingsBusinessName == normalized) return;
            _printSettingsBusinessName = normalized;
            OnPropertyChanged(nameof(PrintSettingsBusinessName));
        }
    }

    public string PrintSettingsFooterText
    {
        get => _printSettingsFooterText;
        set
        {
            var normalized = value ?? string.Empty;
            if (_printSettingsFooterText == normalized) return;
            _printSettingsFooterText = normalized;
            OnPropertyChanged(nameof(PrintSettingsFooterText));
        }
    }

    /// <summary>
    /// Blank input is stored as "Not synced", so the view never shows an empty status. Only this
    /// class can set it.
    /// </summary>
    public string PreparationPrinterConfigStatus
    {
        get => _preparationPrinterConfigStatus;
        private set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "Not synced" : value;
            if (_preparationPrinterConfigStatus == normalized) return;
            _preparationPrinterConfigStatus = normalized;
            OnPropertyChanged(nameof(PreparationPrinterConfigStatus));
        }
    }

    public string PreparationPrinterConfigLastSynced
    {
        get => _preparationPrinterConfigLastSynced;
        private set
        {
            // Blank input is shown as "Never".
            var normalized = string.IsNullOrWhiteSpace(value) ? "Never" : value;
            if (_preparationPrinterConfigLastSynced == normalized) return;
            _preparationPrinterConfigLastSynced = normalized;
            OnPropertyChanged(nameof(PreparationPrinterConfigLastSynced));
        }
    }

    public string PreparationPrinterConfigError
    {
        get => _preparationPrinterConfigError;
        private set
        {
            // Null becomes an empty string, which the view can treat as "no error".
            var normalized = value ?? string.Empty;
            if (_preparationPrinterConfigError == normalized) return;
            _preparationPrinterConfigError = normalized;
            OnPropertyChanged(nameof(PreparationPrinterConfigError));
        }
    }

    public BranchCallCenterOrderDto? SelectedInboundOrder
    {
        get => _selectedInboundOrder;
        // Every summary and capability below is computed from this order, so each is raised here,
        // then RaiseInboundCommandState refreshes the command states that depend on the selection.
        private set
        {
            if (_selectedInboundOrder == value) return;
            _selectedInboundOrder = value;
            OnPropertyChanged(nameof(SelectedInboundOrder));
            OnPropertyChanged(nameof(HasSelectedInboundOrder));
            OnPropertyChanged(nameof(SelectedInboundOrderHeader));
            OnPropertyChanged(nameof(SelectedInboundCustomerSummary));
            OnPropertyChanged(nameof(SelectedInboundAddressSummary));
            OnPropertyChanged(nameof(SelectedInboundDeliveryAssignmentSummary));
            OnPropertyChanged(nameof(SelectedInboundTotalsSummary));
            OnPropertyChanged(nameof(CanPrintInboundOrder));
            OnPropertyChanged(nameof(CanCollectInboundPayment));
            OnPropertyChanged(nameof(CanAssignInboundDeliveryAgent));
            OnPropertyChanged(nameof(CanShipInboundDeliveryOrder));
            OnPropertyChanged(nameof(CanDeliverInboundDeliveryOrder));
            OnPropertyChanged(nameof(CanPickupInboundOrder));
            OnPropertyChanged(nameof(CanRunInboundFulfillmentAction));
            OnPropertyChanged(nameof(InboundFulfillmentActionLabel));
            RaiseInboundCommandState();
        }
    }

    public bool HasSelectedInboundOrder => SelectedInboundOrder is not null;
    public bool CanPrintInboundOrder => SelectedInboundOrder is not null;
    /// <summary>
    /// Payment can be collected while the order is unpaid and neither its state nor its branch
    /// status is cancelled, whatever its fulfillment mode.
    /// </summary>
    public bool CanCollectInboundPayment => SelectedInboundOrder is not null
                                          && !string.Equals(SelectedInboundOrder.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)
                                          && !string.Equals(SelectedInboundOrder.State, "cancelled", StringComparison.OrdinalIgnoreCase)
                                          && !string.Equals(SelectedInboundOrder.BranchStatus, "cancelled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An agent can still be assigned, or reassigned, while a delivery order is not cancelled,
    /// shipped or delivered. Whether an agent is already set does not matter here.
    /// </summary>
    public bool CanAssignInboundDeliveryAgent => SelectedInboundOrder is not null
                                               && SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
                                               && !string.Equals(SelectedInboundOrder.State, "cancelled", StringComparison.OrdinalIgnoreCase)
                                               && !string.Equals(SelectedInboundOrder.BranchStatus, "cancelled", StringComparison.OrdinalIgnoreCase)
                                               && !string.Equals(SelectedInboundOrder.BranchStatus, "shipped", StringComparison.OrdinalIgnoreCase)
                                               && !string.Equals(SelectedInboundOrder.BranchStatus, "delivered", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Shipping needs an assigned agent, and the order must not be shipped, delivered or cancelled
    /// yet.
    /// </summary>
    public bool CanShipInboundDeliveryOrder => SelectedInboundOrder is not null
                                           && SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
                                           && !string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryAgentId)
                                           && !string.Equals(SelectedInboundOrder.BranchStatus, "shipped", StringComparison.OrdinalIgnoreCase)
                                           && !string.Equals(SelectedInboundOrder.BranchStatus, "delivered", StringComparison.OrdinalIgnoreCase)
                                           && !string.Equals(SelectedInboundOrder.BranchStatus, "cancelled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Delivering is allowed only after shipping, with an agent still assigned.
    /// </summary>
    public bool CanDeliverInboundDeliveryOrder => SelectedInboundOrder is not null
                                               && SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
                                               && !string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryAgentId)
                                               && string.Equals(SelectedInboundOrder.BranchStatus, "shipped", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Pickup stays available until the branch status reads picked_up or the order is cancelled.
    /// </summary>
    public bool CanPickupInboundOrder => SelectedInboundOrder is not null
                                      && SelectedInboundOrder.FulfillmentMode.Equals("pickup", StringComparison.OrdinalIgnoreCase)
                                      && !string.Equals(SelectedInboundOrder.BranchStatus, "picked_up", StringComparison.OrdinalIgnoreCase)
                                      && !string.Equals(SelectedInboundOrder.BranchStatus, "cancelled", StringComparison.OrdinalIgnoreCase)
                                      && !string.Equals(SelectedInboundOrder.State, "cancelled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The last clause also enables the action for an open delivery order that has no agent yet.
    /// Example: delivery, no agent, branch status "new" makes ship and deliver both false, yet this
    /// is true and the label reads "SHIP".
    /// </summary>
    public bool CanRunInboundFulfillmentAction => CanShipInboundDeliveryOrder || CanDeliverInboundDeliveryOrder || CanPickupInboundOrder
                                               || (SelectedInboundOrder is not null
                                                   && SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
                                                   && string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryAgentId)
                                                   && !string.Equals(SelectedInboundOrder.BranchStatus, "shipped", StringComparison.OrdinalIgnoreCase)
                                                   && !string.Equals(SelectedInboundOrder.BranchStatus, "delivered", StringComparison.OrdinalIgnoreCase)
                                                   && !string.Equals(SelectedInboundOrder.BranchStatus, "cancelled", StringComparison.OrdinalIgnoreCase)
                                                   && !string.Equals(SelectedInboundOrder.State, "cancelled", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Case-insensitive checks on the fulfillment mode. Any mode other than pickup or delivery, and
    /// no selection at all, keep the generic "FULFILL" label.
    /// </summary>
    public string InboundFulfillmentActionLabel
    {
        get
        {
            if (SelectedInboundOrder is null)
                return "FULFILL";

            if (SelectedInboundOrder.FulfillmentMode.Equals("pickup", StringComparison.OrdinalIgnoreCase))
                return string.Equals(SelectedInboundOrder.BranchStatus, "picked_up", StringComparison.OrdinalIgnoreCase) ? "PICKED UP" : "PICK UP";

            if (SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase))
                return string.Equals(SelectedInboundOrder.BranchStatus, "shipped", StringComparison.OrdinalIgnoreCase) ? "DELIVER" : "SHIP";

            return "FULFILL";
        }
    }
    public bool IsLoadingInboundOrders
    {
        get => _isLoadingInboundOrders;
        private set
        {
            if (_isLoadingInboundOrders == value) return;
            _isLoadingInboundOrders = value;
            OnPropertyChanged(nameof(IsLoadingInboundOrders));
        }
    }

    /// <summary>
    /// HasUnreadNotifications and NotificationsButtonLabel are derived from the count, so they are
    /// raised with it. Example: a count of 3 gives "NOTIFICATIONS 3", and 0 gives "NOTIFICATIONS".
    /// </summary>
    public int UnreadNotificationCount
    {
        get => _unreadNotificationCount;
        private set
        {
            if (_unreadNotificationCount == value) return;
            _unreadNotificationCount = value;
            OnPropertyChanged(nameof(UnreadNotificationCount));
            OnPropertyChanged(nameof(HasUnreadNotifications));
            OnPropertyChanged(nameof(NotificationsButtonLabel));
        }
    }

    public bool HasUnreadNotifications => UnreadNotificationCount > 0;
    public string NotificationsButtonLabel => HasUnreadNotifications ? $"NOTIFICATIONS {UnreadNotificationCount}" : "NOTIFICATIONS";

    public PosNotificationListItem? SelectedNotification
    {
        get => _selectedNotification;
        // Re-selecting the same item does nothing, and clearing the selection opens nothing.
        set
        {
            if (ReferenceEquals(_selectedNotification, value)) return;
            _selectedNotification = value;
            OnPropertyChanged(nameof(SelectedNotification));
            // The open task is discarded rather than awaited, so the setter returns at once, and
            // any failure inside OpenNotificationAsync does not reach the caller.
            if (value is not null)
                _ = OpenNotificationAsync(value);
        }
    }

    public string InboundStatusMessage
    {
        get => _inboundStatusMessage;
        private set
        {
            var normalized = value ?? string.Empty;
            if (_inboundStatusMessage == normalized) return;
            _inboundStatusMessage = normalized;
            OnPropertyChanged(nameof(InboundStatusMessage));
        }
    }
    /// <summary>
    /// Shows the branch status as stored, while the fulfillment mode is shown in upper case.
    /// </summary>
    public string SelectedInboundOrderHeader => SelectedInboundOrder is null ? "Select an inbound order" : $"{SelectedInboundOrder.Name} · {SelectedInboundOrder.FulfillmentMode.ToUpperInvariant()} · {SelectedInboundOrder.BranchStatus}";
    public string SelectedInboundCustomerSummary => SelectedInboundOrder is null ? string.Empty : $"{SelectedInboundOrder.CustomerName} · {SelectedInboundOrder.CustomerPhone}";
    /// <summary>
    /// Delivery orders show the customer address, and any other mode shows the target branch code
    /// for pickup.
    /// </summary>
    public string SelectedInboundAddressSummary => SelectedInboundOrder is null ? string.Empty : SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase) ? SelectedInboundOrder.CustomerAddress : $"Pickup branch: {SelectedInboundOrder.TargetBranchCode}";
    /// <summary>
    /// Optional parts are left out rather than shown blank. Example: no zone, an agent named A, and
    /// no phone or assignment time give "Zone: not assigned - Agent: A".
    /// </summary>
    public string SelectedInboundDeliveryAssignmentSummary => SelectedInboundOrder is null || !SelectedInboundOrder.FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
        ? string.Empty
        : $"{(string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryZoneName) ? "Zone: not assigned" : $"Zone: {SelectedInboundOrder.DeliveryZoneName}")} - {(string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryAgentName) ? "Agent: not assigned" : $"Agent: {SelectedInboundOrder.DeliveryAgentName}")}{(string.IsNullOrWhiteSpace(SelectedInboundOrder.DeliveryAgentPhone) ? string.Empty : $" - {SelectedInboundOrder.DeliveryAgentPhone}")}{(string.IsNullOrWhiteSpace(SelectedInboundOrder.AssignedAt) ? string.Empty : $" - Assigned {SelectedInboundOrder.AssignedAt}")}";
    /// <summary>
    /// All amounts are formatted with N2, that is, two decimals with group separators.
    /// </summary>
    public string SelectedInboundTotalsSummary => SelectedInboundOrder is null ? string.Empty : $"Subtotal {SelectedInboundOrder.AmountUntaxed:N2} · Tax {SelectedInboundOrder.AmountTax:N2} · Delivery Fee {SelectedInboundOrder.DeliveryFee:N2} · Total {SelectedInboundOrder.AmountTotal:N2} · Fulfillment Status {SelectedInboundOrder.BranchStatus} · Payment Status {SelectedInboundOrder.PaymentStatus}";

    /// <summary>
    /// Blank or null becomes "Active", so the label and lock checks always see a state. Every
    /// editability flag, the lock message and the action text depend on this state and are raised
    /// here.
    /// </summary>
    public string OrderState
    {
        get => _orderState;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "Active" : value;
            if (_orderState == normalized) return;
            _orderState = normalized;
            OnPropertyChanged(nameof(OrderState));
            OnPropertyChanged(nameof(OrderStatus));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(CanChangeOrderType));
            OnPropertyChanged(nameof(CanChangeSourceMode));
            OnPropertyChanged(nameof(CanChangeDeliveryProvider));
            OnPropertyChanged(nameof(CanEditOrderLines));
            OnPropertyChanged(nameof(CanEditOrderContext));
            OnPropertyChanged(nameof(CanSendKitchenUpdate));
            OnPropertyChanged(nameof(IsOrderLocked));
            OnPropertyChanged(nameof(OrderLockedMessage));
        }
    }

    /// <summary>
    /// Upper-cased copy of OrderState for display, refreshed by the OrderState setter.
    /// </summary>
    public string OrderStatus => OrderState.ToUpperInvariant();

    /// <summary>
    /// Negative input is stored as 0, so -5 becomes 0. Discount is raised as well, since it changes
    /// together with this amount.
    /// </summary>
    public decimal DiscountAmount
    {
        get => _discountAmount;
        set
        {
            var normalized = value < 0 ? 0 : value;
            if (_discountAmount == normalized) return;
            _discountAmount = normalized;
            OnPropertyChanged(nameof(DiscountAmount));
            OnPropertyChanged(nameof(Discount));
        }
    }
}
