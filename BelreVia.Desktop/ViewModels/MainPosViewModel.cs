/*
 * Holds the state behind a point-of-sale screen: the current order's money figures, the category,
 * product and combo browsing modes, session and sync status, print settings, and the collections
 * the view binds to. The constructor resolves optional services from App.Services when a container
 * exists and binds each command to its handler. It then fills the option lists with
 * _isInitializing set, so fee setters do not recalculate or save while that runs. It either
 * restores the latest active draft or recalculates totals and saves the new one. Setters raise
 * PropertyChanged for themselves and for the computed properties that read them. Exact,
 * case-sensitive order-state and payment-status strings decide which editing actions are allowed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Common;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using Microsoft.Data.Sqlite;
using SqliteParameter = Microsoft.Data.Sqlite.SqliteParameter;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    private const bool PrintJobPollingEnabledByDefault = true;
    private bool _isComboChooserMode;
    private PosProductTile? _activeComboProduct;
    private decimal _subtotal;
    private decimal _discount;
    private decimal _taxRatePercent;
    private decimal _taxes;
    private decimal _deliveryFee;
    private decimal _dineInServiceFee;
    private decimal _total;
    private bool _isSearchMode;
    /// <summary>
    /// While true, the SearchText setter stores and announces the new text but does not call
    /// ApplySearch.
    /// </summary>
    private bool _isClearingSearch;
    private OrderTypeOption? _selectedOrderType;
    private readonly ILocalOrderDraftService _draftService;
    private readonly ICustomerApiClient? _customerApiClient;
    private readonly ITableAvailabilityApiClient? _tableAvailabilityApiClient;
    private readonly IBranchCallCenterOrdersApiClient? _branchCallCenterOrdersApiClient;
    /// <summary>
    /// Guard flag read by the DeliveryFee and DineInServiceFee setters. While it or _isInitializing
    /// is set, assigning a fee only stores and announces it, without recalculating totals or saving
    /// the draft.
    /// </summary>
    private bool _isLoadingDraft;
    /// <summary>
    /// Set for the seeding steps in the constructor and cleared before the draft is loaded or
    /// saved, so fee assignments during seeding cause no recalculation or save.
    /// </summary>
    private bool _isInitializing;
    private bool _isCatalogLoaded;
    private bool _isSyncing;
    private bool _isPrimaryOrderActionRunning;
    private bool _isSendingKitchenUpdate;
    private bool _isSendingTableChangeNotification;
    private bool _isReprintingKitchenTickets;
    private bool _isPrintingPreparationVoid;
    private bool _isStartingNewOrder;
    private string _orderNote;
    private decimal _discountAmount;
    private int _currentSequenceNumber;
    private decimal _amountPaid;
    private decimal _amountReceived;
    private decimal _changeAmount;
    private bool _requiresManagerApproval;
    private string? _managerId;
    private string? _managerName;
    private string? _approvalToken;
    private string? _approvedBy;
    private DateTime? _approvedAtUtc;
    private string? _approvalReason;
    private string? _voidReason;
    private LocalOrderStateFilterOption? _selectedOrderStateFilter;
    private SourceModeOption? _selectedSourceMode;
    private DeliveryProviderOption? _selectedDeliveryProvider;
    private string? _customerName;
    private string? _customerPhone;
    private string? _customerAddress;
    private string? _partnerExternalId;
    private string? _tableId;
    private string? _tableNumber;
    private string? _floorId;
    private string? _floorName;
    private string? _captainId;
    private string? _captainName;
    private string? _customerNote;
    private int _productsLoadedCount;
    private int _syncPendingCount;
    private int _syncFailedCount;
    private int _managerApprovalAttemptCount;
    private int _managerApprovalApprovedCount;
    private int _managerApprovalRejectedCount;
    private bool _isStatusDetailsVisible;
    private CancellationTokenSource? _autoSyncCts;
    private Task? _autoSyncTask;
    private CancellationTokenSource? _printJobPollingCts;
    private Task? _printJobPollingTask;
    private CancellationTokenSource? _callCenterOrderPollingCts;
    private Task? _callCenterOrderPollingTask;
    private bool _isCategoryMode = true;
    private string _selectedCategoryName = "CATEGORIES";
    private string _searchText = string.Empty;
    /// <summary>
    /// Starts equal to the initial _selectedCategoryName, just as _wasCategoryModeBeforeSearch
    /// starts equal to the initial _isCategoryMode.
    /// </summary>
    private string _previousCategoryNameBeforeSearch = "CATEGORIES";
    private bool _wasCategoryModeBeforeSearch = true;
    /// <summary>
    /// The "N" format gives 32 hexadecimal digits with no hyphens, so each new view model starts
    /// with its own draft id.
    /// </summary>
    private string _currentDraftId = Guid.NewGuid().ToString("N");
    private string _localDraftStatus = "Draft not saved yet";
    private MainPosViewMode _currentViewMode = MainPosViewMode.Catalog;
    /// <summary>
    /// These defaults are the exact strings the Can* properties compare against with ==, so
    /// "active" or "Unpaid" would not match "Active" or "unpaid".
    /// </summary>
    private string _orderState = "Active";
    private string _selectedPaymentMethodCode = "CASH";
    private string _paymentStatus = "unpaid";
    private string _managerApprovalStatus = "none";
    private string _currentUsername = "unknown";
    private string _workstationCode = "unknown";
    private string _workstationName = "unknown";
    private string _posName = "unknown";
    private string _sessionName = "unknown";
    private string _businessDate = "unavailable";
    private string _lastSyncMessage = "No sync activity yet.";
    private string _lastManagerApprovalMessage = "No manager approvals yet.";
    private string _lastApprovedManagerName = string.Empty;
    private string _apiConnectionStatus = "Offline";
    private string _syncInProgressOrder = "none";
    /// <summary>
    /// Count 1 with maximum 1 makes each of these gates a one-at-a-time lock for async callers.
    /// </summary>
    private readonly SemaphoreSlim _autoSyncGate = new(1, 1);
    /// <summary>
    /// Starts at zero, so a WaitAsync on it does not complete until Release is called.
    /// </summary>
    private readonly SemaphoreSlim _autoSyncSignal = new(0);
    private readonly SemaphoreSlim _printJobCheckGate = new(1, 1);
    private readonly SemaphoreSlim _callCenterOrderPollingGate = new(1, 1);
    private readonly ILocalDatabase? _localDatabase;
    private readonly DeviceOptions? _deviceOptions;
    private readonly IAuthApiClient? _authApiClient;
    private readonly IPosPrintingService? _printingService;
    private readonly PrintJobProcessorService? _printJobProcessorService;
    /// <summary>
    /// These three are created directly instead of being resolved from App.Services, so they exist
    /// even when no container is set.
    /// </summary>
    private readonly IManagerApprovalService _managerApprovalService = new OdooManagerApprovalService();
    private readonly IErrorDialogService _errorDialogService = new WpfErrorDialogService();
    private readonly SqlitePosNotificationService _notificationService = new();
    private bool _isCheckingPrintJobs;
    private string _printSettingsPrinterName = string.Empty;
    private ReceiptWidth _printSettingsReceiptWidth = ReceiptWidth.Mm80;
    private int _printSettingsCopies = 1;
    private bool _printSettingsAutoPrintAfterSale = true;
    private bool _printSettingsEnabled;
    private bool _printSettingsEnableReceiptReprint;
    private string _printSettingsBusinessName = "POS Express";
    private string _printSettingsFooterText = "Thank you";
    private string _preparationPrinterConfigStatus = "Not synced";
    private string _preparationPrinterConfigLastSynced = "Never";
    private string _preparationPrinterConfigError = string.Empty;
    private string _inboundStatusMessage = "No inbound call-center orders loaded.";
    private BranchCallCenterOrderDto? _selectedInboundOrder;
    private bool _isLoadingInboundOrders;
    private string _cashierShiftState = string.Empty;
    private bool _showAvailableStockOnItems = true;
    private bool _blockSaleWhenOutOfStock = true;
    private int _unreadNotificationCount;
    private PosNotificationListItem? _selectedNotification;
    private bool _hasOpenPosSession;
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so the product ids "ab12" and "AB12" find the same
    /// combo group list.
    /// </summary>
    private readonly Dictionary<string, List<ComboGroup>> _comboGroupsByParentProductId =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lets the view model be created with no arguments by passing a new
    /// SqliteLocalOrderDraftService to the main constructor.
    /// </summary>
    public MainPosViewModel()
        : this(new SqliteLocalOrderDraftService())
    {
    }

    /// <summary>
    /// Plain auto-properties with no change notification, so a new value assigned here will not
    /// refresh bindings by itself.
    /// </summary>
    public string CurrentOrderNumber { get; set; } = "8";
    public string OrderMode { get; set; } = "DINE IN";
    public string OrderModeDetails { get; set; } = "2";
    public ObservableCollection<LocalOrderStateFilterOption> OrderStateFilters { get; } = new();
    public ObservableCollection<OrderTypeOption> OrderTypes { get; } = new();
    public ObservableCollection<ActiveOrderLine> OrderLines { get; } = new();
    public ObservableCollection<LocalOrderPaymentLine> PaymentLines { get; } = new();
    public ObservableCollection<PosCategoryTile> Categories { get; } = new();
    public ObservableCollection<PosProductTile> Products { get; } = new();
    public ObservableCollection<PosProductTile> VisibleProducts { get; } = new();
    public ObservableCollection<ComboChoiceGroup> ActiveComboGroups { get; } = new();
    public ObservableCollection<PaymentMethod> PaymentMethods { get; } = new();
    public ObservableCollection<LocalOrderDraftListItem> LocalDrafts { get; } = new();
    public ObservableCollection<LocalOrderDraftListItem> SyncQueueOrders { get; } = new();
    public ObservableCollection<BranchCallCenterOrderListItem> InboundOrders { get; } = new();
    public ObservableCollection<BranchCallCenterOrderLineItem> InboundOrderLines { get; } = new();
    public ObservableCollection<PosNotificationListItem> Notifications { get; } = new();
    public ObservableCollection<string> AvailablePrinterNames { get; } = new();
    /// <summary>
    /// Offers both receipt widths. The default stored setting, _printSettingsReceiptWidth, is Mm80.
    /// </summary>
    public ObservableCollection<ReceiptWidth> ReceiptWidthOptions { get; } = new()
    {
        ReceiptWidth.Mm58,
        ReceiptWidth.Mm80
    };
    public ObservableCollection<PreparationPrinterConfig> PreparationPrinters { get; } = new();
    public ObservableCollection<SourceModeOption> SourceModes { get; } = new();
    public ObservableCollection<DeliveryProviderOption> DeliveryProviders { get; } = new();

    /// <summary>
    /// Builds the view model around the given draft service. Setup runs in a fixed order: services
    /// first, then commands, then seeding with _isInitializing set, then loading or creating the
    /// draft.
    /// </summary>
    public MainPosViewModel(ILocalOrderDraftService draftService)
    {
        _draftService = draftService;

        // When App.Services is null, every service field below stays null, which is why they are
        // declared nullable.
        if (App.Services != null)
        {
            _localDatabase = App.Services.GetService<ILocalDatabase>();
            // GetService returns null for an unregistered service, and ?.Value then leaves
            // _deviceOptions null instead of throwing.
            _deviceOptions = App.Services.GetService<IOptions<DeviceOptions>>()?.Value;
            _customerApiClient = App.Services.GetService<ICustomerApiClient>();
            _tableAvailabilityApiClient = App.Services.GetService<ITableAvailabilityApiClient>();
            _printingService = App.Services.GetService<IPosPrintingService>();
            _printJobProcessorService = App.Services.GetService<PrintJobProcessorService>();
            _branchCallCenterOrdersApiClient = App.Services.GetService<IBranchCallCenterOrdersApiClient>();
            _authApiClient = App.Services.GetService<IAuthApiClient>();
        }

        // Each command wraps a handler. Handlers that take a parameter receive the command
        // parameter, and the others discard it with _.
        SelectCategoryCommand = new RelayCommand(SelectCategory);
        BackToCategoriesCommand = new RelayCommand(_ => BackToCategories());
        AddProductCommand = new RelayCommand(AddProduct);
        SelectComboOptionCommand = new RelayCommand(SelectComboOption);
        CancelComboCommand = new RelayCommand(_ => CancelComboChooser());
        // The CanExecute delegate is CanAddActiveCombo, so the add button follows whether every
        // required combo group has a choice.
        AddComboToOrderCommand = new RelayCommand(_ => AddActiveComboToOrder(), _ => CanAddActiveCombo);
        IncreaseLineQuantityCommand = new RelayCommand(IncreaseLineQuantity);
        DecreaseLineQuantityCommand = new RelayCommand(DecreaseLineQuantity);
        RemoveLineCommand = new RelayCommand(RemoveLine);
        ClearOrderCommand = new RelayCommand(_ => ClearOrder());
        NewOrderCommand = new RelayCommand(_ => NewOrder());
        ClearSearchCommand = new RelayCommand(_ => ClearSearch());
        SelectOrderTypeCommand = new RelayCommand(SelectOrderType);
        // The async handler's task is assigned to a discard, so Execute returns right away while
        // the work continues.
        PrimaryOrderActionCommand = new RelayCommand(_ => _ = ExecutePrimaryOrderActionAsync());
        ShowCatalogCommand = new RelayCommand(_ => ShowCatalog());
        ShowOrdersCommand = new RelayCommand(_ => ShowOrders());
        ShowInboundCommand = new RelayCommand(_ => _ = ShowInboundAsync());
        OpenPosSessionCommand = new RelayCommand(_ => _ = OpenPosSessionAsync());
        ClosePosSessionCommand = new RelayCommand(_ => _ = ClosePosSessionAsync());
        StartNewPosSessionCommand = new RelayCommand(_ => _ = StartNewPosSessionAsync());
        ChangeCashierCommand = new RelayCommand(_ => _ = ChangeCashierAsync());
        ShowNotificationsCommand = new RelayCommand(_ => ShowNotifications());
        OpenNotificationCommand = new RelayCommand(parameter => OpenNotificationAsync(parameter));
        RefreshInboundCommand = new RelayCommand(_ => _ = RefreshInboundOrdersAsync());
        OpenInboundOrderCommand = new RelayCommand(parameter => OpenInboundOrderAsync(parameter));
        PrintInboundOrderCommand = new RelayCommand(_ => _ = PrintInboundOrderAsync(), _ => SelectedInboundOrder != null);
        PayInboundOrderCommand = new RelayCommand(_ => _ = PayInboundOrderAsync(), _ => CanCollectInboundPayment);
        InboundFulfillmentActionCommand = new RelayCommand(_ => _ = ExecuteInboundFulfillmentActionAsync(), _ => CanRunInboundFulfillmentAction);
        AssignInboundDeliveryAgentCommand = new RelayCommand(_ => _ = AssignInboundDeliveryAgentAsync(), _ => CanAssignInboundDeliveryAgent);
        ReceiveInboundOrderCommand = new RelayCommand(_ => _ = ReceiveInboundOrderAsync(), _ => SelectedInboundOrder != null);
        ShipInboundOrderCommand = new RelayCommand(_ => _ = UpdateInboundFulfillmentAsync("ship"), _ => CanShipInboundDeliveryOrder);
        DeliverInboundOrderCommand = new RelayCommand(_ => _ = UpdateInboundFulfillmentAsync("deliver"), _ => CanDeliverInboundDeliveryOrder);
        PickupInboundOrderCommand = new RelayCommand(_ => _ = UpdateInboundFulfillmentAsync("pickup"), _ => CanPickupInboundOrder);
        OpenDraftCommand = new RelayCommand(OpenDraft);
        CancelDraftCommand = new RelayCommand(CancelDraft);
        EditOrderNoteCommand = new RelayCommand(_ => EditOrderNote());
        EditLineNoteCommand = new RelayCommand(EditLineNote);
        EditDiscountCommand = new RelayCommand(_ => EditDiscount());
        VoidOrderCommand = new RelayCommand(_ => VoidOrder());
        ShowSyncCommand = new RelayCommand(_ => ShowSync());
        ShowSettingsCommand = new RelayCommand(_ => _ = ShowSettingsAsync());
        SavePrintSettingsCommand = new RelayCommand(_ => SavePrintSettings());
        TestPrintCommand = new RelayCommand(_ => _ = TestPrintAsync());
        // Disabled while _isCheckingPrintJobs is true. That flag is not announced through
        // PropertyChanged here.
        CheckPrintJobsCommand = new RelayCommand(_ => _ = CheckPrintJobsAsync(), _ => !_isCheckingPrintJobs);
        ReprintCurrentReceiptCommand = new RelayCommand(_ => _ = ReprintCurrentReceiptAsync(), _ => IsReceiptReprintEnabled);
        SendKitchenUpdateCommand = new RelayCommand(_ => _ = SendKitchenUpdateAsync());
        NotifyTableChangeCommand = new RelayCommand(_ => _ = NotifyTableChangeAsync());
        ReprintKitchenTicketsCommand = new RelayCommand(_ => _ = ReprintKitchenTicketsAsync());
        ReprintDraftReceiptCommand = new RelayCommand(
            parameter => ReprintDraftReceiptAsync(parameter),
            _ => IsReceiptReprintEnabled);
        PushSyncCommand = new RelayCommand(parameter => PushSyncAsync(parameter));
        RetrySyncCommand = new RelayCommand(RetrySync);
        MockMarkSyncFailedCommand = new RelayCommand(MockMarkSyncFailed);
        EditOrderContextCommand = new RelayCommand(_ => _ = EditOrderContextAsync());
        OpenTablesCommand = new RelayCommand(_ => _ = OpenTablesAsync());
        // The flag only stays set for the seeding and loading steps, so setters called from them
        // skip recalculation and saving.
        _isInitializing = true;
        SeedOrderTypes();
        SeedSourceModes();
        SeedDeliveryProviders();
        SeedOrderStateFilters();
        LoadPrintSettingsForUi();
        LoadNotifications();
        _isInitializing = false;
        // Totals are recalculated and the draft saved here only when TryLoadLatestActiveDraft
        // returns false. A restored draft skips both calls.
        if (!TryLoadLatestActiveDraft())
        {
            RecalculateTotals();
            SaveCurrentDraft();
        }
    }

    /// <summary>
    /// IsProductMode is computed from this flag, so a change here also raises PropertyChanged for
    /// IsProductMode.
    /// </summary>
    public bool IsCategoryMode
    {
        get => _isCategoryMode;
        set
        {
            if (_isCategoryMode == value)
                return;

            _isCategoryMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsProductMode));
        }
    }

    /// <summary>
    /// Raises change notifications for the five computed properties that read this flag or the
    /// active combo, so the combo panel's title, prices and add button refresh together.
    /// </summary>
    public bool IsComboChooserMode
    {
        get => _isComboChooserMode;
        set
        {
            if (_isComboChooserMode == value)
                return;

            _isComboChooserMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsProductMode));
            OnPropertyChanged(nameof(ComboChooserTitle));
            OnPropertyChanged(nameof(ActiveComboBasePriceText));
            OnPropertyChanged(nameof(ActiveComboTotalText));
            OnPropertyChanged(nameof(CanAddActiveCombo));
        }
    }

    /// <summary>
    /// True only when both modes are off. For example, category mode false and combo chooser false
    /// gives true, while either mode on gives false.
    /// </summary>
    public bool IsProductMode => !IsCategoryMode && !IsComboChooserMode;

    public string ComboChooserTitle => _activeComboProduct == null ? "Combo" : _activeComboProduct.Name;

    public string ActiveComboBasePriceText =>
        _activeComboProduct == null
            ? "Base: EGP 0.00"
            : $"Base: EGP {_activeComboProduct.Price:N2}";

    /// <summary>
    /// Adds the combo product's base price to the ExtraPrice of each group's chosen option, and
    /// skips groups with no choice. For example, base 100 with extras 15 and 0 and one group
    /// unchosen gives 115. With no active product the base counts as 0.
    /// </summary>
    public decimal ActiveComboTotal =>
        (_activeComboProduct?.Price ?? 0m) +
        ActiveComboGroups
            .Where(group => group.SelectedOption != null)
            .Sum(group => group.SelectedOption!.ExtraPrice);

    public string ActiveComboTotalText => $"Total: EGP {ActiveComboTotal:N2}";

    /// <summary>
    /// False when no combo is active or it has no groups, even if nothing is required. Optional
    /// groups do not block adding, but every required group must have a selection.
    /// </summary>
    public bool CanAddActiveCombo =>
        _activeComboProduct != null &&
        ActiveComboGroups.Count > 0 &&
        ActiveComboGroups.Where(group => group.IsRequired).All(group => group.HasSelection);

    public string SelectedCategoryName
    {
        get => _selectedCategoryName;
        set
        {
            if (_selectedCategoryName == value)
                return;

            _selectedCategoryName = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A value equal to the current text returns early, so ApplySearch does not run again for the
    /// same text.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value)
                return;

            _searchText = value;
            OnPropertyChanged();

            if (!_isClearingSearch)
            {
                ApplySearch();
            }
        }
    }

    public bool IsSearchMode
    {
        get => _isSearchMode;
        set
        {
            if (_isSearchMode == value)
                return;

            _isSearchMode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Unlike TaxRatePercent and the fee setters, this setter has no equality check, so each
    /// assignment raises PropertyChanged even for the same value.
    /// </summary>
    public decimal Subtotal
    {
        get => _subtotal;
        set
        {
            _subtotal = value;
            OnPropertyChanged();
        }
    }

    public decimal Discount
    {
        get => _discount;
        set
        {
            _discount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Negative input is clamped to zero before the comparison, so setting -5 stores 0, and does
    /// nothing at all when the rate is already 0. TaxRateDisplay is announced as well, because it
    /// formats this value.
    /// </summary>
    public decimal TaxRatePercent
    {
        get => _taxRatePercent;
        set
        {
            var normalized = value < 0m ? 0m : value;
            if (_taxRatePercent == normalized)
                return;

            _taxRatePercent = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TaxRateDisplay));
        }
    }

    /// <summary>
    /// The "0.##" format drops trailing zeros. A rate of 14 shows as "Taxes (14%)" and 12.5 shows
    /// as "Taxes (12.5%)".
    /// </summary>
    public string TaxRateDisplay => $"Taxes ({TaxRatePercent:0.##}%)";

    public decimal Taxes
    {
        get => _taxes;
        set
        {
            _taxes = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Clamps negatives to zero and compares after clamping, so setting -3 while the fee is already
    /// 0 does nothing. Outside draft loading and initialization, a real change recalculates totals
    /// and then saves the draft.
    /// </summary>
    public decimal DeliveryFee
    {
        get => _deliveryFee;
        set
        {
            var normalized = value < 0m ? 0m : value;
            if (_deliveryFee == normalized)
                return;

            _deliveryFee = normalized;
            OnPropertyChanged();

            if (!_isLoadingDraft && !_isInitializing)
            {
                RecalculateTotals();
                SaveCurrentDraft();
            }
        }
    }

    /// <summary>
    /// Follows the same rules as DeliveryFee: clamp at zero, return early when unchanged, then
    /// recalculate and save unless a draft is loading or the constructor is seeding.
    /// </summary>
    public decimal DineInServiceFee
    {
        get => _dineInServiceFee;
        set
        {
            var normalized = value < 0m ? 0m : value;
            if (_dineInServiceFee == normalized)
                return;

            _dineInServiceFee = normalized;
            OnPropertyChanged();

            if (!_isLoadingDraft && !_isInitializing)
            {
                RecalculateTotals();
                SaveCurrentDraft();
            }
        }
    }

    /// <summary>
    /// True only when OrderState is exactly "Active". The source-mode and delivery-provider checks
    /// below use the same rule.
    /// </summary>
    public bool CanChangeOrderType => OrderState == "Active";

    public bool CanChangeSourceMode => OrderState == "Active";

    public bool CanChangeDeliveryProvider => OrderState == "Active";

    /// <summary>
    /// Both conditions must hold. The shift state compares without regard to case, so "OPEN"
    /// counts, while the initial empty shift state keeps selling disabled.
    /// </summary>
    public bool CanSell => _hasOpenPosSession && string.Equals(_cashierShiftState, "open", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Active", "Confirmed" and "Synced" allow line edits when selling is possible and the order
    /// is not in a finalized business state. "SyncFailed" allows them only when PaymentStatus is
    /// not "paid", and "SyncInProgress" never does.
    /// </summary>
    public bool CanEditOrderLines =>
        CanSell
        && !IsFinalizedBusinessState
        && OrderState != "SyncInProgress"
        && (OrderState is "Active" or "Confirmed" or "Synced"
            || (OrderState == "SyncFailed" && PaymentStatus != "paid"));
    /// <summary>
    /// Blocked during "SyncInProgress", for cancelled orders and for fully paid orders. Otherwise
    /// the final check passes for the listed states, or for any other state when payment is
    /// "partial" or "unpaid", so "Confirmed" with "unpaid" is editable.
    /// </summary>
    public bool CanEditOrderContext =>
        OrderState != "SyncInProgress"
        && !IsCancelledBusinessState
        && PaymentStatus != "paid"
        && (OrderState is "Active" or "Synced" or "SyncFailed" || PaymentStatus is "partial" or "unpaid");
    /// <summary>
    /// The exact inverse of CanEditOrderLines, so the two can never be true at the same time.
    /// </summary>
    public bool IsOrderLocked => !CanEditOrderLines;
    /// <summary>
    /// Needs an open sale, hall fulfillment, an amendable state for the current order and payment
    /// status, and at least one order line. It is false while _isSendingKitchenUpdate is set.
    /// </summary>
    public bool CanSendKitchenUpdate =>
        CanSell
        && IsHallFulfillment
        && IsKitchenUpdateAmendableState(OrderState, PaymentStatus)
        && OrderLines.Any()
        && !_isSendingKitchenUpdate;
}
