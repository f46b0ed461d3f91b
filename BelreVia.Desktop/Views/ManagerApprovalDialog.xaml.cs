using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Views;

/// <summary>
/// Modal dialog that collects a manager credential for an action that requires
/// manager approval, such as completing a tender whose amount received is below
/// the total due. When a validator is supplied, the credential is checked through
/// it before the dialog closes.
/// </summary>
public partial class ManagerApprovalDialog : Window
{
    private readonly Func<string, Task<ManagerApprovalResult>>? _validateAsync;

    public ManagerApprovalDialog(
        string reason,
        decimal totalDue,
        decimal amountReceived,
        Func<string, Task<ManagerApprovalResult>>? validateAsync = null,
        ManagerApprovalPurpose purpose = ManagerApprovalPurpose.PaymentShortfall)
    {
        InitializeComponent();

        _validateAsync = validateAsync;
        Purpose = purpose;
        Reason = reason;
        // Amounts are rounded before the shortfall is computed so the three displayed figures
        // agree, e.g. 10.005 due and 4 received show 10.01, 4.00 and 6.01.
        TotalDue = decimal.Round(totalDue, 2);
        AmountReceived = decimal.Round(amountReceived, 2);
        // Clamped at zero, so overpayment shows a shortfall of 0.00 rather than a negative value.
        Shortfall = Math.Max(0m, TotalDue - AmountReceived);

        ReasonTextBlock.Text = Reason;
        TotalDueTextBlock.Text = TotalDue.ToString("N2", CultureInfo.CurrentCulture);
        AmountReceivedTextBlock.Text = AmountReceived.ToString("N2", CultureInfo.CurrentCulture);
        ShortfallTextBlock.Text = Shortfall.ToString("N2", CultureInfo.CurrentCulture);
        ApplyPurposeLayout();

        // Focus is requested before the window is shown, so the cashier can type the credential
        // without clicking the box.
        CredentialPasswordBox.Focus();
    }

    /// <summary>Categorises which sensitive action this dialog is approving.</summary>
    public ManagerApprovalPurpose Purpose { get; }

    /// <summary>The reason displayed to the cashier explaining why approval is required.</summary>
    public string Reason { get; }

    /// <summary>Total amount due for the active order, rounded to two decimals.</summary>
    public decimal TotalDue { get; }

    /// <summary>Amount already received from the cashier, rounded to two decimals.</summary>
    public decimal AmountReceived { get; }

    /// <summary>
    /// Difference between the total due and the amount received. Always
    /// non-negative.
    /// </summary>
    public decimal Shortfall { get; }

    /// <summary>
    /// Manager credential entered by the cashier. Never logged by this dialog.
    /// </summary>
    public string Credential => CredentialPasswordBox.Password;

    /// <summary>
    /// Stays null when no validator was supplied or when validation threw; only set once the
    /// validator returns.
    /// </summary>
    public ManagerApprovalResult? ApprovalResult { get; private set; }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // Without a validator the entered credential is accepted unchecked and the caller reads
        // Credential itself.
        if (_validateAsync is null)
        {
            DialogResult = true;
            Close();
            return;
        }

        SetValidationMessage(string.Empty);
        // Inputs are disabled during the await so a second Approve or Enter press cannot start a
        // parallel validation.
        ApproveButton.IsEnabled = false;
        CredentialPasswordBox.IsEnabled = false;

        try
        {
            var result = await _validateAsync(Credential);
            ApprovalResult = result;
            if (result.Approved)
            {
                DialogResult = true;
                Close();
                return;
            }

            SetValidationMessage(string.IsNullOrWhiteSpace(result.Message)
                ? "Manager approval rejected."
                : result.Message);
        }
        catch (Exception ex)
        {
            // Only the exception goes to the debug output; the credential is never included.
            Debug.WriteLine($"BelreVia manager approval dialog validation failed: {ex}");
            SetValidationMessage("Manager approval could not be validated. Please try again.");
        }
        finally
        {
            ApproveButton.IsEnabled = true;
            CredentialPasswordBox.IsEnabled = true;
            // Setting DialogResult closes the window, so controls are only refocused when the
            // dialog is still open after a rejection or failure.
            if (DialogResult != true)
            {
                CredentialPasswordBox.SelectAll();
                CredentialPasswordBox.Focus();
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetValidationMessage(string message)
    {
        ValidationMessageTextBlock.Text = message;
        ValidationMessageTextBlock.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void ApplyPurposeLayout()
    {
        // Amount rows are relevant only to payment shortfalls; every other purpose shows just the
        // reason and credential.
        var paymentVisibility = Purpose == ManagerApprovalPurpose.PaymentShortfall
            ? Visibility.Visible
            : Visibility.Collapsed;
        TotalDueRow.Visibility = paymentVisibility;
        AmountReceivedRow.Visibility = paymentVisibility;
        ShortfallRow.Visibility = paymentVisibility;
    }
}
