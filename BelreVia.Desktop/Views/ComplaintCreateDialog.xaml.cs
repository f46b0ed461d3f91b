/*
 * Shows the customer, the branch and any linked order name. It collects the complaint's category,
 * priority, description, internal notes, assignee and, for a call-center order only, the affected
 * lines. Register checks that a category is chosen and a description given, builds a
 * ComplaintCreateRequest, and closes with DialogResult true; Cancel closes with false and leaves
 * Request null.
 */
using System.Windows;
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Views;

/// <summary>
/// Collects a new complaint for the caller, either standalone or tied to a call-center or POS
/// order. Request is set only when the operator registers it.
/// </summary>
public partial class ComplaintCreateDialog : Window
{
    private readonly CustomerDto _customer;
    private readonly string _branchId;
    private readonly string _operatorUsername;
    private readonly BranchCallCenterOrderDto? _callCenterOrder;
    private readonly CustomerPosOrderSummaryDto? _posOrder;

    public ComplaintCreateDialog(
        ComplaintOptionsResponse options,
        CustomerDto customer,
        string branchId,
        string branchName,
        string operatorUsername,
        BranchCallCenterOrderDto? callCenterOrder,
        CustomerPosOrderSummaryDto? posOrder)
    {
        InitializeComponent();
        _customer = customer;
        _branchId = branchId;
        _operatorUsername = operatorUsername;
        _callCenterOrder = callCenterOrder;
        _posOrder = posOrder;

        // When both orders are given, the call-center order's name is the one shown.
        var order = callCenterOrder?.Name ?? posOrder?.Name;
        ContextText.Text = $"{customer.Name} · {customer.Phone}\nBranch: {branchName}" + (order is null ? string.Empty : $"\nOrder: {order}");
        CategoryComboBox.ItemsSource = options.Categories;
        // The first category is preselected; with no categories nothing is selected, and Register
        // then shows its warning.
        CategoryComboBox.SelectedIndex = options.Categories.Count > 0 ? 0 : -1;
        AssignedUserComboBox.ItemsSource = options.Users;
        // Only a call-center order comes with its lines; the affected lines are picked from them.
        AffectedLinesList.ItemsSource = callCenterOrder?.Lines;
        AffectedLinesPanel.Visibility = callCenterOrder is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public ComplaintCreateRequest? Request { get; private set; }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryComboBox.SelectedItem is not ComplaintOptionDto category || string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
        {
            MessageBox.Show(this, "Choose a category and describe the complaint.", "New Complaint", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The selected lines give their ids, and an empty selection is sent as null rather than as
        // an empty list. Priority defaults to "normal" and the assignee to an empty string when
        // none is chosen.
        var lineIds = AffectedLinesList.SelectedItems.Cast<BranchCallCenterOrderLineDto>().Select(line => line.Id).ToList();
        // The partner id falls back to the customer id, as everywhere on the call-center screen.
        Request = new ComplaintCreateRequest(
            string.IsNullOrWhiteSpace(_customer.PartnerId) ? _customer.Id : _customer.PartnerId,
            string.Empty,
            _branchId,
            category.Id,
            PriorityComboBox.SelectedValue as string ?? "normal",
            DescriptionTextBox.Text.Trim(),
            InternalNotesTextBox.Text.Trim(),
            _callCenterOrder?.Id ?? string.Empty,
            _posOrder?.Id ?? string.Empty,
            (AssignedUserComboBox.SelectedItem as ComplaintAssignableUserDto)?.Id ?? string.Empty,
            lineIds.Count > 0 ? lineIds : null,
            OperatorUsername: _operatorUsername);
        // DialogResult is set only after Request is filled, so a true result always comes with a
        // request.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
