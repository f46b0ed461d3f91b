/*
 * Modal error window that shows a title, a plain explanation and technical details, with buttons
 * to copy the details or close.
 */
using System.Windows;

namespace BelreVia.Desktop.Views;

public partial class ErrorDetailsDialog : Window
{
    public ErrorDetailsDialog(string title, string explanation, string technicalDetails)
    {
        InitializeComponent();
        Title = title;
        TitleTextBlock.Text = title;
        ExplanationTextBlock.Text = explanation;
        DetailsTextBox.Text = technicalDetails;
    }

    private void CopyDetails_Click(object sender, RoutedEventArgs e)
    {
        // A null text becomes empty before copying.
        Clipboard.SetText(DetailsTextBox.Text ?? string.Empty);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
