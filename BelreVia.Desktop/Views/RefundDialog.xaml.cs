/*
 * A modal window for refunding a paid order. The user searches for orders, picks one, enters
 * return quantities per line, and chooses a payment method and a reason. Searching is delegated to
 * a caller-supplied function, and each result set goes through ReplaceOrders, which also clears
 * any earlier selection. Choosing an order fills the editable lines grid. RefundButton_Click
 * checks every input and estimates the refund total. Only when every check passes does it fill the
 * public result properties and close the window with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Views;

public partial class RefundDialog : Window
{
    /// <summary>
    /// The caller-supplied search, given the trimmed search text, which may be empty when the box
    /// is blank.
    /// </summary>
    private readonly Func<string, Task<IReadOnlyList<RefundableOrderDto>>> _searchAsync;
    /// <summary>
    /// Bound to OrdersList, so clearing or adding here updates the list on screen.
    /// </summary>
    private readonly ObservableCollection<RefundOrderListItem> _orders = [];
    /// <summary>
    /// Bound to LinesGrid; each item's Qty is edited directly in the grid and read back when the
    /// refund is confirmed.
    /// </summary>
    private readonly ObservableCollection<RefundLineSelectionItem> _lines = [];

    public RefundDialog(
        IReadOnlyList<RefundableOrderDto> initialOrders,
        IReadOnlyList<PaymentMethod> paymentMethods,
        Func<string, Task<IReadOnlyList<RefundableOrderDto>>> searchAsync)
    {
        InitializeComponent();
        _searchAsync = searchAsync;
        OrdersList.ItemsSource = _orders;
        LinesGrid.ItemsSource = _lines;
        PaymentMethodCombo.ItemsSource = paymentMethods;
        ReplaceOrders(initialOrders);
        // Preselects the first method. With no methods the combo stays empty, and
        // RefundButton_Click will then stop at its payment-method check.
        if (paymentMethods.Count > 0) PaymentMethodCombo.SelectedIndex = 0;
    }

    public RefundableOrderDto? SelectedOrder { get; private set; }
    public PaymentMethod? SelectedPaymentMethod { get; private set; }
    public string RefundReason { get; private set; } = string.Empty;
    public decimal EstimatedRefundAmount { get; private set; }
    public IReadOnlyList<RefundLineRequest> RefundLines { get; private set; } = [];

    /// <summary>
    /// The button stays disabled while the search is awaited so searches cannot overlap. The
    /// finally block re-enables it even when the search throws.
    /// </summary>
    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        SearchButton.IsEnabled = false;
        StatusText.Text = "Searching Odoo...";
        try
        {
            var orders = await _searchAsync(SearchTextBox.Text?.Trim() ?? string.Empty);
            ReplaceOrders(orders);
            StatusText.Text = orders.Count == 0
                ? "No refundable paid orders matched the search."
                : orders.Count + " refundable order(s) found.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Refund Search", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resetting SelectedOrder and the lines on every replacement keeps lines from an order that is
    /// no longer listed from being submitted.
    /// </summary>
    private void ReplaceOrders(IReadOnlyList<RefundableOrderDto> orders)
    {
        _orders.Clear();
        foreach (var order in orders) _orders.Add(new RefundOrderListItem(order));
        SelectedOrder = null;
        _lines.Clear();
        SelectedOrderTitle.Text = orders.Count == 0 ? "No refundable orders" : "Select an order";
        SelectedOrderSummary.Text = string.Empty;
    }

    private void OrdersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing _orders leaves nothing selected, which raises this event with no item;
        // returning here keeps the reset that ReplaceOrders has just made.
        if (OrdersList.SelectedItem is not RefundOrderListItem item)
        {
            return;
        }

        SelectedOrder = item.Order;
        SelectedOrderTitle.Text = item.DisplayReference;
        SelectedOrderSummary.Text = $"{item.Order.CustomerName} · Sale EGP {item.Order.AmountTotal:N2} · Refundable EGP {item.Order.RefundableAmount:N2}";
        _lines.Clear();
        // Lines with nothing left to refund are left out, so every grid line has RefundableQty
        // above zero.
        foreach (var line in item.Order.Lines.Where(line => line.RefundableQty > 0))
            _lines.Add(new RefundLineSelectionItem(line));
        StatusText.Text = "Enter only the quantities to return. Zero leaves a line untouched.";
    }

    private void RefundButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedOrder is null)
        {
            ShowValidation("Select the paid order to refund.");
            return;
        }

        if (PaymentMethodCombo.SelectedItem is not PaymentMethod method)
        {
            ShowValidation("Select the refund payment method.");
            return;
        }

        var reason = ReasonTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(reason))
        {
            ShowValidation("Refund reason is required.");
            return;
        }

        var requests = new List<RefundLineRequest>();
        decimal estimatedAmount = 0;
        // Checks stop at the first bad line, and none of the result properties change in that
        // case.
        foreach (var line in _lines)
        {
            if (line.Qty < 0)
            {
                ShowValidation(line.ProductName + ": refund quantity cannot be negative.");
                return;
            }

            if (line.Qty > line.RefundableQty)
            {
                ShowValidation($"{line.ProductName}: maximum refundable quantity is {line.RefundableQty:0.####}.");
                return;
            }

            // A quantity of zero means the line is not being returned, so it adds no request and
            // no amount.
            if (line.Qty <= 0) continue;

            requests.Add(new RefundLineRequest(line.OrderLineId, line.Qty));
            // The estimate uses a per-unit share of the remaining refundable amount. For example,
            // RefundableAmount 30 with RefundableQty 3 gives 10 per unit, so a Qty of 2 adds 20.
            var unitAmount = line.RefundableQty > 0
                ? line.RefundableAmount / line.RefundableQty
                : 0m;
            estimatedAmount += unitAmount * line.Qty;
        }

        if (requests.Count == 0)
        {
            ShowValidation("Enter a refund quantity for at least one item.");
            return;
        }

        // Results are assigned only after all checks pass. Setting DialogResult also closes the
        // window.
        SelectedPaymentMethod = method;
        RefundReason = reason;
        // The absolute value makes the estimate positive whatever the sign of the line amounts.
        EstimatedRefundAmount = Math.Abs(estimatedAmount);
        RefundLines = requests;
        DialogResult = true;
    }

    private void ShowValidation(string message)
    {
        StatusText.Text = message;
        MessageBox.Show(this, message, "Refund", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private sealed class RefundOrderListItem
    {
        public RefundOrderListItem(RefundableOrderDto order) => Order = order;
        public RefundableOrderDto Order { get; }
        /// <summary>
        /// Uses the first non-blank value in this order: local order number, POS reference, name,
        /// id. It is empty when all four are blank.
        /// </summary>
        public string DisplayReference => FirstNonEmpty(Order.LocalOrderNumber, Order.PosReference, Order.Name, Order.Id);
        /// <summary>
        /// Blank parts are dropped, so a missing customer name does not leave a stray separator.
        /// </summary>
        public string CustomerAndDate => string.Join(" · ", new[] { Order.CustomerName, FormatDate(Order.DateOrder) }.Where(value => !string.IsNullOrWhiteSpace(value)));
        public string RefundableAmountText => $"Refundable: EGP {Order.RefundableAmount:N2}";

        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

        /// <summary>
        /// Parses the date with the invariant culture and shows it in local time in the current
        /// culture's short format. If parsing fails, the raw text is shown.
        /// </summary>
        private static string FormatDate(string value)
            => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                : value;
    }

    /// <summary>
    /// A copy of one order line. Qty starts at zero, so a line is not refunded unless the user
    /// edits it.
    /// </summary>
    private sealed class RefundLineSelectionItem
    {
        public RefundLineSelectionItem(RefundableOrderLineDto line)
        {
            OrderLineId = line.OrderLineId;
            ProductName = line.ProductName;
            SoldQty = line.SoldQty;
            RefundedQty = line.RefundedQty;
            RefundableQty = line.RefundableQty;
            RefundableAmount = line.RefundableAmount;
        }

        public string OrderLineId { get; }
        public string ProductName { get; }
        public decimal SoldQty { get; }
        public decimal RefundedQty { get; }
        public decimal RefundableQty { get; }
        public decimal RefundableAmount { get; }
        public decimal Qty { get; set; }
    }
}
