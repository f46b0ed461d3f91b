/*
 * Login window that copies values between its controls and a LoginViewModel by hand. Clicking
 * log-in copies the fields in, disables the inputs and shows a progress bar while LoginAsync runs,
 * then copies the status message back.
 */
using BelreVia.Desktop.ViewModels;
using System.Windows;

namespace BelreVia.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel = new();

    public LoginWindow()
    {
        InitializeComponent();
        UsernameTextBox.Text = _viewModel.Username;
        PasswordBox.Password = _viewModel.Password;
        StatusText.Text = _viewModel.StatusMessage;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while the view model reports a login in progress.
        if (_viewModel.IsLoading) return;

        _viewModel.Username = UsernameTextBox.Text;
        _viewModel.Password = PasswordBox.Password;
        SetLoading(true);
        try
        {
            await _viewModel.LoginAsync(this);
            StatusText.Text = _viewModel.StatusMessage;
        }
        finally
        {
            // Runs even if LoginAsync throws, so the inputs never stay disabled.
            SetLoading(false);
        }
    }

    private void SetLoading(bool isLoading)
    {
        LoginButton.IsEnabled = !isLoading;
        UsernameTextBox.IsEnabled = !isLoading;
        PasswordBox.IsEnabled = !isLoading;
        StartupProgressBar.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }
}
