/*
 * Modal dialog that collects a cash movement. OK validates the amount and closes with DialogResult
 * true; Cancel closes with false. Reason and Note read the trimmed text boxes each time they are
 * accessed.
 */
using System.Globalization;
using System.Windows;

namespace BelreVia.Desktop.Views;

/// <summary>
/// Asks for the amount, reason and note of a cash in or cash out; the amount must be positive.
/// </summary>
public partial class CashMovementDialog : Window
{
    public CashMovementDialog(string title)
    {
        InitializeComponent();
        Title = title;
        TitleTextBlock.Text = title;
        AmountTextBox.Focus();
    }

    public decimal Amount { get; private set; }

    public string Reason => ReasonTextBox.Text.Trim();

    public string Note => NoteTextBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Thousands separators are rejected, so "1,000" fails under a culture that uses a comma
        // for grouping; the decimal separator follows the current culture.
        if (!decimal.TryParse(AmountTextBox.Text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var amount)
            || amount <= 0m)
        {
            ValidationTextBlock.Text = "Enter a positive amount.";
            ValidationTextBlock.Visibility = Visibility.Visible;
            return;
        }

        // decimal.Round uses banker's rounding by default, so 12.345 becomes 12.34.
        Amount = decimal.Round(amount, 2);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
