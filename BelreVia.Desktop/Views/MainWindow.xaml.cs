/*
 * Hosts the order-entry window and hands its user actions to a MainWindowViewModel, which also
 * serves as the binding source. Grid and button handlers pass the currently selected product or
 * cart line to the view model. The asynchronous handlers catch any exception and show its message
 * in the view model's StatusMessage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelreVia.Core.Entities;
using BelreVia.Desktop.ViewModels;

namespace BelreVia.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        // Bindings declared in XAML resolve against this instance, so it must be assigned after
        // InitializeComponent has built the element tree.
        DataContext = _viewModel;
        // Loading waits until the window is shown, which keeps the constructor synchronous.
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// The exception is caught here because nothing awaits an async void handler, so an escaping
    /// exception would go unobserved.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// The `as` cast yields null when no row is selected, and that null is what the view model
    /// receives.
    /// </summary>
    private void AddSelectedProductButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.AddProductToCart(ProductsGrid.SelectedItem as Product);

    private void ProductsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => _viewModel.AddProductToCart(ProductsGrid.SelectedItem as Product);

    private void IncreaseQtyButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.IncreaseLineQty(CartGrid.SelectedItem as CartLineItemViewModel);

    private void DecreaseQtyButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.DecreaseLineQty(CartGrid.SelectedItem as CartLineItemViewModel);

    private void RemoveLineButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.RemoveLine(CartGrid.SelectedItem as CartLineItemViewModel);

    private void ClearCartButton_Click(object sender, RoutedEventArgs e)
        => _viewModel.ClearCart();

    private async void QueueOrderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SaveCurrentOrderAsync();
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = $"Error: {ex.Message}";
        }
    }

    private async void SyncPendingButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SyncPendingOrdersAsync();
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = $"Error: {ex.Message}";
        }
    }
}
