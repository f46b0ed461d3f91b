/*
 * Shows an error, owned by a window, with a plain explanation and technical details.
 */
using System.Windows;

namespace BelreVia.Desktop.Services;

public interface IErrorDialogService
{
    void ShowError(Window owner, string title, string explanation, string technicalDetails);
}
