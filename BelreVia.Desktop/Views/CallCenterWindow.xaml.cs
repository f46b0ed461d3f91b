/*
 * Builds and drives a service-context panel in the call-center window, with tabs for the selected
 * caller's recent orders, open complaints and closed complaint history, plus actions to refresh,
 * register a complaint or open one. RefreshServiceContextAsync fetches the caller's context from
 * the call-center API client, and PopulateServiceContext fills the three lists, which render
 * through item templates built in code and installed in OnInitialized. A new complaint goes
 * through a create dialog and then SubmitComplaintAsync, which can ask the operator to confirm a
 * possible duplicate before resending. A created or opened complaint is shown in a detail dialog,
 * and the context is reloaded when that dialog reports changes. Complaint options are fetched once
 * and cached in a field shared by the refresh and dialog paths, and failures are reported through
 * StatusText instead of being rethrown.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;

namespace BelreVia.Desktop.Views;

public partial class CallCenterWindow : Window
{
    private Button? _complaintFromOrderButton;
    private Button? _openComplaintButton;
    /// <summary>
    /// Latest context from RefreshServiceContextAsync; if the fetch throws, the previous value
    /// stays because the assignment never happens.
    /// </summary>
    private CustomerServiceContextResponse? _customerServiceContext;
    /// <summary>
    /// Filled on first success by RefreshServiceContextAsync or EnsureComplaintOptionsAsync, which
    /// both fetch only while it is null, so options are not re-read from the server after that.
    /// </summary>
    private ComplaintOptionsResponse? _complaintOptions;
    /// <summary>
    /// Guards RefreshServiceContextAsync against overlap: a refresh requested while one runs is
    /// dropped, not queued.
    /// </summary>
    private bool _serviceContextLoading;
    private bool _complaintWorkspaceInitialized;
    private DependencyPropertyDescriptor? _selectedCustomerTextDescriptor;
    private bool _addAddressUiInstalled;
    private StackPanel? _addAddressPanel;
    private TextBox? _addAddressLabelTextBox;
    private TextBox? _addAddressTextBox;
    private CheckBox? _addAddressPrimaryCheckBox;
    private Product? _activeCallCenterComboProduct;
    private bool _comboRuntimeWired;
    private ICustomerApiClient? _customerClient;
    private ICallCenterDesktopApiClient? _callCenterClient;
    private CustomerDto? _selectedCustomer;
    private CustomerAddressDto? _selectedAddress;
    private ComboBox? _customerAddressComboBox;
    private bool _loading;
    private bool _visualTreeReady;

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // The open and history lists share one complaint template instance, so both render rows
        // the same way.
        _serviceOrdersList.ItemTemplate = BuildOrderServiceContextTemplate();
        var complaintTemplate = BuildComplaintServiceContextTemplate();
        _serviceOpenComplaintsList.ItemTemplate = complaintTemplate;
        _serviceHistoryList.ItemTemplate = complaintTemplate;
    }

    /// <summary>
    /// Each order row is a single wrapped line; the binding has no path, so the converter receives
    /// the whole list item, including the placeholder strings PopulateServiceContext adds to an
    /// empty list.
    /// </summary>
    private static DataTemplate BuildOrderServiceContextTemplate()
    {
        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(MarginProperty, new Thickness(3, 4, 3, 4));

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ServiceOrderDisplayConverter() });
        text.SetValue(TextBlock.FontSizeProperty, 11d);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85)));
        root.AppendChild(text);

        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Items are expected to expose a Complaint property, as ServiceComplaintRow does: its name in
    /// bold, converter-built details, then its resolution action status passed through a second
    /// converter.
    /// </summary>
    private static DataTemplate BuildComplaintServiceContextTemplate()
    {
        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(MarginProperty, new Thickness(3, 4, 3, 4));

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding("Complaint.Name"));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        title.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(78, 28, 176)));
        root.AppendChild(title);

        var details = new FrameworkElementFactory(typeof(TextBlock));
        details.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ComplaintContextDisplayConverter() });
        details.SetValue(TextBlock.FontSizeProperty, 11d);
        details.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        details.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(71, 85, 105)));
        root.AppendChild(details);

        var actionTruth = new FrameworkElementFactory(typeof(TextBlock));
        actionTruth.SetBinding(TextBlock.TextProperty, new Binding("Complaint.ResolutionActionStatus")
        {
            Converter = new ComplaintActionTruthDisplayConverter()
        });
        actionTruth.SetValue(TextBlock.FontSizeProperty, 10d);
        actionTruth.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        actionTruth.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(100, 36, 216)));
        actionTruth.SetValue(MarginProperty, new Thickness(0, 2, 0, 0));
        root.AppendChild(actionTruth);

        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Replaces the entire child of the Border around RecentOrdersList's Grid, so that Grid and
    /// everything in it leaves the visual tree; if the layout is not Grid inside Border it does
    /// nothing.
    /// </summary>
    private void InitializeComplaintWorkspace()
    {
        if (RecentOrdersList.Parent is not Grid grid) return;
        if (grid.Parent is not Border border) return;

        border.Child = BuildServiceContextPanel();
    }

    /// <summary>
    /// Lays out a header row sized to content above tabs that take the remaining height; because it
    /// attaches event handlers and re-parents shared list and text fields, it is meant to run once.
    /// </summary>
    private UIElement BuildServiceContextPanel()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(header);

        var title = new StackPanel();
        title.Children.Add(new TextBlock { Text = "SERVICE CONTEXT", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)) });
        // Placeholder shown until the first refresh replaces it with the caller's name and phone.
        _serviceCustomerText.Text = "Select a customer to see orders and complaints.";
        _serviceCustomerText.FontSize = 11;
        _serviceCustomerText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        _serviceCustomerText.TextWrapping = TextWrapping.Wrap;
        _serviceCustomerText.Margin = new Thickness(0, 2, 0, 0);
        title.Children.Add(_serviceCustomerText);
        header.Children.Add(title);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        var refresh = ContextButton("↻");
        refresh.ToolTip = "Refresh customer service context";
        refresh.Click += async (_, _) => await RefreshServiceContextAsync();
        actions.Children.Add(refresh);
        var newComplaint = ContextButton("+ COMPLAINT");
        newComplaint.Margin = new Thickness(5, 0, 0, 0);
        newComplaint.Click += async (_, _) => await CreateStandaloneComplaintAsync();
        actions.Children.Add(newComplaint);

        var tabs = new TabControl();
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);

        var ordersTab = new TabItem { Header = "ORDERS" };
        var ordersGrid = new Grid();
        ordersGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        ordersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConfigureContextList(_serviceOrdersList);
        // Double-clicking an order and pressing the button below the list both start the same
        // complaint-from-order flow.
        _serviceOrdersList.MouseDoubleClick += async (_, _) => await CreateComplaintFromSelectedOrderAsync();
        ordersGrid.Children.Add(_serviceOrdersList);
        _complaintFromOrderButton = ContextButton("COMPLAINT FROM ORDER");
        _complaintFromOrderButton.Margin = new Thickness(0, 6, 0, 0);
        _complaintFromOrderButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _complaintFromOrderButton.Click += async (_, _) => await CreateComplaintFromSelectedOrderAsync();
        Grid.SetRow(_complaintFromOrderButton, 1);
        ordersGrid.Children.Add(_complaintFromOrderButton);
        ordersTab.Content = ordersGrid;
        tabs.Items.Add(ordersTab);

        var openTab = new TabItem { Header = "OPEN" };
        var openGrid = new Grid();
        openGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        openGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConfigureContextList(_serviceOpenComplaintsList);
        // The list is passed in so the same open method also serves the history tab.
        _serviceOpenComplaintsList.MouseDoubleClick += async (_, _) => await OpenSelectedComplaintAsync(_serviceOpenComplaintsList);
        openGrid.Children.Add(_serviceOpenComplaintsList);
        _openComplaintButton = ContextButton("OPEN COMPLAINT");
        _openComplaintButton.Margin = new Thickness(0, 6, 0, 0);
        _openComplaintButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _openComplaintButton.Click += async (_, _) => await OpenSelectedComplaintAsync(_serviceOpenComplaintsList);
        Grid.SetRow(_openComplaintButton, 1);
        openGrid.Children.Add(_openComplaintButton);
        openTab.Content = openGrid;
        tabs.Items.Add(openTab);

        var historyTab = new TabItem { Header = "HISTORY" };
        ConfigureContextList(_serviceHistoryList);
        _serviceHistoryList.MouseDoubleClick += async (_, _) => await OpenSelectedComplaintAsync(_serviceHistoryList);
        historyTab.Content = _serviceHistoryList;
        tabs.Items.Add(historyTab);

        return root;
    }

    private async Task RefreshServiceContextAsync()
    {
        // Silently skips when a refresh is already running or there is no caller, client or access
        // token.
        if (_serviceContextLoading || _selectedCustomer is null || _callCenterClient is null || string.IsNullOrWhiteSpace(_accessToken)) return;
        _serviceContextLoading = true;
        try
        {
            // Prefers the partner id and falls back to the customer id, e.g. PartnerId "" or
            // whitespace with Id "42" queries "42".
            var partnerId = string.IsNullOrWhiteSpace(_selectedCustomer.PartnerId)
                ? _selectedCustomer.Id
                : _selectedCustomer.PartnerId;
            _serviceCustomerText.Text = "Loading " + _selectedCustomer.Name + "...";
            _customerServiceContext = await _callCenterClient.GetCustomerServiceContextAsync(partnerId, _accessToken);
            // Runs after the context is stored, so if this call throws, the catch shows
            // "unavailable" while the lists still hold the previous caller's rows.
            _complaintOptions ??= await _callCenterClient.GetComplaintOptionsAsync(_accessToken);
            PopulateServiceContext(_customerServiceContext);
            // The header uses the name and phone returned by the server, not the ones from the
            // selected customer.
            _serviceCustomerText.Text = _customerServiceContext.Customer.Name + " · " + _customerServiceContext.Customer.Phone;
        }
        catch (Exception ex)
        {
            _serviceCustomerText.Text = "Service context unavailable.";
            // Refresh failures only reach the status bar; the complaint actions below also show a
            // message box.
            StatusText.Text = ex.Message;
        }
        finally
        {
            _serviceContextLoading = false;
        }
    }

    /// <summary>
    /// Lists are cleared first so rows from a previous caller never remain; call-center orders are
    /// listed before POS orders.
    /// </summary>
    private void PopulateServiceContext(CustomerServiceContextResponse context)
    {
        _serviceOrdersList.Items.Clear();
        foreach (var order in context.CallCenterOrders) _serviceOrdersList.Items.Add(ServiceOrderRow.FromCallCenter(order));
        foreach (var order in context.PosOrders) _serviceOrdersList.Items.Add(ServiceOrderRow.FromPos(order));

        _serviceOpenComplaintsList.Items.Clear();
        foreach (var complaint in context.OpenComplaints) _serviceOpenComplaintsList.Items.Add(new ServiceComplaintRow(complaint));
        _serviceHistoryList.Items.Clear();
        foreach (var complaint in context.RecentClosedComplaints) _serviceHistoryList.Items.Add(new ServiceComplaintRow(complaint));

        // Empty lists get a plain string instead of a row; OpenSelectedComplaintAsync ignores it
        // because it only accepts ServiceComplaintRow items.
        if (_serviceOrdersList.Items.Count == 0) _serviceOrdersList.Items.Add("No recent orders for this customer.");
        if (_serviceOpenComplaintsList.Items.Count == 0) _serviceOpenComplaintsList.Items.Add("No open complaints.");
        if (_serviceHistoryList.Items.Count == 0) _serviceHistoryList.Items.Add("No resolved/closed complaints yet.");
    }

    private async Task CreateStandaloneComplaintAsync()
    {
        // A complaint needs both a caller and a responsible branch before the dialog opens.
        if (_selectedCustomer is null || _callCenterClient is null)
        {
            StatusText.Text = "Select the caller before registering a complaint.";
            return;
        }

        if (BranchComboBox.SelectedItem is not CallCenterBranchDto branch)
        {
            StatusText.Text = "Select the responsible branch first.";
            return;
        }

        var options = await EnsureComplaintOptionsAsync();
        // Null means loading options failed and EnsureComplaintOptionsAsync has already shown the
        // error.
        if (options is null) return;

        var operatorUsername = await CurrentOperatorUsernameAsync();
        var dialog = new ComplaintCreateDialog(options, _selectedCustomer, branch.Id, branch.Name, operatorUsername, null, null)
        {
            Owner = this
        };
        // Submits only when the dialog returns true and produced a request; cancelling leaves
        // everything unchanged.
        if (dialog.ShowDialog() == true && dialog.Request is not null) await SubmitComplaintAsync(dialog.Request);
    }

    private async Task SubmitComplaintAsync(ComplaintCreateRequest request)
    {
        if (_callCenterClient is null) return;
        try
        {
            StatusText.Text = "Registering complaint...";
            var result = await _callCenterClient.CreateComplaintAsync(request, _accessToken);
            // The first attempt goes without duplicate confirmation; when the server reports
            // possible duplicates, their names are listed and, on Yes, a copy of the request with
            // ConfirmDuplicate set is sent.
            if (!result.Created && result.RequiresConfirmation)
            {
                var duplicateRefs = string.Join(", ", result.Duplicates.Select(item => item.Name));
                var answer = MessageBox.Show(
                    this,
                    result.Message + "\n\nActive complaint(s): " + duplicateRefs + "\n\nCreate another complaint anyway?",
                    "Possible Duplicate Complaint",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Complaint creation cancelled after duplicate review.";
                    return;
                }
                result = await _callCenterClient.CreateComplaintAsync(request with { ConfirmDuplicate = true }, _accessToken);
            }

            // Checks whichever result came last; a second confirmation request is not asked again
            // and ends here with the server message or a generic one.
            if (!result.Created || result.Complaint is null)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.Message) ? "Complaint was not created." : result.Message;
                return;
            }
            StatusText.Text = result.Complaint.Name + " created for " + _selectedCustomer?.Name + ".";
            // Refreshes before opening the detail so the lists already contain the new complaint;
            // the refresh is skipped if another one is running.
            await RefreshServiceContextAsync();
            await ShowComplaintAsync(result.Complaint);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Complaint", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task OpenSelectedComplaintAsync(ListBox source)
    {
        // Returns when nothing is selected or a placeholder string is selected.
        if (source.SelectedItem is not ServiceComplaintRow row || _callCenterClient is null) return;
        try
        {
            StatusText.Text = "Loading " + row.Complaint.Name + "...";
            // Fetches the full complaint by id rather than showing the summary held in the row.
            var detail = await _callCenterClient.GetComplaintAsync(row.Complaint.Id, _accessToken);
            await ShowComplaintAsync(detail);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Complaint", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ShowComplaintAsync(ComplaintDetailDto complaint)
    {
        if (_callCenterClient is null) return;
        var options = await EnsureComplaintOptionsAsync();
        if (options is null) return;
        var operatorUsername = await CurrentOperatorUsernameAsync();
        var dialog = new ComplaintDetailDialog(_callCenterClient, _accessToken, operatorUsername, options, complaint)
        {
            Owner = this
        };
        dialog.ShowDialog();
        // The dialog is modal, so this runs after it closes; only a reported change triggers a
        // reload.
        if (dialog.Changed) await RefreshServiceContextAsync();
    }

    /// <summary>
    /// Returns the cached options or fetches them; on failure it shows an error box and returns
    /// null, and the cache stays null so the next call tries again.
    /// </summary>
    private async Task<ComplaintOptionsResponse?> EnsureComplaintOptionsAsync()
    {
        if (_callCenterClient is null) return null;
        try
        {
            _complaintOptions ??= await _callCenterClient.GetComplaintOptionsAsync(_accessToken);
            return _complaintOptions;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Complaint Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Shared styling for all three context lists; stretching item content lets the wrapped text
    /// use the full list width.
    /// </summary>
    private static void ConfigureContextList(ListBox list)
    {
        list.BorderThickness = new Thickness(0);
        list.Background = Brushes.Transparent;
        list.FontSize = 12;
        list.Padding = new Thickness(2);
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Reads the logged-in username from the local session store and returns an empty string when
    /// there is no session; GetRequiredService throws if the database service is not registered.
    /// </summary>
    private async Task<string> CurrentOperatorUsernameAsync()
    {
        var localDb = App.Services.GetRequiredService<ILocalDatabase>();
        var session = await localDb.GetSessionAsync();
        return session?.Username ?? string.Empty;
    }
}
