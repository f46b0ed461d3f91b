/*
 * Builds the order-entry side of the call-center window in code-behind. LoadScreenAsync runs
 * first: it reads the stored session token, creates the customer and call-center API clients, and
 * loads products, categories, open branches, delivery zones and recent orders into fields. The
 * product grid, customer search and address picker, fulfillment and zone selectors, and cart
 * handlers all read and write the shared fields (_cart, _selectedCustomer, _selectedAddress,
 * _zones). After each change they recompute the displayed delivery fee and total. Transfer_Click
 * checks that state, sends one transfer request, then clears the customer and cart for the next
 * call.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.UseCases.Dashboard;
using BelreVia.Core.Entities;
using BelreVia.Infrastructure.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BelreVia.Desktop.ViewModels;

namespace BelreVia.Desktop.Views;

public partial class CallCenterWindow : Window
{
    /// <summary>
    /// Adds a heading and an address combo box under the panel that holds SelectedCustomerText. If
    /// that parent is not a StackPanel, nothing is built and _customerAddressComboBox stays null,
    /// which is why later code null-checks it.
    /// </summary>
    private void BuildCustomerAddressSelector()
    {
        if (SelectedCustomerText.Parent is not StackPanel panel)
            return;

        var host = panel.Children;

        host.Add(new TextBlock
        {
            Text = "DELIVERY ADDRESS",
            FontSize = 10,
            Foreground = System.Windows.Media.Brushes.DimGray,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 9, 0, 3)
        });

        _customerAddressComboBox = new ComboBox
        {
            MinHeight = 40,
            FontSize = 13,
            Padding = new Thickness(8, 4, 8, 4),
            DisplayMemberPath = nameof(CustomerAddressDto.FullAddress),
            ToolTip = "Select the delivery address for this order"
        };
        // Keeps _selectedAddress in step with the combo. The status message appears only in
        // delivery mode, but the field is updated in every mode.
        _customerAddressComboBox.SelectionChanged += (_, _) =>
        {
            _selectedAddress = _customerAddressComboBox.SelectedItem as CustomerAddressDto;
            if (_selectedAddress is not null && GetFulfillmentMode() == "delivery")
                StatusText.Text = $"Delivery address selected: {_selectedAddress.FullAddress}";
        };

        panel.Children.Add(_customerAddressComboBox);
    }

    private async Task LoadScreenAsync()
    {
        // Re-entry guard: a second call while loading returns at once. The finally block resets
        // the flag even after a failure.
        if (_loading) return;
        _loading = true;
        try
        {
            StatusText.Text = "Loading Call Center workspace...";
            // A missing session throws here. The catch below shows the message in the status bar
            // and a dialog, and nothing else loads.
            var session = await App.Services.GetRequiredService<ILocalDatabase>().GetSessionAsync()
                ?? throw new InvalidOperationException("No active POS Express login session exists.");
            _accessToken = session.AccessToken;
            _customerClient = App.Services.GetRequiredService<ICustomerApiClient>();
            // The token and both clients are set before any call that uses them, including
            // RefreshRecentOrdersAsync further down.
            _callCenterClient = CreateCallCenterClient();

            var snapshot = await App.Services.GetRequiredService<LoadDashboardUseCase>().ExecuteAsync();
            _products.Clear();
            // Only available products go into the cart source; combo parents are filtered out
            // later, at render time.
            _products.AddRange(snapshot.Products.Where(product => product.IsAvailable));
            _categories.Clear();
            _categories.AddRange(snapshot.Categories);
            HeaderText.Text = $"{snapshot.Branch?.BranchName ?? session.BranchCode} · {session.Username} · customer-first order entry";
            BuildCategories();
            RenderProducts();

            var options = await _callCenterClient.GetOptionsAsync(_accessToken);
            BranchComboBox.ItemsSource = options.Branches;
            // Selecting a branch here fires BranchComboBox_SelectionChanged before _zones is
            // filled. That is why the zone list is rebuilt again explicitly once the zones are
            // loaded.
            BranchComboBox.SelectedIndex = options.Branches.Count > 0 ? 0 : -1;
            _zones.Clear();
            _zones.AddRange(options.DeliveryZones);
            RefreshDeliveryZones();

            await RefreshRecentOrdersAsync();
            // The product count excludes combo parents, matching what RenderProducts can show.
            StatusText.Text = options.Branches.Count == 0
                ? "No branch currently has an open POS session. Call Center transfer is unavailable."
                : $"Ready · {options.Branches.Count} open branch(es) · {_products.Count(product => !product.IsComboParent)} orderable standalone product(s).";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "Call Center Startup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Picks the call-center API client from ApiOptions. The real client receives the device
    /// options alongside the API options.
    /// </summary>
    private ICallCenterDesktopApiClient CreateCallCenterClient()
    {
        var options = App.Services.GetRequiredService<IOptions<ApiOptions>>().Value;
        // The fake backend is used only when the options enable it. Otherwise requests go through
        // the named HTTP client "BelreViaApi".
        if (options.UseFakeBackend) return new FakeCallCenterDesktopApiClient();
        var factory = App.Services.GetRequiredService<IHttpClientFactory>();
        var device = App.Services.GetRequiredService<IOptions<DeviceOptions>>().Value;
        return new OdooCallCenterDesktopApiClient(factory.CreateClient("BelreViaApi"), options, device);
    }

    private void BuildCategories()
    {
        // The first entry has an empty Id, and RenderProducts treats an empty Id as no category
        // filter.
        var categories = new List<CallCenterCategoryItem> { new("", "All Categories") };
        categories.AddRange(_categories.OrderBy(category => category.Name).Select(category => new CallCenterCategoryItem(category.ExternalId, category.Name)));
        CategoryComboBox.ItemsSource = categories;
        CategoryComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds the product button grid from _products. Search and category handlers call it on
    /// every change.
    /// </summary>
    private void RenderProducts()
    {
        // Handlers can fire before the named controls exist, so each control is null-checked.
        if (ProductsPanel is null) return;
        var term = ProductSearchTextBox?.Text?.Trim() ?? string.Empty;
        var selectedCategory = CategoryComboBox?.SelectedItem as CallCenterCategoryItem;
        // A product matches when the trimmed term is empty or appears in its Name or Sku, ignoring
        // case. Its category must also match, or the selection is "All Categories". Results are
        // sorted by name before the first 250 are taken, so the cap drops the alphabetically last
        // matches.
        var products = _products
            .Where(product => !product.IsComboParent)
            .Where(product => string.IsNullOrWhiteSpace(term) || product.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || product.Sku.Contains(term, StringComparison.OrdinalIgnoreCase))
            .Where(product => selectedCategory is null || string.IsNullOrWhiteSpace(selectedCategory.Id) || string.Equals(product.CategoryExternalId, selectedCategory.Id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(product => product.Name)
            .Take(250)
            .ToList();

        ProductsPanel.Children.Clear();
        foreach (var product in products)
        {
            var title = new TextBlock { Text = product.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 130 };
            var price = new TextBlock { Text = product.Price.ToString("N2"), FontSize = 12, Foreground = System.Windows.Media.Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(title);
            stack.Children.Add(price);
            var button = new Button
            {
                Content = stack,
                Width = 145,
                Height = 92,
                Margin = new Thickness(4),
                Padding = new Thickness(7),
                Tag = product,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += Product_Click;
            ProductsPanel.Children.Add(button);
        }
    }

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        // Lines are merged by ProductId. A second click on the same product adds one to Qty rather
        // than adding a new line.
        if (sender is not Button { Tag: Product product }) return;
        var existing = _cart.FirstOrDefault(item => item.ProductId == product.ExternalId);
        if (existing is null)
        {
            // A new line starts at quantity 1 and copies the product's current price.
            existing = new CallCenterCartLine(product.ExternalId, product.Name, product.Price, 1);
            _cart.Add(existing);
        }
        else
        {
            existing.Qty += 1;
            RefreshCartList();
        }
        UpdateCartTotal();
        StatusText.Text = $"Added {product.Name}.";
    }

    /// <summary>
    /// Both the search button and the Enter key lead to the same search.
    /// </summary>
    private async void SearchCustomer_Click(object sender, RoutedEventArgs e) => await SearchCustomersAsync();
    private async void CustomerSearchTextBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await SearchCustomersAsync(); }

    private async Task SearchCustomersAsync()
    {
        if (_customerClient is null) return;
        var query = CustomerSearchTextBox.Text.Trim();
        // Queries shorter than 2 characters after trimming never reach the API.
        if (query.Length < 2)
        {
            StatusText.Text = "Enter at least 2 characters of phone or customer name.";
            return;
        }
        try
        {
            StatusText.Text = "Searching customers...";
            var results = await _customerClient.SearchCustomersAsync(query, _accessToken);
            CustomerResultsList.ItemsSource = results;
            StatusText.Text = results.Count == 0 ? "No matching customer. You can create one below." : $"{results.Count} customer(s) found.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private void CustomerResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerResultsList.SelectedItem is CustomerDto customer)
            SelectCustomer(customer);
    }

    /// <summary>
    /// Makes a customer the active one for the order and fills the address picker from their saved
    /// addresses.
    /// </summary>
    private void SelectCustomer(CustomerDto customer)
    {
        _selectedCustomer = customer;
        SelectedCustomerText.Text = string.IsNullOrWhiteSpace(customer.Phone)
            ? customer.Name
            : $"{customer.Name}\n{customer.Phone}";

        var addresses = (customer.Addresses ?? Array.Empty<CustomerAddressDto>()).ToList();
        // When the customer has no address list but has a plain Address string, one synthetic
        // primary entry is built with an empty Id. Transfer then sends an empty address Id for it.
        if (addresses.Count == 0 && !string.IsNullOrWhiteSpace(customer.Address))
        {
            addresses.Add(new CustomerAddressDto(
                string.Empty,
                "Odoo contact address",
                customer.Address,
                true));
        }

        if (_customerAddressComboBox is not null)
        {
            _customerAddressComboBox.ItemsSource = addresses;
            // The address chosen is the first one marked primary, otherwise the first in the list.
            // With an empty list it is null and the combo is disabled.
            var primary = addresses.FirstOrDefault(address => address.IsPrimary) ?? addresses.FirstOrDefault();
            _customerAddressComboBox.SelectedItem = primary;
            _customerAddressComboBox.IsEnabled = addresses.Count > 0;
        }

        // _selectedAddress is set here as well, so it is correct even when the address combo was
        // never built.
        _selectedAddress = addresses.FirstOrDefault(address => address.IsPrimary) ?? addresses.FirstOrDefault();
        StatusText.Text = addresses.Count > 0
            ? $"Customer selected: {customer.Name} · {addresses.Count} address(es) available."
            : $"Customer selected: {customer.Name} · no delivery address saved.";
    }

    private async void CreateCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_customerClient is null) return;
        var name = NewCustomerNameTextBox.Text.Trim();
        var phone = NewCustomerPhoneTextBox.Text.Trim();
        var address = NewCustomerAddressTextBox.Text.Trim();
        // Address is optional; only name and phone are checked.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone))
        {
            StatusText.Text = "Customer name and phone are required.";
            return;
        }
        try
        {
            StatusText.Text = "Creating customer...";
            var result = await _customerClient.CreateCustomerAsync(new CreateCustomerRequest(name, phone, address), _accessToken);
            // The returned customer becomes the selection. Its phone is put into the search box
            // without running a search, and the input fields are cleared only on success.
            SelectCustomer(result.Customer);
            CustomerSearchTextBox.Text = phone;
            NewCustomerNameTextBox.Clear();
            NewCustomerPhoneTextBox.Clear();
            NewCustomerAddressTextBox.Clear();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private void FulfillmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire during XAML initialization, before the panels this touches are
        // ready.
        if (!_visualTreeReady)
            return;

        ApplyFulfillmentVisualState();
    }

    /// <summary>
    /// Shows the zone panel and address picker only for delivery, then recomputes the zone list,
    /// fee and total.
    /// </summary>
    private void ApplyFulfillmentVisualState()
    {
        if (DeliveryZonePanel is null) return;
        var delivery = GetFulfillmentMode() == "delivery";
        DeliveryZonePanel.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
        if (_customerAddressComboBox is not null)
            _customerAddressComboBox.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
        RefreshDeliveryZones();
        UpdateCartTotal();
    }

    private void BranchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshDeliveryZones();
        UpdateCartTotal();
    }

    private void DeliveryZoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDeliveryFeeText();
        UpdateCartTotal();
    }

    /// <summary>
    /// Rebuilds the zones offered for the selected branch and auto-selects the first one. A zone
    /// matches when its TargetPosConfigId equals the branch Id. A zone with no TargetPosConfigId
    /// matches when its TargetBranchCode is blank or equals the branch Code. For example, a zone
    /// with no config Id and branch code "B2" is offered only for branch code "B2". With no branch
    /// selected, the list is empty.
    /// </summary>
    private void RefreshDeliveryZones()
    {
        if (DeliveryZoneComboBox is null || BranchComboBox is null) return;
        var branch = BranchComboBox.SelectedItem as CallCenterBranchDto;
        var zones = _zones
            .Where(zone => branch is not null && (
                string.Equals(zone.TargetPosConfigId, branch.Id, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(zone.TargetPosConfigId) && (string.IsNullOrWhiteSpace(zone.TargetBranchCode) || string.Equals(zone.TargetBranchCode, branch.Code, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        DeliveryZoneComboBox.ItemsSource = zones;
        DeliveryZoneComboBox.SelectedIndex = zones.Count > 0 ? 0 : -1;
        UpdateDeliveryFeeText();
    }

    private void UpdateDeliveryFeeText()
    {
        // The fee is 0 unless the mode is delivery and a zone is selected.
        var selected = GetFulfillmentMode() == "delivery" ? DeliveryZoneComboBox?.SelectedItem as CallCenterDeliveryZoneDto : null;
        var fee = selected?.DeliveryFee ?? 0m;
        if (DeliveryFeeText is not null) DeliveryFeeText.Text = $"Delivery fee: {fee:N2}";
    }

    private string GetFulfillmentMode()
    {
        // The mode is the Tag string of the selected item. It falls back to "pickup" when nothing
        // is selected or the item has no Tag, and callers compare it against the literal
        // "delivery".
        var content = (FulfillmentComboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
        return content ?? "pickup";
    }

    private void ProductSearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => RenderProducts();
    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RenderProducts();

    private void IncreaseCart_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is not CallCenterCartLine line) return;
        line.Qty += 1;
        RefreshCartList();
        UpdateCartTotal();
    }

    private void DecreaseCart_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is not CallCenterCartLine line) return;
        // Decreasing a line at quantity 1 removes it instead of leaving a zero-quantity line.
        if (line.Qty <= 1) { _cart.Remove(line); ForgetCallCenterCartLine(line); }
        else line.Qty -= 1;
        RefreshCartList();
        UpdateCartTotal();
    }

    private void RemoveCart_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is CallCenterCartLine line) { _cart.Remove(line); ForgetCallCenterCartLine(line); }
        UpdateCartTotal();
    }

    /// <summary>
    /// Items.Refresh re-reads the lines so that changed quantities appear. The selection is saved
    /// and restored in case the refresh clears it, so repeated +/- clicks keep acting on the same
    /// line.
    /// </summary>
    private void RefreshCartList()
    {
        var selected = CartList.SelectedItem;
        CartList.Items.Refresh();
        CartList.SelectedItem = selected;
    }

    /// <summary>
    /// Adds each line's Total and the selected zone's fee, the fee counting only in delivery mode.
    /// For example, lines totalling 12.00 with a 2.50 zone fee give 14.50 for delivery and 12.00
    /// for pickup.
    /// </summary>
    private decimal EstimatedCartTotal()
    {
        var lines = _cart.Sum(line => line.Total);
        var fee = GetFulfillmentMode() == "delivery"
            ? (DeliveryZoneComboBox?.SelectedItem as CallCenterDeliveryZoneDto)?.DeliveryFee ?? 0m
            : 0m;
        return lines + fee;
    }

    private void UpdateCartTotal()
    {
        if (CartTotalText is not null) CartTotalText.Text = EstimatedCartTotal().ToString("N2");
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        if (_callCenterClient is null) return;
        // Checks run in this order: customer, branch, non-empty cart, then a delivery address. The
        // first check that fails sets the status and stops the transfer.
        if (_selectedCustomer is null)
        {
            StatusText.Text = "Select or create a customer first.";
            return;
        }
        if (BranchComboBox.SelectedItem is not CallCenterBranchDto branch)
        {
            StatusText.Text = "Select an open target branch.";
            return;
        }
        if (_cart.Count == 0)
        {
            StatusText.Text = "Add at least one product.";
            return;
        }
        var mode = GetFulfillmentMode();
        // For delivery with no zone selected, and for pickup, an empty zone Id is sent.
        var zoneId = mode == "delivery" && DeliveryZoneComboBox.SelectedItem is CallCenterDeliveryZoneDto zone ? zone.Id : string.Empty;
        // Delivery passes when either a selected address or the customer's plain Address string
        // exists. In the second case the address Id sent is empty.
        if (mode == "delivery" && _selectedAddress is null && string.IsNullOrWhiteSpace(_selectedCustomer.Address))
        {
            StatusText.Text = "Delivery requires a customer address. Select or create an address first.";
            return;
        }
        // The button stays disabled until this transfer returns, so a second click cannot send the
        // same order again.
        var transferButton = sender as UIElement;
        if (transferButton is not null) transferButton.IsEnabled = false;
        try
        {
            StatusText.Text = "Transferring order to branch...";
            var request = new CallCenterTransferRequest(
                _selectedCustomer.PartnerId,
                mode,
                branch.Id,
                zoneId,
                _selectedAddress?.Id ?? string.Empty,
                OrderNoteTextBox.Text.Trim(),
                _cart.Select(line => new CallCenterTransferLineRequest(line.ProductId, line.Qty, string.Empty, null)).ToList());
            var result = await _callCenterClient.TransferAsync(request, _accessToken);
            StatusText.Text = result.Message;
            // Cart, note and customer are reset only after the API call returns without throwing.
            // On failure they stay as they were so the order can be retried.
            _cart.Clear();
            UpdateCartTotal();
            OrderNoteTextBox.Clear();
            _selectedCustomer = null;
            _selectedAddress = null;
            SelectedCustomerText.Text = "No customer selected";
            if (_customerAddressComboBox is not null)
            {
                _customerAddressComboBox.ItemsSource = null;
                _customerAddressComboBox.IsEnabled = false;
            }
            CustomerResultsList.ItemsSource = null;
            CustomerSearchTextBox.Clear();
            await RefreshRecentOrdersAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "Call Center Transfer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (transferButton is not null) transferButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the recent orders list from the API. Exceptions are not caught here, so they reach
    /// the caller's catch block.
    /// </summary>
    private async Task RefreshRecentOrdersAsync()
    {
        if (_callCenterClient is null) return;
        var recent = await _callCenterClient.GetRecentOrdersAsync(_accessToken);
        RecentOrdersList.ItemsSource = recent;
    }
}
