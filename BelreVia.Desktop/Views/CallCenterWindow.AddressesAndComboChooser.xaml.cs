/*
 * Adds two features to the call-center window: an inline form for adding a delivery address to the
 * selected customer, and a chooser for combo products. The window's render hook installs the
 * address form and starts watching the customer label, and each label change reloads the
 * customer's service context from the call-center client. Combo groups are read from the local
 * database, and clicking a catalog product whose external id matches a group swaps the catalog
 * grid for a chooser. That chooser is rebuilt from scratch on each render. The render also rewires
 * the transfer button to a combo-aware handler once.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;
using BelreVia.Infrastructure;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WinMessageBox = System.Windows.MessageBox;
using WpfFontFamily = System.Windows.Media.FontFamily;

namespace BelreVia.Desktop.Views;

public partial class CallCenterWindow : Window
{
    /// <summary>
    /// Shared factory for the small white, bold, hand-cursor buttons, so each caller only supplies
    /// the caption.
    /// </summary>
    private static Button ContextButton(string text)
    {
        return new Button { Content = text, MinWidth = 38, Height = 30, Padding = new Thickness(8, 2, 8, 2), Background = Brushes.White, Foreground = new SolidColorBrush(Color.FromRgb(78, 28, 176)), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), FontWeight = FontWeights.Bold, FontSize = 10, Cursor = System.Windows.Input.Cursors.Hand };
    }
    /// <summary>
    /// The flag is set before any work so a second call, even one made during initialization,
    /// returns at once and never attaches the value-changed handler twice.
    /// </summary>
    private void InitializeComplaintWorkspaceLifecycle()
    {
        if (_complaintWorkspaceInitialized)
            return;

        _complaintWorkspaceInitialized = true;
        InitializeComplaintWorkspace();
        // The descriptor turns any change to the customer label's Text into a callback, which acts
        // as the signal that the selected customer changed.
        _selectedCustomerTextDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        _selectedCustomerTextDescriptor?.AddValueChanged(SelectedCustomerText, SelectedCustomerContextChanged);
        // A customer chosen before this point caused no text change the handler could see, so its
        // history is loaded here directly.
        if (_selectedCustomer is not null)
            _ = RefreshCustomerHistoryAsync();
    }
    /// <summary>
    /// AddValueChanged keeps a reference to the handler, so it is detached on close to let the
    /// window be released.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_selectedCustomerTextDescriptor is not null)
            _selectedCustomerTextDescriptor.RemoveValueChanged(SelectedCustomerText, SelectedCustomerContextChanged);
        base.OnClosed(e);
    }
    private void SelectedCustomerContextChanged(object? sender, EventArgs e)
    {
        // A text change with no customer selected has nothing to fetch.
        if (_selectedCustomer is null)
            return;
        // Queued through the dispatcher so the refresh runs on the UI thread, which the label
        // updates inside it require.
        _ = Dispatcher.InvokeAsync(RefreshCustomerHistoryAsync);
    }
    private async Task RefreshCustomerHistoryAsync()
    {
        // The loading flag drops overlapping refreshes instead of queueing them; a customer change
        // that arrives mid-load is fetched once the current load ends.
        if (_serviceContextLoading || _selectedCustomer is null || _callCenterClient is null || string.IsNullOrWhiteSpace(_accessToken))
            return;

        // The customer instance is captured so the finally block can tell whether the selection
        // moved while the request was awaited.
        var requestedCustomer = _selectedCustomer;
        _serviceContextLoading = true;
        try
        {
            // The service context is keyed by PartnerId when it is non-blank and by Id otherwise,
            // e.g. PartnerId "" with Id "C1" requests "C1".
            var partnerId = string.IsNullOrWhiteSpace(_selectedCustomer.PartnerId)
                ? _selectedCustomer.Id
                : _selectedCustomer.PartnerId;

            _serviceCustomerText.Text = $"Loading {_selectedCustomer.Name}...";
            _customerServiceContext = await _callCenterClient.GetCustomerServiceContextAsync(partnerId!, _accessToken!);
            PopulateServiceContext(_customerServiceContext);
            _serviceCustomerText.Text = $"{_customerServiceContext.Customer.Name} · {_customerServiceContext.Customer.Phone}";
        }
        catch (Exception ex)
        {
            // A failed load leaves the previous _customerServiceContext in place and shows the
            // error message in the status bar.
            _serviceCustomerText.Text = "Customer history unavailable.";
            StatusText.Text = ex.Message;
        }
        finally
        {
            _serviceContextLoading = false;
            // The check is by reference, so replacing the customer with a new instance that has
            // the same values still counts as a change and triggers one more fetch.
            if (!ReferenceEquals(requestedCustomer, _selectedCustomer))
                _ = RefreshCustomerHistoryAsync();
        }
    }
    protected override void OnContentRendered(EventArgs e)
    {
        // Runs after the first render, when SelectedCustomerText already has its parent panel in
        // place; both installers below guard with flags, so any repeat call does nothing.
        base.OnContentRendered(e);
        InstallAddAddressUi();
        InitializeComplaintWorkspaceLifecycle();

        if (CatalogProductsPanel is not null)
        {
            // NaN removes any fixed cell size from the product wrap panel, so the wide combo
            // chooser wrapper can lay out at its own size.
            CatalogProductsPanel.ItemWidth = double.NaN;
            CatalogProductsPanel.ItemHeight = double.NaN;
        }
    }

    private void InstallAddAddressUi()
    {
        // The form is only added when the customer label sits directly in a StackPanel; otherwise
        // the flag stays false and a later call can try again.
        if (_addAddressUiInstalled || SelectedCustomerText.Parent is not StackPanel customerPanel)
            return;
        _addAddressUiInstalled = true;

        var addButton = new Button
        {
            Content = "+ ADD ADDRESS",
            MinHeight = 36,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(237, 233, 254)),
            Foreground = new SolidColorBrush(Color.FromRgb(78, 28, 176)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(196, 181, 253))
        };
        // The add button only shows or hides the form; the save button below does the actual
        // request.
        addButton.Click += (_, _) => ToggleAddAddressPanel();
        customerPanel.Children.Add(addButton);

        // The label box starts with "Address", so a label is sent even when the user does not type
        // one.
        _addAddressLabelTextBox = new TextBox
        {
            MinHeight = 36,
            Margin = new Thickness(0, 7, 0, 5),
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12,
            ToolTip = "Address label, e.g. Home, Office, Villa",
            Text = "Address"
        };

        _addAddressTextBox = new TextBox
        {
            MinHeight = 58,
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            ToolTip = "Full delivery address"
        };

        _addAddressPrimaryCheckBox = new CheckBox
        {
            Content = "Make primary address",
            Margin = new Thickness(1, 2, 0, 7),
            FontSize = 11
        };

        var saveAddressButton = new Button
        {
            Content = "SAVE & SELECT ADDRESS",
            MinHeight = 38,
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(100, 36, 216)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(100, 36, 216))
        };
        saveAddressButton.Click += AddCustomerAddress_Click;

        // The form starts collapsed and is placed under the add button in the same customer panel.
        _addAddressPanel = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 1, 0, 0)
        };
        _addAddressPanel.Children.Add(_addAddressLabelTextBox);
        _addAddressPanel.Children.Add(_addAddressTextBox);
        _addAddressPanel.Children.Add(_addAddressPrimaryCheckBox);
        _addAddressPanel.Children.Add(saveAddressButton);
        customerPanel.Children.Add(_addAddressPanel);
    }

    private void ToggleAddAddressPanel()
    {
        if (_addAddressPanel is null)
            return;
        // Without a selected customer the form cannot be opened, which keeps the save handler from
        // running with no customer.
        if (_selectedCustomer is null)
        {
            StatusText.Text = "Select a customer before adding an address.";
            return;
        }

        _addAddressPanel.Visibility = _addAddressPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Focus goes to the address box only when the form opens, not when it closes.
        if (_addAddressPanel.Visibility == Visibility.Visible)
            _addAddressTextBox?.Focus();
    }

    /// <summary>
    /// An async void event handler, so every failure after the checks is caught below and shown
    /// instead of escaping to the dispatcher.
    /// </summary>
    private async void AddCustomerAddress_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_accessToken) || _selectedCustomer is null)
        {
            WinMessageBox.Show("Select a customer first.", "BelreVia");
            return;
        }

        // The address is trimmed, so whitespace-only input is rejected as empty.
        var rawAddress = _addAddressTextBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(rawAddress))
        {
            WinMessageBox.Show("Enter the full address first.", "BelreVia");
            _addAddressTextBox?.Focus();
            return;
        }

        // Uses the same PartnerId-or-Id rule as the history refresh, so the address is attached to
        // the same partner whose context is reloaded below.
        var partnerId = string.IsNullOrWhiteSpace(_selectedCustomer.PartnerId)
            ? _selectedCustomer.Id
            : _selectedCustomer.PartnerId;

        try
        {
            // An unset or missing checkbox means the address is not primary, and a missing label
            // box sends an empty label.
            var addIsPrimary = _addAddressPrimaryCheckBox?.IsChecked == true;
            var addLabel = _addAddressLabelTextBox?.Text?.Trim();

            var createdAddress = await _callCenterClient!.AddCustomerAddressAsync(new CallCenterAddCustomerAddressRequest(
                partnerId!,
                addLabel ?? string.Empty,
                rawAddress!,
                addIsPrimary),
                _accessToken!);

            _addAddressUiInstalled = false;
            // The service context is fetched again after the add so the history panel reflects the
            // new address.
            _customerServiceContext = await _callCenterClient.GetCustomerServiceContextAsync(partnerId!, _accessToken!);
            // The server's full address list is used when it returns one; otherwise the new
            // address is appended to the current list, e.g. existing [A, B], Addresses null and
            // Address C gives [A, B, C].
            var addresses = createdAddress.Addresses ?? [.. _selectedCustomer.Addresses ?? [], createdAddress.Address];
            SelectCustomer(_selectedCustomer with { Addresses = addresses });
            // The instance from the rebuilt list is preferred, with the returned address as a
            // fallback when no Id matches.
            _selectedAddress = addresses.FirstOrDefault(address => address.Id == createdAddress.Address.Id) ?? createdAddress.Address;
            if (_customerAddressComboBox is not null) _customerAddressComboBox.SelectedItem = _selectedAddress;
            // The refreshed context is applied after the customer and address are set, so the
            // history panel matches the new selection.
            PopulateServiceContext(_customerServiceContext);

            StatusText.Text = "Address saved and selected.";
            WinMessageBox.Show("Address saved and selected for this order.", "BelreVia");
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            WinMessageBox.Show(ex.Message, "BelreVia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private async Task EnsureCallCenterComboRuntimeAsync()
    {
        // Groups are loaded only while the list is empty, so a database with no groups is queried
        // again on every call.
        if (_callCenterComboGroups.Count == 0)
        {
            var localDb = App.Services.GetRequiredService<ILocalDatabase>();
            var groups = await localDb.GetComboGroupsAsync();
            _callCenterComboGroups.Clear();
            _callCenterComboGroups.AddRange(groups);
        }

        if (_comboRuntimeWired)
            return;

        // The flag is set even when the button is not found, so the lookup is not retried.
        _comboRuntimeWired = true;

        // Use the same TRANSFER TO BRANCH button.
        var transferButton = FindButtonByText(this, "TRANSFER TO BRANCH");
        if (transferButton is not null)
        {
            // The old handler is removed before the new one is added, so a transfer click runs
            // only the combo-aware path.
            transferButton.Click -= Transfer_Click;
            transferButton.Click += TransferComboAware_Click;
        }
    }
    /// <summary>
    /// A depth-first walk of the visual tree that returns the first Button whose content text
    /// matches without regard to case. Non-string content is compared through ToString, and only
    /// elements already in the visual tree are searched.
    /// </summary>
    private static Button? FindButtonByText(DependencyObject root, string text)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && string.Equals(button.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                return button;
            var nested = FindButtonByText(child, text);
            if (nested is not null)
                return nested;
        }
        return null;
    }
    private void CatalogProduct_Click(object sender, RoutedEventArgs e)
    {
        // Catalog buttons carry their Product in Tag, and a click on any other sender is ignored.
        if (sender is not Button button || button.Tag is not Product product)
            return;

        if (!IsCallCenterComboProduct(product))
        {
            // Products that are not combos keep the normal add-to-order path.
            Product_Click(sender, e);
            return;
        }

        ShowCallCenterComboChooser(product);
    }

    /// <summary>
    /// A product counts as a combo only if it is flagged as a combo parent and a loaded group names
    /// its ExternalId; with no groups loaded, every product takes the normal path.
    /// </summary>
    private bool IsCallCenterComboProduct(Product product) =>
        product.IsComboParent && _callCenterComboGroups.Any(group =>
            string.Equals(group.ParentProductExternalId, product.ExternalId, StringComparison.OrdinalIgnoreCase));
    private void ShowCallCenterComboChooser(Product product)
    {
        // Starting a chooser clears choices left from any earlier combo, so the total and ready
        // state begin fresh.
        _activeCallCenterComboProduct = product;
        _activeCallCenterComboSelections.Clear();

        // Search is disabled and the back button shown while the chooser replaces the product
        // list.
        ProductSearchTextBox.IsEnabled = false;
        CatalogCategoriesScroll.Visibility = Visibility.Collapsed;
        CatalogProductsScroll.Visibility = Visibility.Visible;
        CatalogBackButton.Visibility = Visibility.Visible;
        CatalogTitleText.Text = product.Name;

        RenderCallCenterComboChooser();
    }
    /// <summary>
    /// Rebuilds the whole chooser on each call from the active product and the current selections,
    /// so it must be called again whenever a choice changes.
    /// </summary>
    private void RenderCallCenterComboChooser()
    {
        if (_activeCallCenterComboProduct is null || CatalogProductsPanel is null)
            return;

        var product = _activeCallCenterComboProduct;
        // Only the groups for this product are shown, ordered by their Sequence.
        var groups = _callCenterComboGroups
            .Where(group => string.Equals(group.ParentProductExternalId, product.ExternalId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(group => group.Sequence)
            .ToList();

        CatalogProductsPanel.Children.Clear();

        // The width follows the scroll viewer minus 34, with a floor of 640: a width of 900 gives
        // 866, while 500 gives 640.
        var wrapper = new StackPanel
        {
            Width = Math.Max(640, CatalogProductsScroll.ActualWidth - 34),
            Margin = new Thickness(0, 0, 12, 24)
        };

        var total = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        total.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        total.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        total.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        total.Children.Add(new TextBlock
        {
            Text = $"Base: EGP {product.Price:N2}",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The running total and the enabled state of the top button are computed at render time,
        // so they only change when the chooser is rendered again.
        var runningTotal = new TextBlock
        {
            Text = $"Total: EGP {CallCenterActiveComboTotal():N2}",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = FindBrush("Purple"),
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(runningTotal, 1);
        total.Children.Add(runningTotal);
        var addTop = new Button
        {
            Content = "ADD COMBO",
            Width = 126,
            Height = 42,
            Background = FindBrush("Purple"),
            Foreground = Brushes.White,
            BorderBrush = FindBrush("Purple"),
            FontWeight = FontWeights.Bold,
            IsEnabled = CallCenterCanAddActiveCombo(),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        addTop.Click += AddCallCenterCombo_Click;
        Grid.SetColumn(addTop, 2);
        total.Children.Add(addTop);
        wrapper.Children.Add(total);

        foreach (var group in groups)
        {
            var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = group.Name,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The pill always reads "Choose 1", whatever the group holds.
            var pill = new Border
            {
                Height = 24,
                MinWidth = 74,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(233, 248, 239)),
                Child = new TextBlock
                {
                    Text = "Choose 1",
                    Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87)),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(pill, 1);
            header.Children.Add(pill);
            wrapper.Children.Add(header);

            var grid = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
            // Unavailable options are left out and the rest are ordered by Sequence; a group with
            // none available still shows its header above an empty panel.
            foreach (var option in group.Options.Where(option => option.IsAvailable).OrderBy(option => option.Sequence))
                grid.Children.Add(CreateCallCenterComboOptionCard(group, option));
            wrapper.Children.Add(grid);
        }

        // Computed once and reused for the summary's colors, border width, text and button state.
        var readyToAdd = CallCenterCanAddActiveCombo();
        var summary = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            Background = readyToAdd
                ? new SolidColorBrush(Color.FromRgb(245, 243, 255))
                : new SolidColorBrush(Color.FromRgb(249, 250, 251)),
            BorderBrush = readyToAdd
                ? FindBrush("Purple")
                : FindBrush("Border"),
            BorderThickness = new Thickness(readyToAdd ? 2 : 1)
        };

        var summaryGrid = new Grid();
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var summaryText = new TextBlock
        {
            Text = readyToAdd ? "Combo choices complete" : "Complete all required choices",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = readyToAdd ? FindBrush("Purple") : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryGrid.Children.Add(summaryText);

        var summaryTotal = new TextBlock
        {
            Text = $"EGP {CallCenterActiveComboTotal():N2}",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = FindBrush("Purple"),
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(summaryTotal, 1);
        summaryGrid.Children.Add(summaryTotal);

        // This bottom button and the top one share the same click handler, so either can add the
        // combo.
        var addButton = new Button
        {
            Content = "ADD COMBO",
            MinWidth = 150,
            Height = 50,
            Background = FindBrush("Purple"),
            Foreground = Brushes.White,
            BorderBrush = FindBrush("Purple"),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            IsEnabled = readyToAdd,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        addButton.Click += AddCallCenterCombo_Click;
        Grid.SetColumn(addButton, 2);
        summaryGrid.Children.Add(addButton);
        summary.Child = summaryGrid;

        wrapper.Children.Add(summary);
        CatalogProductsPanel.Children.Add(wrapper);
    }
}
