/*
 * Shows a WPF dialog that collects dine-in order details: customer name, phone and address, a
 * captain name, a note and, when the hall panel is shown, a table. The constructor trims the
 * initial values, fills the fields and turns the remote customer actions on or off. Once the
 * window has loaded, `LoadTablesAsync` merges the remote table availability with the caller's
 * local reservations into `_allTables`, then fills the floor list, which drives
 * `RefreshTableChoices`. Table picks update the `_selected*` fields and re-run `DecorateTable`,
 * which changes `PosTable` flags in place, including those on the caller's reservation objects.
 * The caller reads the `*Result` properties after `Ok_Click` sets `DialogResult` to true.
 */
using System.Windows;
using System.Windows.Controls;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Services;

namespace BelreVia.Desktop.Views;

public partial class DineInContextDialog : Window
{
    /// <summary>
    /// When null, customer search and create are turned off and the customer fields are kept only
    /// as typed text.
    /// </summary>
    private readonly ICustomerApiClient? _customerApiClient;
    private readonly ITableAvailabilityApiClient? _tableAvailabilityApiClient;
    /// <summary>
    /// Tables already held by orders known to this terminal. A matching remote table takes on their
    /// occupant details unless the current order holds it. Entries with no remote match are added
    /// as locked tables.
    /// </summary>
    private readonly IReadOnlyList<PosTable> _localReservations;
    /// <summary>
    /// Stored as an empty string when no token is given. A blank token turns off remote calls just
    /// as a missing client does.
    /// </summary>
    private readonly string _accessToken;
    /// <summary>
    /// When false, tables are never loaded and `CanSave` is always true.
    /// </summary>
    private readonly bool _showHallContext;
    private readonly bool _isReadOnly;
    /// <summary>
    /// Identifies the order being edited. A table whose `OccupiedByExternalId` equals this value,
    /// ignoring case, counts as this order's own in `DecorateTable`.
    /// </summary>
    private readonly string? _currentExternalUuid;
    /// <summary>
    /// Cleared by `CustomerField_TextChanged` whenever name, phone or address is edited by hand.
    /// This keeps a stale partner id from being returned with edited details.
    /// </summary>
    private string? _selectedPartnerId;
    /// <summary>
    /// `IsSelectedTable` matches tables first by this id, then by `_selectedTableName`.
    /// </summary>
    private string? _selectedTableId;
    private string? _selectedTableName;
    private string? _selectedFloorId;
    private string? _selectedFloorName;
    /// <summary>
    /// Holds "All", "Available" or "Reserved", as set by `TableFilter_Click` and read in
    /// `RefreshTableChoices`.
    /// </summary>
    private string _tableFilter = "All";
    /// <summary>
    /// Set while the table list is rebuilt or reverted in code, so `TableListBox_SelectionChanged`
    /// ignores those selection changes.
    /// </summary>
    private bool _isRefreshingTables;
    /// <summary>
    /// Set while `ApplyCustomer` writes the text boxes, so `CustomerField_TextChanged` keeps the
    /// partner id just assigned.
    /// </summary>
    private bool _isApplyingCustomer;
    /// <summary>
    /// Holds the remote tables, the local-only reservations and possibly a synthetic entry for the
    /// preselected table. Every filter and decoration works on this list.
    /// </summary>
    private readonly List<PosTable> _allTables = new();

    /// <summary>
    /// Shorthand for a hall dialog that is editable and has no API clients. Only the table number
    /// and captain name are passed, and the table id is left null.
    /// </summary>
    public DineInContextDialog(string tableNumber, string captainName)
        : this("Dine In Details", true, false, null, null, null, string.Empty, Array.Empty<PosTable>(), null, null, null, null, null, tableNumber, null, null, captainName, null)
    {
    }

    public DineInContextDialog(string title, bool showHallContext, bool isReadOnly, ICustomerApiClient? customerApiClient, ITableAvailabilityApiClient? tableAvailabilityApiClient, string? accessToken, string? currentExternalUuid, IReadOnlyList<PosTable> localReservations, string? partnerId, string? customerName, string? customerPhone, string? customerAddress, string? tableId, string? tableNumber, string? floorId, string? floorName, string? captainName, string? customerNote)
    {
        // Must run before any named control is touched, because the controls are created from the
        // XAML here.
        InitializeComponent();
        _customerApiClient = customerApiClient;
        _tableAvailabilityApiClient = tableAvailabilityApiClient;
        _localReservations = localReservations ?? Array.Empty<PosTable>();
        _accessToken = accessToken ?? string.Empty;
        _showHallContext = showHallContext;
        _isReadOnly = isReadOnly;
        _currentExternalUuid = currentExternalUuid;
        // Blank values become null and others are trimmed. For example, "  T4 " is stored as "T4".
        // This lets the result properties and `IsSelectedTable` treat blanks as absent.
        _selectedPartnerId = string.IsNullOrWhiteSpace(partnerId) ? null : partnerId.Trim();
        _selectedTableId = string.IsNullOrWhiteSpace(tableId) ? null : tableId.Trim();
        _selectedTableName = string.IsNullOrWhiteSpace(tableNumber) ? null : tableNumber.Trim();
        _selectedFloorId = string.IsNullOrWhiteSpace(floorId) ? null : floorId.Trim();
        _selectedFloorName = string.IsNullOrWhiteSpace(floorName) ? null : floorName.Trim();

        Title              = title;
        TitleTextBlock.Text = title;
        HallContextPanel.Visibility = showHallContext ? Visibility.Visible : Visibility.Collapsed;
        CustomerNameTextBox.Text = customerName ?? string.Empty;
        CustomerPhoneTextBox.Text = customerPhone ?? string.Empty;
        CustomerAddressTextBox.Text = customerAddress ?? string.Empty;
        CaptainNameTextBox.Text  = captainName  ?? string.Empty;
        CustomerNoteTextBox.Text = customerNote ?? string.Empty;
        // `??` falls back only on null. An empty phone string is therefore used instead of the
        // customer name.
        CustomerSearchTextBox.Text = customerPhone ?? customerName ?? string.Empty;

        // A client and a non-blank token are both required before search or create is enabled.
        var canUseOdoo = _customerApiClient is not null && !string.IsNullOrWhiteSpace(_accessToken);
        CustomerSearchButton.IsEnabled = canUseOdoo;
        CreateCustomerButton.IsEnabled = canUseOdoo;
        if (!canUseOdoo)
            CustomerLookupStatusTextBlock.Text = "Offline/manual mode: customer details will be saved as a local snapshot.";

        // The handlers are attached only after the initial text is set. Attaching them earlier
        // would clear `_selectedPartnerId` through the constructor's own assignments.
        CustomerNameTextBox.TextChanged += CustomerField_TextChanged;
        CustomerPhoneTextBox.TextChanged += CustomerField_TextChanged;
        CustomerAddressTextBox.TextChanged += CustomerField_TextChanged;
        // Runs after the buttons are enabled above, so read-only mode turns them off again.
        ApplyReadOnlyState();
        // Table loading waits for `Loaded`, so the window is shown before the remote call starts.
        Loaded += DineInContextDialog_Loaded;
        CustomerNameTextBox.Focus();
        CustomerNameTextBox.SelectAll();
    }

    public string? CustomerNameResult  => string.IsNullOrWhiteSpace(CustomerNameTextBox.Text)  ? null : CustomerNameTextBox.Text.Trim();
    public string? CustomerPhoneResult  => string.IsNullOrWhiteSpace(CustomerPhoneTextBox.Text)  ? null : CustomerPhoneTextBox.Text.Trim();
    public string? CustomerAddressResult => string.IsNullOrWhiteSpace(CustomerAddressTextBox.Text) ? null : CustomerAddressTextBox.Text.Trim();
    /// <summary>
    /// Non-null only when the customer came from search or create and was not edited afterwards.
    /// </summary>
    public string? PartnerIdResult => string.IsNullOrWhiteSpace(_selectedPartnerId) ? null : _selectedPartnerId;

    public string? TableNumberResult  => string.IsNullOrWhiteSpace(_selectedTableName) ? null : _selectedTableName;
    public string? TableIdResult => string.IsNullOrWhiteSpace(_selectedTableId) ? null : _selectedTableId;
    public string? FloorNameResult => string.IsNullOrWhiteSpace(_selectedFloorName) ? null : _selectedFloorName;
    public string? FloorIdResult => string.IsNullOrWhiteSpace(_selectedFloorId) ? null : _selectedFloorId;
    public string? CaptainNameResult  => string.IsNullOrWhiteSpace(CaptainNameTextBox.Text)  ? null : CaptainNameTextBox.Text.Trim();
    public string? CustomerNoteResult => string.IsNullOrWhiteSpace(CustomerNoteTextBox.Text) ? null : CustomerNoteTextBox.Text.Trim();
    /// <summary>
    /// Saving needs a table id when the hall panel is shown and the dialog is editable. A table
    /// name alone does not count.
    /// </summary>
    public bool CanSave => !_showHallContext || _isReadOnly || !string.IsNullOrWhiteSpace(_selectedTableId);

    /// <summary>
    /// An `async void` event handler. `LoadTablesAsync` catches its own exceptions, so none escape
    /// here.
    /// </summary>
    private async void DineInContextDialog_Loaded(object sender, RoutedEventArgs e)
    {
        if (_showHallContext) await LoadTablesAsync();
    }

    private async Task LoadTablesAsync()
    {
        // With no source, `_allTables` stays empty. No table can be picked, and `CanSave` stays
        // false unless a table id was passed in.
        if (_tableAvailabilityApiClient is null || string.IsNullOrWhiteSpace(_accessToken))
        {
            TableAvailabilityStatusTextBlock.Text = "No available table source from Odoo. Hall orders require Odoo table availability.";
            return;
        }

        try
        {
            TableAvailabilityStatusTextBlock.Text = "Loading available tables...";
            var response = await _tableAvailabilityApiClient.GetAvailabilityAsync(_accessToken, _currentExternalUuid);
            var remoteTables = response.Tables.ToList();
            System.Diagnostics.Debug.WriteLine($"BelreVia: table availability response remote={remoteTables.Count} localReservations={_localReservations.Count} current={_currentExternalUuid}");
            // The list is rebuilt from empty on each load.
            _allTables.Clear();
            foreach (var table in remoteTables)
            {
                // `SameTable` compares ids when both sides have one and otherwise compares names.
                var locallyReserved = _localReservations.FirstOrDefault(x => SameTable(x, table));
                // A local reservation held by the current order does not lock the remote table.
                // The table keeps its remote state, and `DecorateTable` then treats it as this
                // order's own.
                if (locallyReserved is not null && locallyReserved.OccupiedByExternalId != _currentExternalUuid)
                {
                    table.IsAvailable = false;
                    table.IsReserved = true;
                    table.IsOccupied = true;
                    table.OccupiedByOrderNumber = locallyReserved.OccupiedByOrderNumber;
                    table.OccupiedByExternalId = locallyReserved.OccupiedByExternalId;
                    table.CustomerName = locallyReserved.CustomerName;
                    table.TotalAmount = locallyReserved.TotalAmount;
                    table.PersonsCount = locallyReserved.PersonsCount;
                    table.ReservedAt = locallyReserved.ReservedAt;
                    System.Diagnostics.Debug.WriteLine($"BelreVia: marking locally reserved table id={EffectiveTableId(table)} name={EffectiveTableName(table)} by={locallyReserved.OccupiedByOrderNumber}");
                }
                // Flags are computed against the current selection before the table is added.
                DecorateTable(table);
                _allTables.Add(table);
            }
            // Appends local reservations that match no loaded table. `DecorateTable` recomputes
            // `IsSelectable` right after it is forced to false, so such a table stays selectable
            // if it is current.
            foreach (var local in _localReservations.Where(local => _allTables.All(table => !SameTable(local, table))))
            {
                local.IsAvailable = false;
                local.IsReserved = true;
                local.IsOccupied = true;
                local.IsSelectable = false;
                DecorateTable(local);
                _allTables.Add(local);
                System.Diagnostics.Debug.WriteLine($"BelreVia: adding local-only reserved table id={EffectiveTableId(local)} name={EffectiveTableName(local)} by={local.OccupiedByOrderNumber}");
            }
            // When the preselected id is not among the loaded tables, a locked entry is built from
            // the stored id, name and floor so the current table still appears and can be
            // reselected. It is decorated later by `RefreshTableChoices`.
            if (!string.IsNullOrWhiteSpace(_selectedTableId) && _allTables.All(x => EffectiveTableId(x) != _selectedTableId))
            {
                var current = new PosTable { Id = _selectedTableId!, ExternalId = _selectedTableId!, TableId = _selectedTableId!, Name = _selectedTableName ?? _selectedTableId!, TableName = _selectedTableName ?? _selectedTableId!, FloorId = _selectedFloorId ?? string.Empty, FloorName = _selectedFloorName ?? string.Empty, IsAvailable = false, IsReserved = true, IsOccupied = true, IsCurrentOrderTable = true, IsSelectable = !_isReadOnly, OccupiedByExternalId = _currentExternalUuid };
                _allTables.Add(current);
            }
            // Floors are deduplicated ignoring case and sorted. Tables with a blank floor name add
            // no floor entry and are listed under every floor.
            var floors = _allTables.Select(x => EffectiveFloorName(x)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            FloorComboBox.ItemsSource = floors;
            // Prefers the preselected floor, otherwise the first floor alphabetically. Changing
            // `SelectedItem` raises `FloorComboBox_SelectionChanged`, which refreshes the list.
            // With no floors there is no selection change, so the refresh is called directly.
            if (!string.IsNullOrWhiteSpace(_selectedFloorName) && floors.Contains(_selectedFloorName)) FloorComboBox.SelectedItem = _selectedFloorName;
            else if (floors.Count > 0) FloorComboBox.SelectedItem = floors[0];
            else RefreshTableChoices();
            // Runs after the refresh triggered above, so this message replaces the refresh's count
            // text.
            TableAvailabilityStatusTextBlock.Text = _allTables.Count == 0 ? "No available tables for this floor." : "All tables loaded. Reserved tables are visible but locked.";
            System.Diagnostics.Debug.WriteLine($"BelreVia: final displayed hall tables count={_allTables.Count}");
            foreach (var table in _allTables) System.Diagnostics.Debug.WriteLine($"BelreVia: displayed table id={EffectiveTableId(table)} name={EffectiveTableName(table)} available={table.IsAvailable} selectable={table.IsSelectable} current={table.IsCurrentOrderTable} reservedBy={table.OccupiedByOrderNumber}/{table.OccupiedByExternalId}");
        }
        catch (Exception ex)
        {
            // `_allTables` may already be cleared or partly filled when this runs. The status line
            // and an error dialog report the failure.
            TableAvailabilityStatusTextBlock.Text = $"Table availability unavailable: {ex.Message}";
            System.Diagnostics.Debug.WriteLine($"BelreVia table availability dialog load failed: {ex}");
            new WpfErrorDialogService().ShowError(this, "Table Availability Failed", "POS Express could not load the current table availability. Hall table selection is blocked until this is resolved.", ex.ToString());
        }
    }

    /// <summary>
    /// Needs at least 2 characters after trimming. For example, " a " is rejected. The button is
    /// turned off during the call and turned back on in `finally`, even when the call fails.
    /// </summary>
    private async void CustomerSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_customerApiClient is null || string.IsNullOrWhiteSpace(_accessToken)) return;
        var query = CustomerSearchTextBox.Text.Trim();
        if (query.Length < 2)
        {
            CustomerLookupStatusTextBlock.Text = "Enter at least 2 characters to search.";
            return;
        }

        try
        {
            CustomerSearchButton.IsEnabled = false;
            CustomerLookupStatusTextBlock.Text = "Searching customers...";
            var results = await _customerApiClient.SearchCustomersAsync(query, _accessToken);
            // Picking a result raises `CustomerResults_SelectionChanged`, which copies it into the
            // fields.
            CustomerResultsListBox.ItemsSource = results;
            CustomerLookupStatusTextBlock.Text = results.Count == 0
                ? "No matching customer. Enter details and create if needed."
                : $"Found {results.Count} customer(s).";
        }
        catch (Exception ex)
        {
            CustomerLookupStatusTextBlock.Text = $"Customer lookup unavailable: {ex.Message}";
        }
        finally
        {
            CustomerSearchButton.IsEnabled = true;
        }
    }

    private void CustomerResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerResultsListBox.SelectedItem is not CustomerDto customer) return;
        ApplyCustomer(customer);
        CustomerLookupStatusTextBlock.Text = $"Selected customer #{customer.PartnerId}.";
    }

    /// <summary>
    /// Needs a name or a phone, and the address may be empty. The response can return an existing
    /// customer with `Created` false. Both cases are applied to the fields the same way.
    /// </summary>
    private async void CreateCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_customerApiClient is null || string.IsNullOrWhiteSpace(_accessToken)) return;

        var name = CustomerNameTextBox.Text.Trim();
        var phone = CustomerPhoneTextBox.Text.Trim();
        var address = CustomerAddressTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone))
        {
            CustomerLookupStatusTextBlock.Text = "Enter customer name or phone before creating.";
            return;
        }

        try
        {
            CreateCustomerButton.IsEnabled = false;
            CustomerLookupStatusTextBlock.Text = "Creating customer...";
            var response = await _customerApiClient.CreateCustomerAsync(new CreateCustomerRequest(name, phone, address), _accessToken);
            ApplyCustomer(response.Customer);
            CustomerLookupStatusTextBlock.Text = response.Created
                ? $"Created customer #{response.Customer.PartnerId}."
                : $"Existing customer #{response.Customer.PartnerId} selected.";
        }
        catch (Exception ex)
        {
            CustomerLookupStatusTextBlock.Text = $"Customer create unavailable: {ex.Message}";
        }
        finally
        {
            CreateCustomerButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The partner id prefers `PartnerId` and falls back to `Id`. For example, `PartnerId` "" with
    /// `Id` "17" gives "17". The `finally` block clears the guard even if a write throws.
    /// </summary>
    private void ApplyCustomer(CustomerDto customer)
    {
        _isApplyingCustomer = true;
        try
        {
            _selectedPartnerId = string.IsNullOrWhiteSpace(customer.PartnerId) ? customer.Id : customer.PartnerId;
            CustomerNameTextBox.Text = customer.Name ?? string.Empty;
            CustomerPhoneTextBox.Text = customer.Phone ?? string.Empty;
            CustomerAddressTextBox.Text = customer.Address ?? string.Empty;
        }
        finally
        {
            _isApplyingCustomer = false;
        }
    }

    /// <summary>
    /// Tables with no floor name stay visible on every floor.
    /// </summary>
    private void FloorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { RefreshTableChoices(); }
    /// <summary>
    /// Maps the clicked button to a filter. Any other sender selects "All".
    /// </summary>
    private void TableFilter_Click(object sender, RoutedEventArgs e) { _tableFilter = sender == AvailableTablesFilterButton ? "Available" : sender == ReservedTablesFilterButton ? "Reserved" : "All"; RefreshTableChoices(); }
    /// <summary>
    /// Filters by floor and then by availability, and sorts by effective name. The "Available"
    /// filter keeps available tables and the current table. "Reserved" keeps unavailable tables and
    /// the current table. The current order's table therefore appears under every filter.
    /// </summary>
    private void RefreshTableChoices()
    {
        _isRefreshingTables = true;
        var floorName = FloorComboBox.SelectedItem as string;
        var choices = _allTables
            .Where(x => string.IsNullOrWhiteSpace(floorName) || string.IsNullOrWhiteSpace(EffectiveFloorName(x)) || EffectiveFloorName(x).Equals(floorName, StringComparison.OrdinalIgnoreCase))
            .Where(x => _tableFilter switch { "Available" => x.IsAvailable || x.IsCurrentOrderTable, "Reserved" => !x.IsAvailable || x.IsCurrentOrderTable, _ => true })
            .OrderBy(x => EffectiveTableName(x)).ToList();
        // Every table is redecorated, not just the shown ones, so flags stay consistent when the
        // floor or filter changes.
        foreach (var table in _allTables) DecorateTable(table);
        TableListBox.ItemsSource = choices;
        // Reselects the chosen table in the rebuilt list while `_isRefreshingTables` is set, so
        // this is not taken as a user pick.
        var selected = choices.FirstOrDefault(x => IsSelectedTable(x));
        TableListBox.SelectedItem = selected;
        // For example, three matches under the "Available" filter read "Available tables · 3
        // shown."
        TableAvailabilityStatusTextBlock.Text = choices.Count == 0 ? (_tableFilter == "Available" ? "No available tables for this floor." : "No tables match this filter.") : $"{_tableFilter} tables · {choices.Count} shown.";
        _isRefreshingTables = false;
    }
    private void TableListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshingTables) return;
        if (TableListBox.SelectedItem is not PosTable selectedTable) return;
        // A locked table is announced, and the selection is set back to the previously chosen
        // table, or to none, with the guard set so the revert does not re-enter this handler.
        if (!selectedTable.IsSelectable)
        {
            TableAvailabilityStatusTextBlock.Text = $"Table {selectedTable.DisplayNumber} is reserved by order {(string.IsNullOrWhiteSpace(selectedTable.OccupiedByOrderNumber) ? "another order" : selectedTable.OccupiedByOrderNumber)}.";
            System.Diagnostics.Debug.WriteLine($"BelreVia: blocked reserved table selection id={EffectiveTableId(selectedTable)} name={EffectiveTableName(selectedTable)} occupiedBy={selectedTable.OccupiedByOrderNumber}");
            _isRefreshingTables = true;
            TableListBox.SelectedItem = _allTables.FirstOrDefault(IsSelectedTable);
            _isRefreshingTables = false;
            return;
        }
        // Used only in the debug log line below.
        var previous = _selectedTableId + "/" + _selectedTableName;
        _selectedTableId = EffectiveTableId(selectedTable);
        _selectedTableName = EffectiveTableName(selectedTable);
        // The floor id is taken as given, while the floor name goes through `EffectiveFloorName`,
        // so a null name becomes empty.
        _selectedFloorId = selectedTable.FloorId;
        _selectedFloorName = EffectiveFloorName(selectedTable);
        // Redecorates so a table this order held before becomes free once a different table is
        // chosen.
        foreach (var table in _allTables) DecorateTable(table);
        TableAvailabilityStatusTextBlock.Text = $"Selected table {selectedTable.DisplayNumber}.";
        System.Diagnostics.Debug.WriteLine($"BelreVia: selected table previous={previous} new={_selectedTableId}/{_selectedTableName}");
        // Rebuilds the list so the filters reflect the new flags.
        RefreshTableChoices();
    }
    /// <summary>
    /// Turns off editing of the customer, captain and note fields and the floor choice. The table
    /// list stays enabled for browsing. In read-only mode `DecorateTable` makes every table
    /// unselectable, so any click is reverted by `TableListBox_SelectionChanged`.
    /// </summary>
    private void ApplyReadOnlyState()
    {
        if (!_isReadOnly) return;

        CustomerSearchTextBox.IsReadOnly = true;
        CustomerSearchButton.IsEnabled = false;
        CustomerResultsListBox.IsEnabled = false;
        CreateCustomerButton.IsEnabled = false;
        CustomerNameTextBox.IsReadOnly = true;
        CustomerPhoneTextBox.IsReadOnly = true;
        CustomerAddressTextBox.IsReadOnly = true;
        FloorComboBox.IsEnabled = false;
        TableListBox.IsEnabled = true;
        CaptainNameTextBox.IsReadOnly = true;
        CustomerNoteTextBox.IsReadOnly = true;
        CustomerLookupStatusTextBlock.Text = "Readonly context.";
    }

    private void CustomerField_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits made by `ApplyCustomer` keep the partner id. Any other edit unlinks it.
        if (_isApplyingCustomer) return;
        _selectedPartnerId = null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The window stays open with a message until `CanSave` holds.
        if (!CanSave)
        {
            TableAvailabilityStatusTextBlock.Text = "Hall orders require an available Odoo table selection.";
            return;
        }
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Prefers `TableId` over `Id`. Every comparison and log line uses this value.
    /// </summary>
    private static string EffectiveTableId(PosTable table) => string.IsNullOrWhiteSpace(table.TableId) ? table.Id : table.TableId;
    /// <summary>
    /// Falls back from `TableName` to `Name`, and then to the effective id.
    /// </summary>
    private static string EffectiveTableName(PosTable table) => string.IsNullOrWhiteSpace(table.TableName) ? (string.IsNullOrWhiteSpace(table.Name) ? EffectiveTableId(table) : table.Name) : table.TableName;
    private static string EffectiveFloorName(PosTable table) => table.FloorName ?? string.Empty;
    /// <summary>
    /// Recomputes the display and lock flags in place. For example, suppose the order's id is U,
    /// `T2` is selected, and `T1` is unavailable but occupied by U. `T1` is owned but not selected,
    /// so it is released: available, not current, not reserved and selectable. `T2` stays reserved
    /// if it is unavailable, but being current keeps it selectable.
    /// </summary>
    private void DecorateTable(PosTable table)
    {
        var selected = IsSelectedTable(table);
        var hasCurrentSelection = !string.IsNullOrWhiteSpace(_selectedTableId) || !string.IsNullOrWhiteSpace(_selectedTableName);
        var ownedByThisOrder = !string.IsNullOrWhiteSpace(_currentExternalUuid) && string.Equals(table.OccupiedByExternalId, _currentExternalUuid, StringComparison.OrdinalIgnoreCase);
        if (ownedByThisOrder && hasCurrentSelection && !selected)
        {
            table.IsAvailable = true;
            table.IsReserved = false;
            table.IsOccupied = false;
        }
        // With no selection at all, the table owned by this order counts as current.
        var current = selected || (!hasCurrentSelection && ownedByThisOrder);
        table.IsCurrentOrderTable = current;
        table.IsSelectedTable = selected;
        // An available table that is occupied counts as reserved only when it is not current.
        // `IsOccupied` then mirrors the result.
        table.IsReserved = !table.IsAvailable || (!current && table.IsOccupied);
        table.IsOccupied = table.IsReserved;
        table.IsSelectable = !_isReadOnly && (table.IsAvailable || current);
    }
    /// <summary>
    /// Compares ids ignoring case. When the id does not match, it also accepts a name match, even
    /// when a selected id is set.
    /// </summary>
    private bool IsSelectedTable(PosTable table)
    {
        var byId = !string.IsNullOrWhiteSpace(_selectedTableId) && string.Equals(EffectiveTableId(table), _selectedTableId, StringComparison.OrdinalIgnoreCase);
        if (byId) return true;
        return !string.IsNullOrWhiteSpace(_selectedTableName) && string.Equals(EffectiveTableName(table), _selectedTableName, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Two tables with non-blank ids are the same only when the ids match, ignoring case. Names are
    /// compared only when either id is blank.
    /// </summary>
    private static bool SameTable(PosTable left, PosTable right)
    {
        var leftId = EffectiveTableId(left); var rightId = EffectiveTableId(right);
        if (!string.IsNullOrWhiteSpace(leftId) && !string.IsNullOrWhiteSpace(rightId)) return string.Equals(leftId, rightId, StringComparison.OrdinalIgnoreCase);
        return string.Equals(EffectiveTableName(left), EffectiveTableName(right), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Closes without results. The caller sees `DialogResult` false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
