using System.Globalization;
using System.Windows;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Views;

/// <summary>
/// Shown when bootstrap is blocked by a business date change; the cashier picks how to go on and
/// the caller reads SelectedAction, which stays None when the dialog is cancelled or closed.
/// </summary>
public partial class BusinessDateChangedDialog : Window
{
    public BusinessDateChangedDialog(
        string previousBusinessDate,
        string currentBusinessDate,
        int unsyncedOrderCount,
        decimal? unsyncedOrderTotal,
        bool canForceReset)
    {
        InitializeComponent();
        PreviousBusinessDateTextBlock.Text = previousBusinessDate;
        CurrentBusinessDateTextBlock.Text = currentBusinessDate;
        UnsyncedOrderCountTextBlock.Text = unsyncedOrderCount.ToString(CultureInfo.CurrentCulture);
        UnsyncedOrderTotalTextBlock.Text = unsyncedOrderTotal?.ToString("N2", CultureInfo.CurrentCulture) ?? "n/a";
        ForceResetButton.Visibility = canForceReset ? Visibility.Visible : Visibility.Collapsed;
    }

    public BusinessDateChangeAction SelectedAction { get; private set; } = BusinessDateChangeAction.None;

    private void RetrySync_Click(object sender, RoutedEventArgs e) => Choose(BusinessDateChangeAction.RetrySync);

    private void ExportUnsyncedOrders_Click(object sender, RoutedEventArgs e) => Choose(BusinessDateChangeAction.ExportUnsyncedOrders);

    private void ForceReset_Click(object sender, RoutedEventArgs e) => Choose(BusinessDateChangeAction.ForceReset);

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Choose(BusinessDateChangeAction action)
    {
        SelectedAction = action;
        DialogResult = true;
        Close();
    }
}
