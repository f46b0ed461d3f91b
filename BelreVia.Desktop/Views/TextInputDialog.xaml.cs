/*
 * Shows a titled text prompt with the initial text pre-selected; OK and Cancel set DialogResult
 * true or false, then close.
 */
using System.Windows;

namespace BelreVia.Desktop.Views;

public partial class TextInputDialog : Window
{
    public TextInputDialog(string title, string? initialText = null)
    {
        InitializeComponent();
        Title = title;
        TitleTextBlock.Text = title;
        InputTextBox.Text = initialText ?? string.Empty;
        InputTextBox.Focus();
        InputTextBox.SelectAll();
    }

    /// <summary>
    /// Trimmed on each read, so whitespace-only input yields an empty string.
    /// </summary>
    public string ResultText => InputTextBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
