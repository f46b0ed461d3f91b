/*
 * Modal dialog that records the opening cash for a point-of-sale session. It shows the point of
 * sale, workstation, cashier and opening time. The entered amount is accepted only if it parses
 * and is not negative. After ShowDialog returns true, the caller reads OpeningCashAmount and
 * OpeningNote.
 */
using System;
using System.Globalization;
using System.Windows;

namespace BelreVia.Desktop.Views;

public partial class OpeningControlDialog : Window
{
    public OpeningControlDialog(
        string posName,
        string workstationName,
        string cashierName,
        DateTime openingTime)
    {
        InitializeComponent();

        PosTextBlock.Text = posName;
        WorkstationTextBlock.Text = workstationName;
        CashierTextBlock.Text = cashierName;
        OpeningTimeTextBlock.Text = openingTime.ToString("g", CultureInfo.CurrentCulture);
        // The amount is prefilled and then selected, so the first keystroke replaces it.
        AmountTextBox.Text = "0.00";

        AmountTextBox.Focus();
        AmountTextBox.SelectAll();
    }

    /// <summary>
    /// Holds 0 until Open succeeds.
    /// </summary>
    public decimal OpeningCashAmount { get; private set; }

    public string OpeningNote => NoteTextBox.Text.Trim();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Current culture is tried first, without group separators, then invariant, so "12.50" is
        // read as 12.50 on a machine whose decimal separator is a comma.
        if (!decimal.TryParse(
                AmountTextBox.Text.Trim(),
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out var amount)
            && !decimal.TryParse(
                AmountTextBox.Text.Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount))
        {
            // The dialog stays open, so the cashier can correct the entry.
            SetValidation("Enter a valid opening cash amount.");
            return;
        }

        if (amount < 0m)
        {
            SetValidation("Opening cash cannot be negative.");
            return;
        }

        // decimal.Round rounds midpoints to the even digit by default. For example, 12.345 is
        // stored as 12.34 and 12.355 as 12.36.
        OpeningCashAmount = decimal.Round(amount, 2);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetValidation(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }
}
