/*
 * Runs a WPF payment dialog where a cashier splits an order total across one or more payment
 * methods, using a touch keypad or typing. The constructor copies any existing lines into a
 * working collection and prefills the amount box with what remains. Each action button goes
 * through TryAddCurrentPaymentLine and then UpdateTotals, which recomputes AmountReceived,
 * AmountPaid and ChangeAmount. A partial save keeps the dialog open but makes cancelling return
 * true. The caller reads PaymentLines, the totals and SaveAsPartial after a true DialogResult.
 * Keypad button sizes are recalculated on first render and on every resize.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Views;

public partial class PaymentPromptDialog : Window
{
    /// <summary>
    /// Rounded to two decimals in the constructor, and every paid, remaining and change comparison
    /// is made against this rounded value.
    /// </summary>
    private readonly decimal _orderTotal;
    /// <summary>
    /// Holds only methods that have an Id or a Code; an entry with both blank is dropped.
    /// </summary>
    private readonly IReadOnlyList<PaymentMethod> _paymentMethods;
    /// <summary>
    /// Working copy that the list view binds to; adds and removals here never touch the caller's
    /// line objects because they are cloned on entry.
    /// </summary>
    private readonly ObservableCollection<LocalOrderPaymentLine> _paymentLines;
    /// <summary>
    /// Set by a successful partial save; from then on Cancel closes with a true result instead of
    /// discarding the session.
    /// </summary>
    private bool _hasPartialCheckpoint;
    /// <summary>
    /// Looked up by its CANCEL caption once the visual tree exists, so a partial save can relabel
    /// it DONE.
    /// </summary>
    private Button? _closeButton;

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        ApplyResponsiveKeypadSizing();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        ApplyResponsiveKeypadSizing();
    }

    private void ApplyResponsiveKeypadSizing()
    {
        // ActualHeight is 0 before layout, so a zero height counts as tall; a 700-pixel window
        // gets 34-pixel keys and 18-point digits, an 800-pixel one 46 and 22.
        var isShortWindow = ActualHeight > 0 && ActualHeight < 730;
        var keypadButtonHeight = isShortWindow ? 34d : 46d;
        var keypadButtonMargin = isShortWindow ? new Thickness(2) : new Thickness(4);
        var keypadButtonPadding = isShortWindow ? new Thickness(4, 0, 4, 1) : new Thickness(10, 3, 10, 3);

        foreach (var button in EnumerateButtons(this))
        {
            if (!IsKeypadButton(button))
            {
                continue;
            }

            button.MinHeight = keypadButtonHeight;
            button.Margin = keypadButtonMargin;
            button.Padding = keypadButtonPadding;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;

            // Digit and decimal keys get the larger bold font, ADD a smaller bold one, and the
            // remaining keys (BACK, PLUS10, PLUS50) semibold.
            if (button.Tag is string tag && IsNumericKey(tag))
            {
                button.FontSize = isShortWindow ? 18 : 22;
                button.FontWeight = FontWeights.Bold;
            }
            else if (string.Equals(button.Content?.ToString(), "ADD", StringComparison.OrdinalIgnoreCase))
            {
                button.FontSize = isShortWindow ? 14 : 17;
                button.FontWeight = FontWeights.Bold;
            }
            else
            {
                button.FontSize = isShortWindow ? 14 : 17;
                button.FontWeight = FontWeights.SemiBold;
            }
        }
    }

    private static bool IsNumericKey(string tag)
    {
        return tag is "0" or "00" or "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9" or "DECIMAL";
    }

    /// <summary>
    /// Tagged buttons are matched by their keypad token; untagged buttons count only if their
    /// caption is ADD.
    /// </summary>
    private static bool IsKeypadButton(Button button)
    {
        if (button.Tag is string tag)
        {
            return tag is "0" or "00" or "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9" or "DECIMAL" or "BACK" or "PLUS10" or "PLUS50";
        }

        return string.Equals(button.Content?.ToString(), "ADD", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree that yields each button before any buttons nested
    /// inside it.
    /// </summary>
    private static IEnumerable<Button> EnumerateButtons(DependencyObject root)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is Button button)
            {
                yield return button;
            }

            foreach (var nested in EnumerateButtons(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Kept in step with the combo box by its SelectionChanged handler, preferring Code and falling
    /// back to Id.
    /// </summary>
    public string PaymentMethodCode { get; private set; } = string.Empty;

    public PaymentPromptDialog(
        decimal orderTotal,
        IEnumerable<PaymentMethod> paymentMethods,
        IEnumerable<LocalOrderPaymentLine>? existingPaymentLines = null,
        string? selectedPaymentMethodCode = null)
    {
        InitializeComponent();

        _orderTotal = decimal.Round(orderTotal, 2);
        _paymentMethods = paymentMethods.Where(x => !string.IsNullOrWhiteSpace(x.Id) || !string.IsNullOrWhiteSpace(x.Code)).ToList();
        // Tendered amounts are normalized while copying, so a line with no tender recorded carries
        // its applied Amount as tender.
        _paymentLines = new ObservableCollection<LocalOrderPaymentLine>(existingPaymentLines?.Select(ClonePaymentLine) ?? []);
        PaymentLinesListView.ItemsSource = _paymentLines;
        PaymentMethodComboBox.ItemsSource = _paymentMethods;
        TotalTextBlock.Text = _orderTotal.ToString("N2", CultureInfo.CurrentCulture);

        // The preselected code may match either a method's Code or its Id, ignoring case;
        // otherwise the first method is chosen, or none if the list is empty.
        var selectedMethod = _paymentMethods.FirstOrDefault(x => string.Equals(x.Code, selectedPaymentMethodCode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Id, selectedPaymentMethodCode, StringComparison.OrdinalIgnoreCase));
        PaymentMethodComboBox.SelectedItem = selectedMethod ?? _paymentMethods.FirstOrDefault();
        // Done on Loaded because the visual tree is not yet built while the constructor runs.
        Loaded += (_, _) => _closeButton = FindButtonByContent(this, "CANCEL");

        // The prefill comes before UpdateTotals so the live change preview reads the prefilled
        // amount against the current lines.
        ResetNextAmount();
        UpdateTotals();
        AmountTextBox.Focus();
        AmountTextBox.SelectAll();
    }

    /// <summary>
    /// Returns a new list on each call, so callers cannot change the dialog's collection through
    /// it.
    /// </summary>
    public IReadOnlyList<LocalOrderPaymentLine> PaymentLines => _paymentLines.ToList();

    /// <summary>
    /// Sum of tendered amounts, which can exceed the total when a method accepts overpayment.
    /// </summary>
    public decimal AmountReceived { get; private set; }
    /// <summary>
    /// Sum of applied amounts, capped at the order total.
    /// </summary>
    public decimal AmountPaid { get; private set; }
    /// <summary>
    /// AmountReceived minus AmountPaid, never below zero.
    /// </summary>
    public decimal ChangeAmount { get; private set; }
    public bool SaveAsPartial { get; private set; }

    private void PaymentMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PaymentMethodComboBox.SelectedItem is PaymentMethod method)
        {
            PaymentMethodCode = string.IsNullOrWhiteSpace(method.Code) ? method.Id : method.Code;
        }
    }

    private void AmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        StatusTextBlock.Text = string.Empty;
        UpdateLiveTenderPreview();
    }

    private void Keypad_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string token)
        {
            return;
        }

        switch (token)
        {
            case "BACK":
                BackspaceAmount();
                break;
            case "DECIMAL":
                // Uses the current culture's decimal separator so the text stays parseable by the
                // culture-aware TryParse calls.
                AppendAmountToken(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                break;
            case "PLUS10":
                AddToTenderedAmount(10m);
                break;
            case "PLUS50":
                AddToTenderedAmount(50m);
                break;
            default:
                AppendAmountToken(token);
                break;
        }

        AmountTextBox.Focus();
    }

    private void ExactAmount_Click(object sender, RoutedEventArgs e)
    {
        ResetNextAmount();
        AmountTextBox.Focus();
    }

    private void ClearAmount_Click(object sender, RoutedEventArgs e)
    {
        // Zero is written with the current culture's separator, which the keypad and parsing use.
        AmountTextBox.Text = 0m.ToString("0.00", CultureInfo.CurrentCulture);
        AmountTextBox.SelectAll();
        AmountTextBox.Focus();
    }

    private void RemovePayment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LocalOrderPaymentLine line })
        {
            return;
        }

        // Totals are recomputed before the prefill so the amount box shows the new remaining
        // balance.
        _paymentLines.Remove(line);
        UpdateTotals();
        ResetNextAmount();
        StatusTextBlock.Text = string.Empty;
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        // A zero amount returns true with added false, so the box is left as typed and only the
        // totals refresh.
        if (!TryAddCurrentPaymentLine(out var added))
        {
            return;
        }

        if (added)
        {
            ResetNextAmount();
        }

        UpdateTotals();
    }

    private void SavePartial_Click(object sender, RoutedEventArgs e)
    {
        if (!TryAddCurrentPaymentLine(out var added))
        {
            return;
        }

        UpdateTotals();
        // Covers the case where there are no lines and the box held zero.
        if (AmountPaid <= 0)
        {
            StatusTextBlock.Text = "Enter at least one payment amount before saving partial payment.";
            return;
        }

        if (AmountPaid >= _orderTotal)
        {
            // The amount just added is cleared from the box, so COMPLETE PAYMENT does not add it again.
            if (added)
            {
                ResetNextAmount();
            }

            SaveAsPartial = false;
            StatusTextBlock.Text = "Payment is fully covered. Tap COMPLETE PAYMENT to finish.";
            return;
        }

        // The dialog stays open; a later Cancel or DONE returns these lines to the caller as a
        // partial payment.
        SaveAsPartial = true;
        _hasPartialCheckpoint = true;
        if (_closeButton is not null)
        {
            _closeButton.Content = "DONE";
        }

        if (added)
        {
            ResetNextAmount();
        }

        // With a total of 100.00 and 40.00 paid, this reads "Remaining 60.00".
        StatusTextBlock.Text = $"Partial checkpoint saved in this payment session. Remaining {Math.Max(0, _orderTotal - AmountPaid):N2}. "
            + "Enter the next payment or tap DONE to return to the order.";
    }

    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (!TryAddCurrentPaymentLine(out _))
        {
            return;
        }

        UpdateTotals();
        // Leaves the dialog open and refills the box with the shortfall so another method can
        // cover it.
        if (AmountPaid < _orderTotal)
        {
            StatusTextBlock.Text = "Remaining balance is not paid. Add another payment method or save as partial payment.";
            ResetNextAmount();
            return;
        }

        SaveAsPartial = false;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // After a checkpoint, cancelling keeps the lines; SaveAsPartial is recomputed, so if later
        // payments reached the total it reports a full payment.
        if (_hasPartialCheckpoint && AmountPaid > 0)
        {
            SaveAsPartial = AmountPaid < _orderTotal;
            DialogResult = true;
            Close();
            return;
        }

        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Returns false after writing a status message on invalid input, true with added false for a
    /// zero amount, and true with added true when a line was appended.
    /// </summary>
    private bool TryAddCurrentPaymentLine(out bool added)
    {
        added = false;
        if (PaymentMethodComboBox.SelectedItem is not PaymentMethod method)
        {
            StatusTextBlock.Text = "Select a payment method.";
            return false;
        }

        if (!decimal.TryParse(AmountTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var enteredAmount))
        {
            StatusTextBlock.Text = "Enter a valid payment amount.";
            return false;
        }

        // decimal.Round uses banker's rounding by default, so 12.345 becomes 12.34 and 12.355
        // becomes 12.36.
        var tenderedAmount = decimal.Round(enteredAmount, 2);
        if (tenderedAmount < 0)
        {
            StatusTextBlock.Text = "Payment amount cannot be negative.";
            return false;
        }

        // Zero is a no-op success, so COMPLETE PAYMENT can finish on lines already added without
        // adding an empty one.
        if (tenderedAmount == 0)
        {
            return true;
        }

        var alreadyPaid = _paymentLines.Sum(x => x.Amount);
        var remainingToApply = Math.Max(0, _orderTotal - alreadyPaid);
        // With 30.00 remaining, tendering 50.00 on a method that rejects overpayment is refused as
        // 20.00 above the remaining.
        if (!method.AllowsOverpayment && tenderedAmount > remainingToApply)
        {
            var overpayment = tenderedAmount - remainingToApply;
            StatusTextBlock.Text = $"Tendered {tenderedAmount:N2} is {overpayment:N2} above the remaining {remainingToApply:N2}. "
                + "The live CHANGE value is for cashier calculation only; this payment method cannot accept overpayment.";
            return false;
        }

        // For a method allowing overpayment, tendering 50.00 against 30.00 remaining stores Amount
        // 30.00 and TenderedAmount 50.00, and the 20.00 difference becomes change; other methods
        // reach here only with tendered at or below remaining.
        var appliedAmount = method.AllowsOverpayment ? Math.Min(tenderedAmount, remainingToApply) : tenderedAmount;
        var code = string.IsNullOrWhiteSpace(method.Code) ? method.Id : method.Code;
        _paymentLines.Add(new LocalOrderPaymentLine
        {
            PaymentMethodId = method.Id,
            PaymentMethodCode = code,
            PaymentMethodName = string.IsNullOrWhiteSpace(method.Name) ? code : method.Name,
            TenderedAmount = tenderedAmount,
            Amount = appliedAmount,
            IsCash = method.IsCash
        });
        added = true;
        StatusTextBlock.Text = string.Empty;
        return true;
    }

    private void AppendAmountToken(string token)
    {
        var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        var current = AmountTextBox.Text ?? string.Empty;
        // When the whole text is selected, as after a prefill's SelectAll, the next key replaces
        // it instead of appending.
        if (AmountTextBox.SelectionLength == current.Length)
        {
            current = string.Empty;
            AmountTextBox.Text = string.Empty;
            AmountTextBox.SelectionStart = 0;
            AmountTextBox.SelectionLength = 0;
        }
        // A second decimal separator is ignored; after the replace above, the text is empty, so a
        // separator is accepted.
        if (token == decimalSeparator && current.Contains(decimalSeparator, StringComparison.Ordinal))
        {
            return;
        }

        var selectionStart = AmountTextBox.SelectionStart;
        var selectionLength = AmountTextBox.SelectionLength;
        current = AmountTextBox.Text ?? string.Empty;
        // Replaces any selected range with the token and puts the caret just after it.
        var next = current.Remove(selectionStart, selectionLength).Insert(selectionStart, token);
        AmountTextBox.Text = next;
        AmountTextBox.SelectionStart = selectionStart + token.Length;
        AmountTextBox.SelectionLength = 0;
    }

    private void BackspaceAmount()
    {
        var current = AmountTextBox.Text ?? string.Empty;
        // A selection is deleted as a whole; otherwise the character before the caret is removed,
        // and nothing happens at position zero.
        if (AmountTextBox.SelectionLength > 0)
        {
            var start = AmountTextBox.SelectionStart;
            AmountTextBox.Text = current.Remove(start, AmountTextBox.SelectionLength);
            AmountTextBox.SelectionStart = start;
            return;
        }

        if (AmountTextBox.SelectionStart <= 0 || current.Length == 0)
        {
            return;
        }

        var removeIndex = AmountTextBox.SelectionStart - 1;
        AmountTextBox.Text = current.Remove(removeIndex, 1);
        AmountTextBox.SelectionStart = removeIndex;
    }

    private void AddToTenderedAmount(decimal increment)
    {
        // A failed parse leaves current at zero, so PLUS10 on unreadable text yields 10.00; on
        // 12.50 it yields 22.50.
        decimal.TryParse(AmountTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var current);
        AmountTextBox.Text = decimal.Round(current + increment, 2).ToString("0.00", CultureInfo.CurrentCulture);
        // Selecting all means the next digit key replaces the new amount rather than extending it.
        AmountTextBox.SelectAll();
    }

    private void ResetNextAmount()
    {
        // Uses applied amounts, not tendered ones, and never goes below zero.
        var remaining = Math.Max(0, _orderTotal - _paymentLines.Sum(x => x.Amount));
        AmountTextBox.Text = remaining.ToString("0.00", CultureInfo.CurrentCulture);
        AmountTextBox.SelectAll();
    }

    private void UpdateTotals()
    {
        // Lines with no tender recorded contribute their applied Amount.
        var received = _paymentLines.Sum(GetTenderedAmount);
        var applied = _paymentLines.Sum(x => x.Amount);
        AmountReceived = decimal.Round(received, 2);
        AmountPaid = Math.Min(decimal.Round(applied, 2), _orderTotal);
        // With a 30.00 total and one cash line tendering 50.00, received is 50.00, paid 30.00 and
        // change 20.00.
        ChangeAmount = Math.Max(0, AmountReceived - AmountPaid);
        TotalPaidTextBlock.Text = AmountPaid.ToString("N2", CultureInfo.CurrentCulture);
        RemainingTextBlock.Text = Math.Max(0, _orderTotal - AmountPaid).ToString("N2", CultureInfo.CurrentCulture);
        UpdateLiveTenderPreview();
    }

    private void UpdateLiveTenderPreview()
    {
        // Guards against text change events raised before these named elements are assigned.
        if (ChangeTextBlock is null || AmountTextBox is null)
        {
            return;
        }

        var savedApplied = _paymentLines.Sum(x => x.Amount);
        var remainingBeforeEnteredLine = Math.Max(0, _orderTotal - savedApplied);
        // Starts from the change already owed on saved lines and adds any excess of the typed
        // amount over what remains.
        var liveChange = ChangeAmount;

        if (decimal.TryParse(AmountTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var enteredAmount)
            && enteredAmount >= 0)
        {
            // With 100.00 due, 60.00 applied and 50.00 typed, 10.00 is added; this shows even for
            // methods that would reject the overpayment.
            liveChange += Math.Max(0, decimal.Round(enteredAmount, 2) - remainingBeforeEnteredLine);
        }

        ChangeTextBlock.Text = liveChange.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the first depth-first match on caption, ignoring case, or null when none is found.
    /// </summary>
    private static Button? FindButtonByContent(DependencyObject root, string content)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is Button button && string.Equals(button.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
            {
                return button;
            }

            var found = FindButtonByContent(child, content);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    private static LocalOrderPaymentLine ClonePaymentLine(LocalOrderPaymentLine line) => new()
    {
        PaymentMethodId = line.PaymentMethodId,
        PaymentMethodCode = line.PaymentMethodCode,
        PaymentMethodName = line.PaymentMethodName,
        TenderedAmount = GetTenderedAmount(line),
        Amount = line.Amount,
        IsCash = line.IsCash
    };

    /// <summary>
    /// A non-positive TenderedAmount is treated as not recorded, so the applied Amount is used
    /// instead.
    /// </summary>
    private static decimal GetTenderedAmount(LocalOrderPaymentLine line) => line.TenderedAmount > 0
        ? line.TenderedAmount
        : line.Amount;
}
