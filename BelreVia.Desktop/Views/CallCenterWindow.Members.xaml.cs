/*
 * Sets up the call-center window and holds the state that its other partial pieces share: the
 * product and zone lists, the cart, combo choices and notes kept per cart line. The constructor
 * binds the cart list and builds the address selector. It then marks the visual tree ready,
 * applies the fulfillment visual state, and leaves data loading to the Loaded event. Catalog
 * browsing works in two steps. A category card stores the chosen category id and name, then calls
 * ShowCatalogProducts, which swaps the category view for a product view of cards that carry their
 * Product in Tag. Nested records describe rows and combo selections, and three converters turn
 * those rows and values into one-line display strings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Converters;

namespace BelreVia.Desktop.Views;

/// <summary>
/// The constructor, the state the other pieces share, the card catalog and the row and combo types
/// of the call-center screen.
/// </summary>
public partial class CallCenterWindow : Window
{
    /// <summary>
    /// These lists and the text block are created in code rather than declared in XAML.
    /// </summary>
    private readonly ListBox _serviceOrdersList = new();
    private readonly ListBox _serviceOpenComplaintsList = new();
    private readonly ListBox _serviceHistoryList = new();
    private readonly TextBlock _serviceCustomerText = new();
    private readonly List<Product> _products = new();
    private readonly List<Category> _categories = new();
    private readonly List<CallCenterDeliveryZoneDto> _zones = new();
    /// <summary>
    /// This collection becomes CartList.ItemsSource in the constructor, so the list shows lines
    /// being added or removed; other changes call RefreshCartList.
    /// </summary>
    private readonly ObservableCollection<CallCenterCartLine> _cart = new();
    private readonly List<ComboGroup> _callCenterComboGroups = new();
    private readonly Dictionary<string, ComboOption> _activeCallCenterComboSelections = new();
    /// <summary>
    /// Combo metadata and notes are kept outside the line, in dictionaries keyed by the cart line
    /// object itself.
    /// </summary>
    private readonly Dictionary<CallCenterCartLine, CallCenterComboCartMetadata> _callCenterComboLines = new();
    private readonly Dictionary<CallCenterCartLine, string> _callCenterLineNotes = new();
    private readonly ImageUrlToSourceConverter _callCenterImageConverter = new();
    /// <summary>
    /// Stays empty until the screen load sets it.
    /// </summary>
    private string _accessToken = string.Empty;
    /// <summary>
    /// An empty category id means no category is open, so ShowCatalogProducts lists products from
    /// every category.
    /// </summary>
    private string _catalogCategoryId = string.Empty;
    private string _catalogCategoryName = string.Empty;

    /// <summary>
    /// The fulfillment combo box fires while the XAML loads; its visual state is applied once the
    /// tree is ready. The data loads once the window is shown.
    /// </summary>
    public CallCenterWindow()
    {
        InitializeComponent();
        CartList.ItemsSource = _cart;
        BuildCustomerAddressSelector();
        // The flag is set only after InitializeComponent and the address selector are built; the
        // call that follows applies the state that the early combo events could not.
        _visualTreeReady = true;
        ApplyFulfillmentVisualState();
        Loaded += async (_, _) => await LoadScreenAsync();
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast needs the resource to be a Brush.
    /// </summary>
    private Brush FindBrush(string key) => (Brush)FindResource(key);

    private void LineNote_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless a cart line is selected, and cancelling the dialog leaves the
        // existing note unchanged.
        if (CartList.SelectedItem is not CallCenterCartLine line) return;
        var dialog = new TextInputDialog("Line Note - " + line.Name, GetCallCenterLineNote(line)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        SetCallCenterLineNote(line, dialog.ResultText);
        // Notes live in a side table rather than on the line, so the list is refreshed to show the
        // new note.
        RefreshCartList();
    }

    private Button CreateCategoryCard(Category category, int productCount)
    {
        var button = CatalogCard(category.ImageUrl, category.Name, $"{productCount} item(s)");
        button.Click += (_, _) =>
        {
            // The handler captures this category, so each card opens its own category.
            _catalogCategoryId = category.ExternalId;
            _catalogCategoryName = category.Name;
            ShowCatalogProducts();
        };
        return button;
    }

    /// <summary>
    /// Lists the products of the open category, or every product matching the search text when no
    /// category is open.
    /// </summary>
    private void ShowCatalogProducts()
    {
        CatalogCategoriesScroll.Visibility = Visibility.Collapsed;
        CatalogProductsScroll.Visibility = Visibility.Visible;
        CatalogBackButton.Visibility = Visibility.Visible;
        CatalogTitleText.Text = _catalogCategoryName;
        CatalogProductsPanel.Children.Clear();
        // The trimmed term matches part of a name or SKU, ignoring case; "cola" matches both "Diet
        // Cola" and the SKU "COLA-500".
        var term = ProductSearchTextBox.Text.Trim();
        var products = _products
            .Where(product => string.IsNullOrWhiteSpace(_catalogCategoryId) || string.Equals(product.CategoryExternalId, _catalogCategoryId, StringComparison.OrdinalIgnoreCase))
            .Where(product => string.IsNullOrWhiteSpace(term) || product.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || product.Sku.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(product => product.Name);
        foreach (var product in products)
        {
            // The price is shown with two decimals in the current culture, so 45.5 shows as "EGP
            // 45.50".
            var button = CatalogCard(product.ImageUrl, product.Name, $"EGP {product.Price:N2}");
            button.Tag = product;
            // The card carries its Product in Tag for the shared click handler.
            button.Click += CatalogProduct_Click;
            CatalogProductsPanel.Children.Add(button);
        }
    }

    private Button CatalogCard(string? imageUrl, string title, string subtitle)
    {
        var content = new StackPanel();
        content.Children.Add(new Image
        {
            Source = _callCenterImageConverter.Convert(imageUrl, typeof(ImageSource), null, CultureInfo.CurrentCulture) as ImageSource,
            Height = 90,
            Stretch = Stretch.UniformToFill
        });
        content.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
        content.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Center });
        return new Button
        {
            Content = content,
            Width = 170,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(6),
            Background = Brushes.White,
            BorderBrush = FindBrush("Border"),
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// One row of the service-context order list: a call-center order or a POS order.
    /// </summary>
    private sealed record ServiceOrderRow(BranchCallCenterOrderSummaryDto? CallCenterOrder, CustomerPosOrderSummaryDto? PosOrder)
    {
        /// <summary>
        /// Each factory fills exactly one of the two orders and leaves the other null.
        /// </summary>
        public static ServiceOrderRow FromCallCenter(BranchCallCenterOrderSummaryDto order) => new(order, null);

        public static ServiceOrderRow FromPos(CustomerPosOrderSummaryDto order) => new(null, order);
    }

    private sealed record ServiceComplaintRow(ComplaintSummaryDto Complaint);

    private sealed record CallCenterComboOptionTag(ComboGroup Group, ComboOption Option);

    private sealed record CallCenterComboCartSelection(string GroupExternalId, string GroupName, string ComboItemId, string ProductId, string ProductName, decimal ExtraPrice);

    private sealed record CallCenterComboCartMetadata(string Signature, IReadOnlyList<CallCenterComboCartSelection> Selections);

    /// <summary>
    /// Placeholder strings pass through as they are.
    /// </summary>
    private sealed class ServiceOrderDisplayConverter : IValueConverter
    {
        /// <summary>
        /// The arms are tried in order, so a row with a call-center order never reaches the POS
        /// arm; anything else, such as a placeholder string, goes through ToString.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            ServiceOrderRow { CallCenterOrder: { } order } => $"{order.Name} · Call Center · {order.TargetBranchName} · {order.CreatedAt} · {order.AmountTotal:N2} · {order.State}",
            ServiceOrderRow { PosOrder: { } order } => $"{order.Name} · POS · {order.BranchName} · {order.CreatedAt} · {order.AmountTotal:N2} · {order.State}",
            _ => value?.ToString() ?? string.Empty
        };

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Gets the whole row; placeholder strings pass through as they are.
    /// </summary>
    private sealed class ComplaintContextDisplayConverter : IValueConverter
    {
        /// <summary>
        /// Blank parts are dropped before joining, so "new", "high", "", "Branch A" gives "new ·
        /// high · Branch A" with no doubled separators.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is ServiceComplaintRow { Complaint: var complaint }
            ? string.Join(" · ", new[] { complaint.State, complaint.Priority, complaint.CategoryName, complaint.BranchName, complaint.CallCenterOrderName, complaint.PosOrderName, complaint.CreatedAt }.Where(part => !string.IsNullOrWhiteSpace(part)))
            : value?.ToString() ?? string.Empty;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// A complaint whose resolution needs no follow-up action shows no line.
    /// </summary>
    private sealed class ComplaintActionTruthDisplayConverter : IValueConverter
    {
        /// <summary>
        /// The value must be a non-blank string other than "not_required"; "pending" becomes
        /// "Resolution action: pending", while null or blank gives an empty string.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is string status && !string.IsNullOrWhiteSpace(status) && status != "not_required"
            ? "Resolution action: " + status
            : string.Empty;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
