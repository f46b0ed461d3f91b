/*
 * Holds the order-context, payment, manager-approval and status-bar state of the main POS view
 * model, and drives opening, closing and restarting the POS session and the cashier shift. Each
 * setter normalizes its input and returns early when the value has not changed. Source mode,
 * delivery provider and payment method also save the current draft, but only when a draft service
 * exists and the model is neither initializing nor loading a draft. Session actions all go through
 * RunSessionActionAsync: it gets manager approval, reads the stored login session, calls the
 * server, and copies the returned status onto both this model and the stored session, which it
 * then saves. ChangeCashierAsync closes the cashier shift before replacing the main window with a
 * login window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Infrastructure.Services;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Once CanChangeSourceMode is false, any attempt to pick a different option is refused. A
    /// status message is set and a change notification is still raised, so a bound selector that
    /// already shows the new choice reads back the unchanged value.
    /// </summary>
    public SourceModeOption? SelectedSourceMode
    {
        get => _selectedSourceMode;
        set
        {
            if (!CanChangeSourceMode && !ReferenceEquals(value, _selectedSourceMode))
            {
                LocalDraftStatus = "Source mode locked after first action";
                OnPropertyChanged();
                return;
            }

            // Equality is by reference, so a different option instance with the same content
            // counts as a change and triggers a draft save.
            if (ReferenceEquals(_selectedSourceMode, value))
            {
                return;
            }

            _selectedSourceMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));

            // Saving is skipped while the model starts up or restores a draft, so assigning
            // restored values does not write the draft back while it is half-restored.
            if (_draftService is not null && !_isInitializing && !_isLoadingDraft)
            {
                SaveCurrentDraft();
            }
        }
    }

    /// <summary>
    /// Follows the same lock, reference-equality and draft-save rules as SelectedSourceMode, gated
    /// by CanChangeDeliveryProvider.
    /// </summary>
    public DeliveryProviderOption? SelectedDeliveryProvider
    {
        get => _selectedDeliveryProvider;
        set
        {
            if (!CanChangeDeliveryProvider && !ReferenceEquals(value, _selectedDeliveryProvider))
            {
                LocalDraftStatus = "Delivery provider locked after first action";
                OnPropertyChanged();
                return;
            }

            if (ReferenceEquals(_selectedDeliveryProvider, value))
            {
                return;
            }

            _selectedDeliveryProvider = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));

            if (_draftService is not null && !_isInitializing && !_isLoadingDraft)
            {
                SaveCurrentDraft();
            }
        }
    }

    /// <summary>
    /// Matches the order type code exactly and case-sensitively. A null order type makes both this
    /// and IsHallFulfillment false.
    /// </summary>
    public bool IsDeliveryFulfillment => SelectedOrderType?.Code == "DELIVERY";

    public bool IsHallFulfillment => SelectedOrderType?.Code == "DINE_IN";

    public bool ShowSourceModeSelector => true;

    /// <summary>
    /// The provider picker appears only for the DELIVERY order type. The source mode picker is
    /// always shown.
    /// </summary>
    public bool ShowDeliveryProviderSelector => IsDeliveryFulfillment;

    public string? SelectedPaymentMethodCode
    {
        get => _selectedPaymentMethodCode;
        set
        {
            // A null or blank value becomes "CASH", and any other value is trimmed and
            // upper-cased, so " card " is stored as "CARD". The comparison runs after
            // normalization, so setting "cash" while "CASH" is stored changes nothing and saves no
            // draft.
            var normalized = string.IsNullOrWhiteSpace(value) ? "CASH" : value.Trim().ToUpperInvariant();
            if (_selectedPaymentMethodCode == normalized)
            {
                return;
            }

            _selectedPaymentMethodCode = normalized;
            OnPropertyChanged();
            if (_draftService is not null && !_isInitializing && !_isLoadingDraft)
            {
                SaveCurrentDraft();
            }
        }
    }

    public string? PaymentStatus
    {
        get => _paymentStatus;
        private set
        {
            // The value passes through NormalizePaymentStatus before the comparison, so two inputs
            // that normalize alike do not count as a change.
            var normalized = NormalizePaymentStatus(value);
            if (_paymentStatus == normalized)
            {
                return;
            }

            _paymentStatus = normalized;
            OnPropertyChanged();
            // These dependent properties have no setters of their own here, so they are announced
            // explicitly and bindings to the editing, lock and primary-action state refresh
            // whenever the payment status changes.
            OnPropertyChanged(nameof(CanEditOrderLines));
            OnPropertyChanged(nameof(CanEditOrderContext));
            OnPropertyChanged(nameof(CanSendKitchenUpdate));
            OnPropertyChanged(nameof(IsOrderLocked));
            OnPropertyChanged(nameof(OrderLockedMessage));
            OnPropertyChanged(nameof(PrimaryActionText));
        }
    }

    public decimal AmountPaid
    {
        get => _amountPaid;
        private set
        {
            // A negative value becomes 0, and other values are rounded to 2 places with
            // decimal.Round's default banker's rounding. For example, -5 becomes 0, 12.345 becomes
            // 12.34, and 12.355 becomes 12.36.
            var normalized = value < 0 ? 0m : decimal.Round(value, 2);
            if (_amountPaid == normalized)
            {
                return;
            }

            _amountPaid = normalized;
            OnPropertyChanged();
        }
    }

    public decimal AmountReceived
    {
        get => _amountReceived;
        private set
        {
            // Uses the same clamp-and-round rule as AmountPaid, applied to the amount the customer
            // handed over.
            var normalized = value < 0 ? 0m : decimal.Round(value, 2);
            if (_amountReceived == normalized)
            {
                return;
            }

            _amountReceived = normalized;
            OnPropertyChanged();
        }
    }

    public decimal ChangeAmount
    {
        get => _changeAmount;
        private set
        {
            // Uses the same clamp-and-round rule, so change is never negative even if a caller
            // passes a shortfall.
            var normalized = value < 0 ? 0m : decimal.Round(value, 2);
            if (_changeAmount == normalized)
            {
                return;
            }

            _changeAmount = normalized;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The approval properties below have private setters, so only this class can record approval
    /// results. Each raises a notification only on a real change.
    /// </summary>
    public bool RequiresManagerApproval
    {
        get => _requiresManagerApproval;
        private set
        {
            if (_requiresManagerApproval == value)
            {
                return;
            }

            _requiresManagerApproval = value;
            OnPropertyChanged();
        }
    }

    public string? ManagerApprovalStatus
    {
        get => _managerApprovalStatus;
        private set
        {
            // The status is normalized by NormalizeApprovalStatus before the comparison, as
            // PaymentStatus is.
            var normalized = NormalizeApprovalStatus(value);
            if (_managerApprovalStatus == normalized)
            {
                return;
            }

            _managerApprovalStatus = normalized;
            OnPropertyChanged();
        }
    }

    public string? ManagerId
    {
        get => _managerId;
        private set
        {
            // String equality here is ordinal, so a value that differs only in case counts as a
            // change.
            if (_managerId == value)
            {
                return;
            }

            _managerId = value;
            OnPropertyChanged();
        }
    }

    public string? ManagerName
    {
        get => _managerName;
        private set
        {
            if (_managerName == value)
            {
                return;
            }

            _managerName = value;
            OnPropertyChanged();
        }
    }

    public string? ApprovalToken
    {
        get => _approvalToken;
        private set
        {
            if (_approvalToken == value)
            {
                return;
            }

            _approvalToken = value;
            OnPropertyChanged();
        }
    }

    public string? ApprovedBy
    {
        get => _approvedBy;
        private set
        {
            if (_approvedBy == value)
            {
                return;
            }

            _approvedBy = value;
            OnPropertyChanged();
        }
    }

    public DateTime? ApprovedAtUtc
    {
        get => _approvedAtUtc;
        private set
        {
            if (_approvedAtUtc == value)
            {
                return;
            }

            _approvedAtUtc = value;
            OnPropertyChanged();
        }
    }

    public string? ApprovalReason
    {
        get => _approvalReason;
        private set
        {
            if (_approvalReason == value)
            {
                return;
            }

            _approvalReason = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Changing a customer field also refreshes OrderContextHint. Unlike the selection setters,
    /// these setters do not save the draft.
    /// </summary>
    public string? CustomerName
    {
        get => _customerName;
        set
        {
            if (_customerName == value)
            {
                return;
            }

            _customerName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
        }
    }

    public string? CustomerPhone
    {
        get => _customerPhone;
        set
        {
            if (_customerPhone == value)
            {
                return;
            }

            _customerPhone = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
        }
    }

    public string? CustomerAddress
    {
        get => _customerAddress;
        set
        {
            if (_customerAddress == value)
            {
                return;
            }

            _customerAddress = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
        }
    }

    /// <summary>
    /// Does not affect OrderContextHint, so only its own binding refreshes.
    /// </summary>
    public string? PartnerExternalId
    {
        get => _partnerExternalId;
        set
        {
            if (_partnerExternalId == value)
            {
                return;
            }

            _partnerExternalId = value;
            OnPropertyChanged();
        }
    }

    public string? TableId
    {
        get => _tableId;
        set
        {
            if (_tableId == value)
            {
                return;
            }

            // A table id change refreshes the pending table-change notification properties, but
            // not OrderContextHint.
            _tableId = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPendingTableChangeNotification));
            OnPropertyChanged(nameof(CanNotifyTableChange));
        }
    }

    public string? TableNumber
    {
        get => _tableNumber;
        set
        {
            if (_tableNumber == value)
            {
                return;
            }

            // TableNumber refreshes OrderContextHint as well as the table-change properties,
            // because both depend on it.
            _tableNumber = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
            OnPropertyChanged(nameof(HasPendingTableChangeNotification));
            OnPropertyChanged(nameof(CanNotifyTableChange));
        }
    }

    public string? FloorName
    {
        get => _floorName;
        set
        {
            if (_floorName == value)
            {
                return;
            }

            _floorName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
        }
    }

    /// <summary>
    /// FloorId and CaptainId refresh only their own bindings, while FloorName and CaptainName also
    /// refresh OrderContextHint.
    /// </summary>
    public string? FloorId
    {
        get => _floorId;
        set
        {
            if (_floorId == value)
            {
                return;
            }

            _floorId = value;
            OnPropertyChanged();
        }
    }

    public string? CaptainId
    {
        get => _captainId;
        set
        {
            if (_captainId == value)
            {
                return;
            }

            _captainId = value;
            OnPropertyChanged();
        }
    }

    public string? CaptainName
    {
        get => _captainName;
        set
        {
            if (_captainName == value)
            {
                return;
            }

            _captainName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrderContextHint));
        }
    }

    public string? CustomerNote
    {
        get => _customerNote;
        set
        {
            if (_customerNote == value)
            {
                return;
            }

            _customerNote = value;
            OnPropertyChanged();
        }
    }

    public string? CurrentUsername
    {
        get => _currentUsername;
        // The status-bar properties write through SetStatusProperty with the field passed by
        // reference. A null or blank identity value is replaced by the placeholder "unknown"
        // before it is stored.
        private set => SetStatusProperty(ref _currentUsername, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
    }

    public string? WorkstationCode
    {
        get => _workstationCode;
        private set => SetStatusProperty(ref _workstationCode, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
    }

    public string? WorkstationName
    {
        get => _workstationName;
        private set => SetStatusProperty(ref _workstationName, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
    }

    public string? PosName
    {
        get => _posName;
        private set => SetStatusProperty(ref _posName, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
    }

    public string? SessionName
    {
        get => _sessionName;
        private set => SetStatusProperty(ref _sessionName, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
    }

    public string? BusinessDate
    {
        get => _businessDate;
        // A business date that is null or blank is stored as "unavailable", not "unknown".
        private set => SetStatusProperty(ref _businessDate, string.IsNullOrWhiteSpace(value) ? "unavailable" : value);
    }

    public int ProductsLoadedCount
    {
        get => _productsLoadedCount;
        // Counts are clamped with Math.Max, so -3 is stored as 0. The same rule applies to the
        // sync and approval counters below.
        private set => SetStatusProperty(ref _productsLoadedCount, Math.Max(0, value));
    }

    public int SyncPendingCount
    {
        get => _syncPendingCount;
        private set => SetStatusProperty(ref _syncPendingCount, Math.Max(0, value));
    }

    public int SyncFailedCount
    {
        get => _syncFailedCount;
        private set => SetStatusProperty(ref _syncFailedCount, Math.Max(0, value));
    }

    public string? LastSyncMessage
    {
        get => _lastSyncMessage;
        // A blank message is replaced with a fixed "No sync activity yet." text, so the status
        // line never shows an empty value after it is set.
        private set => SetStatusProperty(ref _lastSyncMessage, string.IsNullOrWhiteSpace(value) ? "No sync activity yet." : value);
    }

    public int ManagerApprovalAttemptCount
    {
        get => _managerApprovalAttemptCount;
        private set => SetStatusProperty(ref _managerApprovalAttemptCount, Math.Max(0, value));
    }

    public int ManagerApprovalApprovedCount
    {
        get => _managerApprovalApprovedCount;
        private set => SetStatusProperty(ref _managerApprovalApprovedCount, Math.Max(0, value));
    }

    public int ManagerApprovalRejectedCount
    {
        get => _managerApprovalRejectedCount;
        private set => SetStatusProperty(ref _managerApprovalRejectedCount, Math.Max(0, value));
    }

    public string? LastManagerApprovalMessage
    {
        get => _lastManagerApprovalMessage;
        private set => SetStatusProperty(ref _lastManagerApprovalMessage, string.IsNullOrWhiteSpace(value) ? "No manager approvals yet." : value);
    }

    public string? LastApprovedManagerName
    {
        get => _lastApprovedManagerName;
        // Only null is replaced, with an empty string, and a blank name is kept as is.
        // LastApprovedManagerStatusText then shows "none" for either case.
        private set => SetStatusProperty(ref _lastApprovedManagerName, value ?? string.Empty);
    }

    public string? ApiConnectionStatus
    {
        get => _apiConnectionStatus;
        // A blank connection status is shown as "Offline".
        private set => SetStatusProperty(ref _apiConnectionStatus, string.IsNullOrWhiteSpace(value) ? "Offline" : value);
    }

    /// <summary>
    /// Rebuilt on every read from the status properties. For example, with API "Online", user
    /// "cashier1", workstation "WS01", date "2024-01-01", 2 queued, 0 failed, no sync and 1
    /// attempt, it reads "Online | User: cashier1 | WS: WS01 | Business Date: 2024-01-01 | Queue: 2
    /// | Failed: 0 | Syncing: none | Manager Attempts: 1".
    /// </summary>
    public string CompactStatusText =>
        $"{ApiConnectionStatus} | User: {CurrentUsername} | WS: {WorkstationCode} | Business Date: {BusinessDate} | Queue: {SyncPendingCount} | Failed: {SyncFailedCount} | Syncing: {SyncInProgressOrder} | Manager Attempts: {ManagerApprovalAttemptCount}";

    public string CurrentUserStatusText => $"Current user: {CurrentUsername}";

    public string WorkstationStatusText => $"Workstation: {WorkstationCode} / {WorkstationName}";

    public string PosStatusText => $"POS: {PosName}";

    public string SessionStatusText => $"Session: {SessionName}";

    public string CashierShiftStatusText => $"Shift: {CurrentUsername} / {SessionName}";

    /// <summary>
    /// Depends on _hasOpenPosSession, which ApplySessionStatus sets. Without an open session it
    /// ignores SessionName entirely.
    /// </summary>
    public string CurrentSessionStatusText => _hasOpenPosSession ? $"Current session: {SessionName}" : "No open POS session";

    public string BusinessDateStatusText => $"Business date: {BusinessDate}";

    public string ProductsLoadedStatusText => $"Products loaded: {ProductsLoadedCount}";

    public string SyncPendingStatusText => $"Sync pending: {SyncPendingCount}";

    public string SyncFailedStatusText => $"Sync failed: {SyncFailedCount}";

    public string LastSyncStatusText => $"Last sync: {LastSyncMessage}";

    public string ManagerAttemptsStatusText => $"Manager attempts: {ManagerApprovalAttemptCount}";

    public string ManagerApprovalCountsStatusText => $"Approvals: {ManagerApprovalApprovedCount} approved / {ManagerApprovalRejectedCount} rejected";

    public string LastManagerApprovalStatusText => $"Last approval: {LastManagerApprovalMessage}";

    public string LastApprovedManagerStatusText => $"Last manager: {(string.IsNullOrWhiteSpace(LastApprovedManagerName) ? "none" : LastApprovedManagerName)}";

    public string ApiConnectionStatusText => $"API: {ApiConnectionStatus}";

    public string? SyncInProgressOrder
    {
        get => _syncInProgressOrder;
        // A blank order reference is stored as "none", which is what the compact and detailed
        // status lines display while nothing is syncing.
        private set => SetStatusProperty(ref _syncInProgressOrder, string.IsNullOrWhiteSpace(value) ? "none" : value);
    }

    public string SyncInProgressStatusText => $"Sync in progress: {SyncInProgressOrder}";

    public bool IsStatusDetailsVisible
    {
        get => _isStatusDetailsVisible;
        set
        {
            if (_isStatusDetailsVisible == value)
            {
                return;
            }

            _isStatusDetailsVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The commands are get-only, so they can be assigned only during construction and the bindings
    /// never need a change notification for them.
    /// </summary>
    public ICommand SelectCategoryCommand { get; }

    public ICommand BackToCategoriesCommand { get; }

    public ICommand AddProductCommand { get; }

    public ICommand SelectComboOptionCommand { get; }

    public ICommand CancelComboCommand { get; }

    public ICommand AddComboToOrderCommand { get; }

    public ICommand IncreaseLineQuantityCommand { get; }

    public ICommand DecreaseLineQuantityCommand { get; }

    public ICommand RemoveLineCommand { get; }

    public ICommand ClearOrderCommand { get; }

    public ICommand NewOrderCommand { get; }

    public ICommand ClearSearchCommand { get; }

    public ICommand SelectOrderTypeCommand { get; }

    public ICommand ShowCatalogCommand { get; }

    public ICommand ShowOrdersCommand { get; }

    public ICommand ShowInboundCommand { get; }

    public ICommand ShowNotificationsCommand { get; }

    public ICommand OpenPosSessionCommand { get; }

    public ICommand ClosePosSessionCommand { get; }

    public ICommand StartNewPosSessionCommand { get; }

    public ICommand ChangeCashierCommand { get; }

    public ICommand OpenNotificationCommand { get; }

    public ICommand RefreshInboundCommand { get; }

    public ICommand OpenInboundOrderCommand { get; }

    public ICommand PrintInboundOrderCommand { get; }

    public ICommand PayInboundOrderCommand { get; }

    public ICommand InboundFulfillmentActionCommand { get; }

    public ICommand AssignInboundDeliveryAgentCommand { get; }

    public ICommand ReceiveInboundOrderCommand { get; }

    public ICommand ShipInboundOrderCommand { get; }

    public ICommand DeliverInboundOrderCommand { get; }

    public ICommand PickupInboundOrderCommand { get; }

    public ICommand OpenDraftCommand { get; }

    public ICommand CancelDraftCommand { get; }

    public ICommand PrimaryOrderActionCommand { get; }

    public ICommand EditOrderNoteCommand { get; }

    public ICommand EditLineNoteCommand { get; }

    public ICommand EditDiscountCommand { get; }

    public ICommand VoidOrderCommand { get; }

    public ICommand ShowSyncCommand { get; }

    public ICommand ShowSettingsCommand { get; }

    public ICommand SavePrintSettingsCommand { get; }

    public ICommand TestPrintCommand { get; }

    public ICommand CheckPrintJobsCommand { get; }

    public ICommand ReprintCurrentReceiptCommand { get; }

    public ICommand SendKitchenUpdateCommand { get; }

    public ICommand NotifyTableChangeCommand { get; }

    public ICommand ReprintKitchenTicketsCommand { get; }

    public ICommand ReprintDraftReceiptCommand { get; }

    public ICommand PushSyncCommand { get; }

    public ICommand RetrySyncCommand { get; }

    public ICommand MockMarkSyncFailedCommand { get; }

    public ICommand EditOrderContextCommand { get; }

    public ICommand OpenTablesCommand { get; }

    /// <summary>
    /// Each step is awaited before the next, so the background workers start only after the cached
    /// catalog and the session status are loaded. RefreshPosSessionStatusAsync catches its own
    /// errors, so a failed server call does not stop the workers from starting. TriggerAutoSync
    /// runs after StartAutoSyncWorker has started the worker.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadOdooCatalogFromCacheAsync();
        await RefreshPosSessionStatusAsync();
        StartAutoSyncWorker();
        TriggerAutoSync();
        StartPrintJobPollingWorker();
        StartCallCenterOrderPollingWorker();
    }

    private async Task RefreshPosSessionStatusAsync()
    {
        // Without the API client, the local database, or a stored session that has an access
        // token, the current session display is left unchanged and nothing is reported.
        if (_authApiClient is null || _localDatabase is null)
        {
            return;
        }

        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return;
        }

        try
        {
            var status = await _authApiClient.GetPosSessionStatusAsync(session.AccessToken, "");
            // ApplySessionStatus writes the server's ids, times and shift state onto the session
            // object, so it must run before the save for those values to persist.
            ApplySessionStatus(status, session);
            await _localDatabase.SaveSessionAsync(session);
        }
        catch (Exception ex)
        {
            // Failures go only to debug output, so the UI keeps whatever session state it showed
            // before.
            Debug.WriteLine($"BelreVia session status refresh failed: {ex}");
        }
    }

    /// <summary>
    /// Copies the server status both into view-model fields and onto the given session object, but
    /// does not save the session, so callers save it afterwards. For example, SessionId 12 with
    /// name "Main" displays "Main (12)", while a SessionId of 0 or less displays "No open session".
    /// A null shift state is stored as an empty string.
    /// </summary>
    private void ApplySessionStatus(PosSessionStatusResponse status, UserSession session)
    {
        _hasOpenPosSession = status.HasOpenSession;
        _cashierShiftState = status.CashierShiftState ?? string.Empty;
        session.SessionId = status.SessionId;
        session.SessionName = status.SessionName;
        session.SessionOpenedAt = status.SessionOpenedAt;
        session.CashierShiftId = status.CashierShiftId;
        session.CashierShiftOpenedAt = status.CashierShiftOpenedAt;
        session.CashierShiftState = status.CashierShiftState ?? string.Empty;
        SessionName = status.SessionId > 0 ? $"{status.SessionName} ({status.SessionId})" : "No open session";
        BusinessDate = status.BusinessDate;
        LocalDraftStatus = status.Message;
        // Called last so that it sees every field updated above.
        OnSessionStateChanged();
    }

    /// <summary>
    /// Shared path for the open, close and start-new session actions. The action receives the
    /// access token and a prepared request and returns the new status. Manager approval is
    /// requested first, so a missing login session is only detected after a manager has approved. A
    /// denied approval ends the method with no server call.
    /// </summary>
    private async Task RunSessionActionAsync(
        string reasonCode,
        string reason,
        Func<string, PosSessionActionRequest, Task<PosSessionActionResponse>> action)
    {
        if (_authApiClient is null || _localDatabase is null)
        {
            return;
        }

        var approved = await RequestManagerApprovalAsync(
            reason,
            reasonCode,
            "Manager approval is required for POS session changes.");
        if (!approved)
        {
            return;
        }

        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            LocalDraftStatus = "Login session is missing. Sign in again.";
            return;
        }

        // The user and device fields come from the stored session and the device options, and the
        // device code and workstation name become empty strings when no device options are set.
        // StartNewPosSessionAsync copies this request with StartNew set to true.
        var request = new PosSessionActionRequest(
            session.Username,
            "desktop-manager-approved",
            false,
            _deviceOptions?.Code ?? string.Empty,
            _deviceOptions?.WorkstationName ?? string.Empty);

        try
        {
            var response = await action(session.AccessToken, request);
            // ApplySessionStatus sets LocalDraftStatus to the status message, and the next lines
            // then overwrite it with the action response's message, so the response message is
            // what remains shown.
            ApplySessionStatus(response.Status, session);
            await _localDatabase.SaveSessionAsync(session);
            LocalDraftStatus = response.Message;
        }
        catch (Exception ex)
        {
            // The catch also receives the InvalidOperationException thrown by the close prechecks,
            // so their text is shown to the user through CleanBackendMessage.
            LocalDraftStatus = CleanBackendMessage(ex);
            Debug.WriteLine($"BelreVia session action failed reason={reasonCode}: {ex}");
        }
    }

    /// <summary>
    /// Pulls a readable message from a failed server call. For an OdooHttpException whose body is a
    /// JSON object, a non-blank string "message" wins, then a non-blank string "error". For
    /// example, {"message":"","error":"Session already open"} yields "Session already open". A body
    /// that is not valid JSON raises JsonException, which is swallowed, and the result falls back
    /// to the exception's own message.
    /// </summary>
    private static string CleanBackendMessage(Exception ex)
    {
        if (ex is OdooHttpException http && !string.IsNullOrWhiteSpace(http.ResponseBody))
        {
            try
            {
                using var document = JsonDocument.Parse(http.ResponseBody);
                // A root that is not an object, or a value that is not a string, is skipped.
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                {
                    var value = message.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                {
                    var value = error.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        // Used when the exception carries no message text, so the user never sees an empty status.
        return string.IsNullOrWhiteSpace(ex.Message) ? "POS Express could not complete the session action." : ex.Message;
    }

    /// <summary>
    /// The null-forgiving operator relies on RunSessionActionAsync returning early when
    /// _authApiClient is null, because the lambda only runs after that check.
    /// </summary>
    private Task OpenPosSessionAsync() => RunSessionActionAsync(
        "pos_session_open",
        "Open POS session",
        (token, request) => _authApiClient!.OpenPosSessionAsync(token, request));

    /// <summary>
    /// The prechecks run inside the action, so they happen after manager approval and after the
    /// login session is read. Throwing here skips the server call, and the error text becomes the
    /// status message. Any queued unsynced order, or any draft that HasUnsafeBusinessDayDrafts
    /// reports, blocks the close.
    /// </summary>
    private Task ClosePosSessionAsync() => RunSessionActionAsync(
        "pos_session_close",
        "Close POS session",
        async (token, request) =>
        {
            if (_localDatabase is not null && await _localDatabase.GetPendingQueueCountAsync() > 0)
            {
                throw new InvalidOperationException("Unsynced orders exist. Sync them before closing the POS session.");
            }

            if (_draftService!.HasUnsafeBusinessDayDrafts())
            {
                throw new InvalidOperationException("Open unpaid orders exist. Complete or cancel them before closing the POS session.");
            }

            return await _authApiClient!.ClosePosSessionAsync(token, request);
        });

    /// <summary>
    /// Uses a with-expression, so the shared request is copied with StartNew set to true and the
    /// other fields are kept.
    /// </summary>
    private Task StartNewPosSessionAsync() => RunSessionActionAsync(
        "pos_session_start_new",
        "Start new POS session",
        (token, request) => _authApiClient!.StartNewPosSessionAsync(token, request with { StartNew = true }));

    /// <summary>
    /// Awaits the shift close first, and its errors are only logged, so the window switch happens
    /// even if the server did not close the shift. Dispatcher.Invoke runs the window work on the UI
    /// thread, as WPF requires. The login window is shown before the main window is closed, so at
    /// least one window stays open throughout.
    /// </summary>
    private async Task ChangeCashierAsync()
    {
        await CloseCashierShiftAsync();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var login = new BelreVia.Desktop.Views.LoginWindow();
            login.Show();
            System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w is BelreVia.Desktop.Views.MainPosWindow)?.Close();
        });
    }

    /// <summary>
    /// Returns with no server call when there is no stored session, the shift id is 0 or less, or
    /// the stored state is already "closed" in any letter case. That last check means a second call
    /// after a successful close does nothing.
    /// </summary>
    public async Task CloseCashierShiftAsync()
    {
        if (_authApiClient is null || _localDatabase is null)
        {
            return;
        }

        var session = await _localDatabase.GetSessionAsync();
        if (session is null || session.CashierShiftId <= 0 || string.Equals(session.CashierShiftState, "closed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var response = await _authApiClient.LogoutAsync(session.AccessToken, new LogoutRequest(
                session.Username,
                session.SessionId,
                session.CashierShiftId,
                _deviceOptions?.Code ?? string.Empty,
                _deviceOptions?.WorkstationName ?? string.Empty,
                "", 0, 0, ""));
            // If the server confirms the close without a close time, the local UTC time is recorded instead.
            session.CashierShiftClosedAt = response.Closed ? response.CashierShiftClosedAt ?? DateTime.UtcNow : session.CashierShiftClosedAt;
            // When the server does not confirm the close, the existing close time and state are
            // kept, but the session is still saved.
            session.CashierShiftState = response.Closed ? "closed" : session.CashierShiftState;
            await _localDatabase.SaveSessionAsync(session);
            Debug.WriteLine($"BelreVia cashier shift close result shift={session.CashierShiftId} closed={response.Closed} message={response.Message}");
        }
        catch (Exception ex)
        {
            // Errors are only logged and not rethrown, so callers such as ChangeCashierAsync carry
            // on regardless of the outcome.
            Debug.WriteLine($"BelreVia cashier shift close failed shift={session.CashierShiftId}: {ex}");
        }
    }
}
