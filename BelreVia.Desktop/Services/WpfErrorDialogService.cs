/*
 * Shows a modal error-details dialog with title, explanation and technical details, attached to
 * the owner window when one is given.
 */
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.Services;

public sealed class WpfErrorDialogService : IErrorDialogService
{
    public void ShowError(System.Windows.Window? owner, string title, string explanation, string technicalDetails)
    {
        ErrorDetailsDialog dialog = new ErrorDetailsDialog(title, explanation, technicalDetails);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
    }
}
