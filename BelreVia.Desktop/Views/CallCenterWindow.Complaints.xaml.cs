/*
 * Handles the call-centre window's complaint and address actions, plus two small types used for
 * categories and cart lines. Button and menu handlers forward to async methods that create a
 * complaint from a recent order, create a standalone complaint, or open a complaint from the open
 * or history list. Creating from an order loads the complaint options and the operator name,
 * builds a dialog from either a call-centre order or a POS order, and submits only what the dialog
 * returns. Saving an address sends it to the call-centre client, then updates the selected
 * customer, the address picker and the add-address form. Failures are shown in the status bar and
 * in a message box.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using GroupBox = System.Windows.Controls.GroupBox;
using TextBox = System.Windows.Controls.TextBox;

namespace BelreVia.Desktop.Views;

public partial class CallCenterWindow : Window
{
    private async Task CreateComplaintFromSelectedOrderAsync()
    {
        // The cast gives null when nothing is selected or the selected item is not a
        // ServiceOrderRow, so both cases fall into the guard below.
        var selected = _serviceOrdersList.SelectedItem as ServiceOrderRow;
        if (selected is null || _selectedCustomer is null || _callCenterClient is null)
        {
            StatusText.Text = "Select a recent order first.";
            return;
        }

        try
        {
            var options = await EnsureComplaintOptionsAsync();
            // When no options come back, the method stops here without adding a status message of
            // its own.
            if (options is null)
            {
                return;
            }

            var currentOperator = await CurrentOperatorUsernameAsync();

            ComplaintCreateDialog dialog;
            // A call-centre order is fetched again by Id so that the dialog gets the full order.
            // The target branch is the listed branch with the order's branch code, or an empty
            // string when none is listed, and the branch name comes from the fetched order.
            if (selected.CallCenterOrder is not null)
            {
                StatusText.Text = $"Loading {selected.CallCenterOrder.Name} details...";
                var callCenterOrder = await _callCenterClient.GetOrderAsync(selected.CallCenterOrder.Id, _accessToken);
                var targetBranch = (BranchComboBox.ItemsSource as IEnumerable<CallCenterBranchDto>)?
                    .FirstOrDefault(branch => string.Equals(branch.Code, callCenterOrder.TargetBranchCode, StringComparison.OrdinalIgnoreCase))?.Id ?? string.Empty;
                dialog = new ComplaintCreateDialog(options, _selectedCustomer, targetBranch, callCenterOrder.TargetBranchName, currentOperator, callCenterOrder, null);
            }
            else if (selected.PosOrder is not null)
            {
                // A POS order is not fetched again; its branch Id and name are passed straight
                // through. Exactly one of the two order arguments is non-null, which tells the
                // dialog which kind of order it got.
                dialog = new ComplaintCreateDialog(
                    options,
                    _selectedCustomer,
                    selected.PosOrder.BranchId,
                    selected.PosOrder.BranchName,
                    currentOperator,
                    null,
                    selected.PosOrder);
            }
            else
            {
                // A row that carries neither kind of order opens no dialog.
                return;
            }

            dialog.Owner = this;
            // A complaint is submitted only when the dialog closes with true and has built a
            // request.
            if (dialog.ShowDialog() == true && dialog.Request is not null)
            {
                await SubmitComplaintAsync(dialog.Request);
            }
        }
        catch (Exception ex)
        {
            // Failures from loading the options, fetching the order, the dialog or the submission
            // all end up here.
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Complaint", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Event handlers must return void, so each one is async void and awaits the matching task
    /// method.
    /// </summary>
    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        await LoadScreenAsync();
    }

    private async void RefreshService_Click(object sender, RoutedEventArgs e)
    {
        await RefreshServiceContextAsync();
    }

    private async void CreateStandaloneComplaint_Click(object sender, RoutedEventArgs e)
    {
        await CreateStandaloneComplaintAsync();
    }

    private async void OrderComplaintMenu_Click(object sender, RoutedEventArgs e)
    {
        await CreateComplaintFromSelectedOrderAsync();
    }

    private async void OrderComplaintMenu_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await CreateComplaintFromSelectedOrderAsync();
    }

    /// <summary>
    /// The open-complaint and history handlers differ only in the list whose selection they open.
    /// </summary>
    private async void OpenComplaintMenu_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedComplaintAsync(_serviceOpenComplaintsList);
    }

    private async void OpenComplaintMenu_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await OpenSelectedComplaintAsync(_serviceOpenComplaintsList);
    }

    private async void HistoryComplaintMenu_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await OpenSelectedComplaintAsync(_serviceHistoryList);
    }

    private async void SaveAddress_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCustomer is null)
        {
            StatusText.Text = "Select a customer before adding an address.";
            return;
        }

        if (_callCenterClient is null)
        {
            StatusText.Text = "Call Center service is not ready yet.";
            return;
        }

        // A missing text box gives an empty string, so a missing label falls back to "Address" in
        // the request.
        var label = _addAddressLabelTextBox?.Text?.Trim() ?? string.Empty;
        var address = _addAddressTextBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(address))
        {
            StatusText.Text = "Address is required.";
            _addAddressTextBox?.Focus();
            return;
        }

        try
        {
            StatusText.Text = "Saving customer address...";
            var result = await _callCenterClient.AddCustomerAddressAsync(
                new CallCenterAddCustomerAddressRequest(
                    _selectedCustomer.PartnerId,
                    string.IsNullOrWhiteSpace(label) ? "Address" : label,
                    address,
                    _addAddressPrimaryCheckBox?.IsChecked ?? false),
                _accessToken);

            // A null address list from the server is treated as empty.
            var addresses = result.Addresses ?? Array.Empty<CustomerAddressDto>();
            // The customer record is replaced by a copy. The existing primary address is kept, and
            // only a blank one is filled with the saved address. For example, "" becomes "12 Main
            // St", while "5 Oak Rd" stays.
            _selectedCustomer = _selectedCustomer with
            {
                Addresses = addresses,
                Address = string.IsNullOrWhiteSpace(_selectedCustomer.Address) ? result.Address.FullAddress : _selectedCustomer.Address
            };

            if (_customerAddressComboBox is not null)
            {
                _customerAddressComboBox.ItemsSource = addresses;
                // The matching entry from the returned list is selected. When that list has no
                // entry with the saved Id, the result's own address is used instead.
                var savedAddress = addresses.FirstOrDefault(item => item.Id == result.Address.Id) ?? result.Address;
                _customerAddressComboBox.SelectedItem = savedAddress;
                _customerAddressComboBox.IsEnabled = true;
                _selectedAddress = savedAddress;
            }
            else
            {
                // Without the combo box, the saved address still becomes the selected address for
                // later steps.
                _selectedAddress = result.Address;
            }

            if (_addAddressPanel is not null)
            {
                // The form is hidden and reset to its defaults so that the next address starts
                // blank.
                _addAddressPanel.Visibility = Visibility.Collapsed;
            }

            if (_addAddressLabelTextBox is not null)
            {
                _addAddressLabelTextBox.Text = "Address";
            }

            _addAddressTextBox?.Clear();
            if (_addAddressPrimaryCheckBox is not null)
            {
                _addAddressPrimaryCheckBox.IsChecked = false;
            }

            StatusText.Text = "Address saved and selected: " + result.Address.FullAddress;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            // Save failures use a warning icon, unlike complaint failures, which use an error
            // icon.
            MessageBox.Show(this, ex.Message, "Add Customer Address", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private sealed record CallCenterCategoryItem(string Id, string Name);

    /// <summary>
    /// Only Qty can change after construction. Total is recomputed on each read: a price of 2.50
    /// and a Qty of 3 give 7.50.
    /// </summary>
    private sealed class CallCenterCartLine
    {
        public CallCenterCartLine(string productId, string name, decimal price, decimal qty)
        {
            ProductId = productId;
            Name = name;
            Price = price;
            Qty = qty;
        }

        public string ProductId { get; }

        public string Name { get; }

        public decimal Price { get; }

        public decimal Qty { get; set; }

        public decimal Total => Price * Qty;
    }
}
