/*
 * A modal window for closing a POS session. It shows the session report, collects the counted cash
 * and a declared amount for each non-cash payment method, and exposes them once the user confirms.
 * In blind mode the expected figures are hidden and the counted cash box starts empty. The
 * constructor clears any staged closure receipt for the session. CloseSession_Click stages a new
 * one only after the counted cash passes validation, and only then sets DialogResult true.
 * HasDifferenceBeyondTolerance compares against CountedCash, so it gives meaningful results only
 * after a successful close.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BelreVia.Application.Contracts.Api;
using BelreVia.Desktop.Services.Printing;

namespace BelreVia.Desktop.Views;

/// <summary>Interaction logic for SessionClosingDialog.xaml.</summary>
public partial class SessionClosingDialog : Window
{
    private readonly ObservableCollection<SessionClosingPaymentLineInput> _paymentLines;
    private readonly bool _isBlindCount;
    /// <summary>
    /// When null, HasDifferenceBeyondTolerance skips the cash comparison and checks only the
    /// payment lines.
    /// </summary>
    private readonly decimal? _expectedCash;
    private readonly PosSessionClosingReport _report;

    public SessionClosingDialog(PosSessionClosingReport report)
    {
        InitializeComponent();

        _report = report;
        // Any casing of "blind" turns on blind mode; every other value, including null, means a
        // normal count.
        _isBlindCount = string.Equals(report.SessionClosureMode, "blind", StringComparison.OrdinalIgnoreCase);
        _expectedCash = report.ExpectedCash;
        // Cleared before any input; the only Stage call is in CloseSession_Click, after
        // validation.
        SessionClosureReceiptCoordinator.ClearForSession(report.SessionId);

        SessionTextBlock.Text = "Session: " + report.SessionName;
        WorkstationTextBlock.Text = "Workstation: " + report.WorkstationCode + " / " + report.WorkstationName;
        CashierTextBlock.Text = "Cashier: " + report.CashierName;
        ManagerTextBlock.Text = "Approved by: " + report.ManagerName;
        BusinessDateTextBlock.Text = "Business date: " + report.BusinessDate;
        OpeningTimeTextBlock.Text = "Opened: " + FormatDateTime(report.OpeningAt);
        ClosingTimeTextBlock.Text = "Closing: " + FormatDateTime(report.ClosingAt);
        SalesTextBlock.Text = _isBlindCount
            ? string.Empty
            : $"Orders: {report.TotalOrders ?? 0} / Sales: EGP {report.TotalSales ?? 0:N2}";
        OpeningCashTextBlock.Text = $"Opening: EGP {report.OpeningCash ?? 0:N2}";
        CashSalesTextBlock.Text = $"Cash sales: EGP {report.CashSalesTotal ?? 0:N2}";
        CashInTextBlock.Text = $"Cash In: EGP {report.CashInTotal ?? 0:N2}";
        CashOutTextBlock.Text = $"Cash Out: EGP {report.CashOutTotal ?? 0:N2}";
        ExpectedCashTextBlock.Text = $"Expected cash: EGP {report.ExpectedCash ?? 0:N2}";
        // Starts at zero because, outside blind mode, the counted cash box is prefilled with the
        // expected cash.
        DifferenceTextBlock.Text = $"Difference: EGP {0m:N2}";
        // In blind mode the cashier must type the count without seeing the expected value.
        // Otherwise the box is prefilled with the expected cash, or zero when there is none.
        CountedCashTextBox.Text = _isBlindCount
            ? string.Empty
            : (report.ExpectedCash ?? 0m).ToString("N2", CultureInfo.CurrentCulture);
        ClosingNoteTextBox.Text = report.ClosingNote ?? string.Empty;
        // Cash is declared through the counted cash box, so only non-cash methods get grid rows.
        _paymentLines = new ObservableCollection<SessionClosingPaymentLineInput>(report.PaymentMethodLines
            .Where(line => !line.IsCash)
            .Select(line => new SessionClosingPaymentLineInput(line)));
        PaymentLinesGrid.ItemsSource = _paymentLines;
        ApplyClosureModeVisibility();

        CountedCashTextBox.Focus();
        CountedCashTextBox.SelectAll();
    }

    public decimal CountedCash { get; private set; }

    public IReadOnlyList<PosSessionPaymentMethodDeclaration> PaymentMethodDeclarations { get; private set; }
        = Array.Empty<PosSessionPaymentMethodDeclaration>();

    public string ClosingNote => ClosingNoteTextBox.Text.Trim();

    /// <summary>
    /// A negative tolerance is treated as zero. For example, expected 100, counted 99.50 and
    /// tolerance 1 give a gap of 0.50, which is not beyond it. Payment lines with no expected
    /// amount are never counted as differences.
    /// </summary>
    public bool HasDifferenceBeyondTolerance(decimal tolerance)
    {
        var normalizedTolerance = Math.Max(tolerance, 0m);
        if (_expectedCash.HasValue && Math.Abs(CountedCash - _expectedCash.Value) > normalizedTolerance)
        {
            return true;
        }

        return _paymentLines.Any(line =>
            line.ExpectedAmount.HasValue
            && Math.Abs(line.DeclaredAmount - line.ExpectedAmount.Value) > normalizedTolerance);
    }

    private void CloseSession_Click(object sender, RoutedEventArgs e)
    {
        // Commits any cell or row the user is still editing, so DeclaredAmount includes the last
        // typed value before it is read.
        PaymentLinesGrid.CommitEdit();
        PaymentLinesGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // Tries the current culture first and falls back to the invariant culture only when that
        // parse fails.
        if (!decimal.TryParse(
                CountedCashTextBox.Text.Trim(),
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var countedCash)
            && !decimal.TryParse(
                CountedCashTextBox.Text.Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out countedCash))
        {
            SetValidation("Enter a valid counted cash amount.");
            return;
        }

        if (countedCash < 0)
        {
            SetValidation("Counted cash cannot be negative.");
            return;
        }

        // decimal.Round rounds half to even by default, so 12.345 becomes 12.34.
        CountedCash = decimal.Round(countedCash, 2);
        PaymentMethodDeclarations = _paymentLines
            .Select(line => new PosSessionPaymentMethodDeclaration(
                line.PaymentMethodId,
                line.PaymentMethodName,
                line.ExpectedAmount,
                decimal.Round(line.DeclaredAmount, 2)))
            .ToList();
        // Staged after CountedCash and the declarations are set, so the receipt uses the same
        // rounded values the caller will read.
        SessionClosureReceiptCoordinator.Stage(
            _report,
            CountedCash,
            PaymentMethodDeclarations,
            ClosingNote);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Does nothing outside blind mode, leaving every figure and grid column visible.
    /// </summary>
    private void ApplyClosureModeVisibility()
    {
        if (!_isBlindCount)
        {
            return;
        }

        SalesTextBlock.Visibility = Visibility.Collapsed;
        OpeningCashTextBlock.Visibility = Visibility.Collapsed;
        CashSalesTextBlock.Visibility = Visibility.Collapsed;
        CashInTextBlock.Visibility = Visibility.Collapsed;
        CashOutTextBlock.Visibility = Visibility.Collapsed;
        ExpectedCashTextBlock.Visibility = Visibility.Collapsed;
        DifferenceTextBlock.Visibility = Visibility.Collapsed;
        ExpectedFormulaTextBlock.Visibility = Visibility.Collapsed;
        ExpectedAmountColumn.Visibility = Visibility.Collapsed;
        DifferenceAmountColumn.Visibility = Visibility.Collapsed;
        OrderCountColumn.Visibility = Visibility.Collapsed;
    }

    private void SetValidation(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A null time shows as an empty string.
    /// </summary>
    private static string FormatDateTime(DateTime? value)
        => value?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
}

/// <summary>Editable payment-method declaration shown in the session-closing grid.</summary>
public sealed class SessionClosingPaymentLineInput
{
    public SessionClosingPaymentLineInput(PosSessionPaymentMethodLine source)
    {
        PaymentMethodId = source.PaymentMethodId;
        PaymentMethodName = source.PaymentMethodName;
        PaymentMethodType = source.PaymentMethodType;
        ExpectedAmount = source.ExpectedAmount;
        // A missing declared amount starts at zero in the grid.
        DeclaredAmount = source.DeclaredAmount ?? 0m;
        OrderCount = source.OrderCount;
    }

    public int PaymentMethodId { get; }

    public string PaymentMethodName { get; }

    public string PaymentMethodType { get; }

    public decimal? ExpectedAmount { get; }

    public decimal DeclaredAmount { get; set; }

    /// <summary>
    /// Declared minus expected; for example, declared 480 against expected 500 gives -20. It is
    /// null when there is no expected amount.
    /// </summary>
    public decimal? DifferenceAmount => ExpectedAmount.HasValue
        ? DeclaredAmount - ExpectedAmount.Value
        : null;

    public int? OrderCount { get; }
}
