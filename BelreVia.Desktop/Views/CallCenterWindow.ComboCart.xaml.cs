/*
 * Builds the combo chooser and combo-aware cart for the call-center catalog. Each option of a
 * combo group is drawn as a clickable card, and a click stores one chosen option per group in
 * _activeCallCenterComboSelections. Once every required group of _activeCallCenterComboProduct has
 * a choice, the combo can be added to _cart, either merging with a line that has the same product
 * and choice signature or creating a new line whose selections are kept in _callCenterComboLines.
 * Line notes are kept both in _callCenterLineNotes and in CallCenterLineNoteContext, keyed by
 * product id. Transfer turns the cart, with its combo selections, into a request and, on success,
 * clears the cart, notes and customer state.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Text.Json;
using System.Windows.Input;
using System;
using BelreVia.Core.Entities;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.Contracts.Api;
using BelreVia.Desktop.Converters;
using System.Net.Http.Headers;

namespace BelreVia.Desktop.Views;

public partial class CallCenterWindow : Window
{
    /// <summary>
    /// Builds one card for an option of a group; selection state is read when the card is built, so
    /// cards must be rebuilt after the selection changes.
    /// </summary>
    private Button CreateCallCenterComboOptionCard(ComboGroup group, ComboOption option)
    {
        // The card counts as selected only if the group already has a stored choice whose Id
        // matches this option's Id, ignoring case; a group with no choice yet gives false.
        bool isSelected = _activeCallCenterComboSelections.TryGetValue(group.ExternalId, out ComboOption? selectedOption)
            && string.Equals(selectedOption.Id, option.Id, StringComparison.OrdinalIgnoreCase);

        // Selected cards get the Purple brush at thickness 3, others the Border brush at thickness
        // 1.
        Border card = new()
        {
            Width = 190,
            Height = 228,
            Margin = new Thickness(0, 0, 18, 18),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(4),
            BorderBrush = isSelected ? FindBrush("Purple") : FindBrush("Border"),
            BorderThickness = new Thickness(isSelected ? 3 : 1)
        };

        Grid cardContent = new();
        // The rows are fixed at 126 for the image, 96 for the name and 6 for the strip, and they
        // sum to 228, the card's Height.
        cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(126) });
        cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });
        cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });

        Border imageFrame = new()
        {
            Height = 126,
            Background = new SolidColorBrush(Color.FromRgb(247, 247, 247)),
            ClipToBounds = true
        };
        // The converter result is cast with as, so a result that is not an ImageSource leaves
        // Source null and only the grey frame shows.
        imageFrame.Child = new Image
        {
            Source = _callCenterImageConverter.Convert(option.ImageUrl, typeof(ImageSource), null!, System.Globalization.CultureInfo.CurrentCulture) as ImageSource,
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetRow(imageFrame, 0);
        cardContent.Children.Add(imageFrame);

        // The badge and the price chip both sit in row 0 over the image; the badge's Z-index of 3
        // keeps it above the chip's 2.
        if (isSelected)
        {
            Border selectedBadge = new()
            {
                Height = 24,
                Margin = new Thickness(8),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(9, 0, 9, 0),
                Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "SELECTED",
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            Grid.SetRow(selectedBadge, 0);
            Panel.SetZIndex(selectedBadge, 3);
            cardContent.Children.Add(selectedBadge);
        }

        // The chip reads "Included" only when ExtraPrice is exactly 0; otherwise it is formatted
        // with N2, so an ExtraPrice of 12.5 shows "+ EGP 12.50".
        Border priceChip = new()
        {
            MinWidth = 74,
            Height = 28,
            Margin = new Thickness(8),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 0, 10, 0),
            Background = FindBrush("Purple"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = option.ExtraPrice == 0 ? "Included" : $"+ EGP {option.ExtraPrice:N2}",
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        Grid.SetRow(priceChip, 0);
        Panel.SetZIndex(priceChip, 2);
        cardContent.Children.Add(priceChip);

        // The name wraps, but MaxHeight 72 and ClipToBounds cut off long names rather than growing
        // the 96-high row.
        Border nameFrame = new()
        {
            Margin = new Thickness(10, 8, 10, 6),
            ClipToBounds = true,
            Child = new TextBlock
            {
                Text = option.ProductName,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxHeight = 72
            }
        };
        Grid.SetRow(nameFrame, 1);
        cardContent.Children.Add(nameFrame);

        // The strip in the 6-high bottom row is added to every card, selected or not.
        Border selectedFooter = new() { Background = FindBrush("Purple") };
        Grid.SetRow(selectedFooter, 2);
        cardContent.Children.Add(selectedFooter);

        card.Child = cardContent;

        // The card is wrapped in a transparent, borderless Button whose Tag carries the group and
        // option, so the click handler needs no lookup.
        Button button = new()
        {
            Content = card,
            Tag = new CallCenterComboOptionTag(group, option),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        button.Click += CallCenterComboOption_Click;
        return button;
    }

    private void CallCenterComboOption_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button carrying a CallCenterComboOptionTag are
        // ignored.
        if (sender is not Button { Tag: CallCenterComboOptionTag tag })
        {
            return;
        }

        // Storing by group ExternalId replaces any earlier choice, so each group holds at most one
        // option; clicking the already chosen option changes nothing.
        _activeCallCenterComboSelections[tag.Group.ExternalId] = tag.Option;
        // Re-rendering rebuilds the cards so that borders and badges follow the new choice.
        RenderCallCenterComboChooser();
        // The products view scrolls to its end only once the combo has become addable.
        if (CallCenterCanAddActiveCombo())
        {
            CatalogProductsScroll.ScrollToEnd();
        }
    }

    /// <summary>
    /// Returns false with no active product. Groups are matched to the product by
    /// ParentProductExternalId, ignoring case, and optional groups always pass, so a product with
    /// no matching groups counts as addable.
    /// </summary>
    private bool CallCenterCanAddActiveCombo()
    {
        if (_activeCallCenterComboProduct is null)
        {
            return false;
        }
        IEnumerable<ComboGroup> groups = _callCenterComboGroups.Where(group => string.Equals(group.ParentProductExternalId, _activeCallCenterComboProduct.ExternalId, StringComparison.OrdinalIgnoreCase));
        return groups.All(group => !group.IsRequired || _activeCallCenterComboSelections.ContainsKey(group.ExternalId));
    }

    /// <summary>
    /// Adds the base price to the extras of every stored selection; for example, a price of 100
    /// with choices costing 0 and 15 gives 115. With no active product the base is 0.
    /// </summary>
    private decimal CallCenterActiveComboTotal()
    {
        return (_activeCallCenterComboProduct?.Price ?? 0m) + _activeCallCenterComboSelections.Values.Sum(option => option.ExtraPrice);
    }

    private void AddCallCenterCombo_Click(object sender, RoutedEventArgs e)
    {
        if (_activeCallCenterComboProduct is null || !CallCenterCanAddActiveCombo())
        {
            return;
        }

        Product product = _activeCallCenterComboProduct;
        // Sorting by Sequence keeps the selection order, and so the signature, the same however
        // the choices were clicked.
        List<ComboGroup> groups = _callCenterComboGroups
            .Where(group => string.Equals(group.ParentProductExternalId, product.ExternalId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(group => group.Sequence)
            .ToList();
        // CallCenterCanAddActiveCombo above only checks required groups, so an optional group
        // left without a choice is skipped.
        List<CallCenterComboCartSelection> selections = groups.Where(group => _activeCallCenterComboSelections.ContainsKey(group.ExternalId)).Select(group =>
        {
            ComboOption option = _activeCallCenterComboSelections[group.ExternalId];
            return new CallCenterComboCartSelection(group.ExternalId, group.Name, option.Id, option.ProductExternalId, option.ProductName, option.ExtraPrice);
        }).ToList();
        // The signature joins group and option ids, for example "g1:o3|g2:o7", and identifies this
        // exact set of choices.
        string signature = string.Join("|", selections.Select(selection => $"{selection.GroupExternalId}:{selection.ComboItemId}"));
        // With no match, FirstOrDefault yields a default pair whose Key is null, which sends the
        // code to the new-line branch.
        CallCenterCartLine? existing = _callCenterComboLines
            .FirstOrDefault(pair => string.Equals(pair.Key.ProductId, product.ExternalId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pair.Value.Signature, signature, StringComparison.OrdinalIgnoreCase))
            .Key;
        if (existing is not null)
        {
            // A matching line only gains quantity; its unit price stays as stored when it was
            // first added.
            existing.Qty += 1;
            RefreshCartList();
        }
        else
        {
            // The new line's name is the product name, a line break, and the chosen product names
            // joined by " · ".
            string description = string.Join(" · ", selections.Select(selection => selection.ProductName));
            CallCenterCartLine line = new(
                product.ExternalId,
                product.Name + "\n" + description,
                CallCenterActiveComboTotal(),
                1);
            // The line instance itself is the key in _callCenterComboLines, so its selections stay
            // tied to that object.
            _cart.Add(line);
            _callCenterComboLines[line] = new CallCenterComboCartMetadata(signature, selections);
        }

        UpdateCartTotal();
        StatusText.Text = $"Added combo {product.Name}.";
        // After adding, the chooser state is reset and the catalog returns to the product list.
        _activeCallCenterComboProduct = null;
        _activeCallCenterComboSelections.Clear();
        ProductSearchTextBox.IsEnabled = true;
        ShowCatalogProducts();
    }

    /// <summary>
    /// Returns true only when a chooser was open and has been closed; CatalogBack_Click uses this
    /// to stop there instead of leaving the category.
    /// </summary>
    private bool CancelCallCenterComboChooser()
    {
        if (_activeCallCenterComboProduct is null)
        {
            return false;
        }
        _activeCallCenterComboProduct = null;
        _activeCallCenterComboSelections.Clear();
        ProductSearchTextBox.IsEnabled = true;
        ShowCatalogProducts();
        return true;
    }

    /// <summary>
    /// A note stored for this line takes priority; otherwise the note saved in
    /// CallCenterLineNoteContext for the product id is used.
    /// </summary>
    private string GetCallCenterLineNote(CallCenterCartLine line)
    {
        return _callCenterLineNotes.TryGetValue(line, out string? note)
            ? note
            : CallCenterLineNoteContext.Get(line.ProductId);
    }

    /// <summary>
    /// The note is trimmed first. A blank note removes the line's entry but is still written to the
    /// context as an empty string, clearing the product-level note as well.
    /// </summary>
    private void SetCallCenterLineNote(CallCenterCartLine line, string? note)
    {
        note = (note ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(note))
        {
            _callCenterLineNotes.Remove(line);
        }
        else
        {
            _callCenterLineNotes[line] = note;
        }
        CallCenterLineNoteContext.Set(line.ProductId, note);
    }

    /// <summary>
    /// Since the context note is keyed by product id, forgetting one line also clears the context
    /// note for every other line of the same product.
    /// </summary>
    private void ForgetCallCenterCartLine(CallCenterCartLine line)
    {
        _callCenterComboLines.Remove(line);
        _callCenterLineNotes.Remove(line);
        CallCenterLineNoteContext.Set(line.ProductId, string.Empty);
    }

    /// <summary>
    /// Plain product lines get null selections; combo lines send group, option and product ids for
    /// each stored choice.
    /// </summary>
    private IReadOnlyList<CallCenterTransferLineRequest> BuildCallCenterTransferLines()
    {
        return _cart.Select(line =>
        {
            IReadOnlyList<CallCenterTransferComboSelectionRequest>? selections = _callCenterComboLines.TryGetValue(line, out CallCenterComboCartMetadata? metadata)
                ? metadata.Selections.Select(selection => new CallCenterTransferComboSelectionRequest(selection.GroupExternalId, selection.ComboItemId, selection.ProductId)).ToList()
                : null;
            return new CallCenterTransferLineRequest(line.ProductId, line.Qty, GetCallCenterLineNote(line), selections);
        }).ToList();
    }

    private async void TransferComboAware_Click(object sender, RoutedEventArgs e)
    {
        if (_callCenterClient is null) return;
        if (_selectedCustomer is null) { StatusText.Text = "Select or create a customer first."; return; }
        // The checks run in order, so only the first missing item (customer, branch, then cart) is
        // reported.
        if (BranchComboBox.SelectedItem is not CallCenterBranchDto branch) { StatusText.Text = "Select an open target branch."; return; }
        if (_cart.Count == 0) { StatusText.Text = "Add at least one product."; return; }

        string mode = GetFulfillmentMode();
        // A zone is sent only in delivery mode, and an empty string is sent when no zone is
        // chosen.
        string zoneId = mode == "delivery" ? (DeliveryZoneComboBox.SelectedItem as CallCenterDeliveryZoneDto)?.Id ?? string.Empty : string.Empty;
        // Delivery passes if either a saved address is selected or the customer record has address
        // text.
        if (mode == "delivery" && _selectedAddress is null && string.IsNullOrWhiteSpace(_selectedCustomer.Address)) { StatusText.Text = "Delivery requires a customer address. Select or create an address first."; return; }

        // As in Transfer_Click, the button stays disabled until this transfer returns.
        UIElement? transferButton = sender as UIElement;
        if (transferButton is not null) transferButton.IsEnabled = false;
        try
        {
            StatusText.Text = "Transferring order to branch...";
            IReadOnlyList<CallCenterTransferLineRequest> lines = BuildCallCenterTransferLines();
            CallCenterTransferRequest request = new(_selectedCustomer.PartnerId, mode, branch.Id, zoneId, _selectedAddress?.Id ?? string.Empty, OrderNoteTextBox.Text.Trim(), lines);
            CallCenterTransferResponse result = await _callCenterClient.TransferAsync(request, _accessToken);
            StatusText.Text = result.Message;
            // Each line's context note is cleared by product id before the collections themselves
            // are emptied.
            foreach (CallCenterCartLine line in _cart.ToList())
            {
                ForgetCallCenterCartLine(line);
            }
            _cart.Clear();
            _callCenterComboLines.Clear();
            _callCenterLineNotes.Clear();
            UpdateCartTotal();
            OrderNoteTextBox.Clear();
            _selectedCustomer = null;
            _selectedAddress = null;
            SelectedCustomerText.Text = "No customer selected";
            if (_customerAddressComboBox is not null)
            {
                _customerAddressComboBox.ItemsSource = null;
                _customerAddressComboBox.IsEnabled = false;
            }
            CustomerResultsList.ItemsSource = null;
            CustomerSearchTextBox.Clear();
            // The recent-orders list is reloaded only after the form has been reset for the next
            // call.
            await RefreshRecentOrdersAsync();
        }
        catch (Exception exception)
        {
            // Any failure, including one from the recent-orders refresh after the cart was already
            // cleared, is shown both in the status text and in a message box.
            StatusText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "Call Center Transfer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The button is re-enabled whether the transfer succeeded or failed.
            if (transferButton is not null) transferButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Combo runtime data is loaded before categories are shown, and categories are drawn only if
    /// any categories or products are loaded.
    /// </summary>
    private async void CatalogBootstrap_SelectionChanged(object sender, SelectionChangedEventArgs e) { await EnsureCallCenterComboRuntimeAsync(); if (_categories.Count > 0 || _products.Count > 0) { ShowCatalogCategories(); } }
    private void CatalogSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns early while the named controls are not yet assigned.
        if (ProductSearchTextBox is null || CatalogCategoriesPanel is null)
        {
            return;
        }
        // Search changes are ignored while a combo chooser is open.
        if (_activeCallCenterComboProduct is not null)
        {
            return;
        }

        // Empty text returns to the category list, or to the current category if one is set; any
        // text clears the category and lists search results.
        if (string.IsNullOrWhiteSpace(ProductSearchTextBox.Text))
        {
            if (string.IsNullOrWhiteSpace(_catalogCategoryId)) ShowCatalogCategories(); else ShowCatalogProducts();
        }
        else { _catalogCategoryId = string.Empty; _catalogCategoryName = "Search Results"; ShowCatalogProducts(); }
    }
    /// <summary>
    /// Back first closes an open combo chooser; only when none is open does it clear the category
    /// and search and show the categories.
    /// </summary>
    private void CatalogBack_Click(object sender, RoutedEventArgs e) { if (CancelCallCenterComboChooser()) { return; } _catalogCategoryId = string.Empty; _catalogCategoryName = string.Empty; ProductSearchTextBox.Clear(); ShowCatalogCategories(); }
    private void ShowCatalogCategories()
    {
        if (CatalogCategoriesPanel is null || CatalogProductsPanel is null)
        {
            return;
        }
        // Showing categories also drops any combo in progress and re-enables search.
        _activeCallCenterComboProduct = null;
        _activeCallCenterComboSelections.Clear();
        ProductSearchTextBox.IsEnabled = true;
        CatalogCategoriesPanel.Children.Clear();
        CatalogProductsPanel.Children.Clear();
        CatalogCategoriesScroll.Visibility = Visibility.Visible;
        CatalogProductsScroll.Visibility = Visibility.Collapsed;
        CatalogBackButton.Visibility = Visibility.Collapsed;
        CatalogTitleText.Text = string.Empty;
        // A category is listed only if it has at least one available product whose category id
        // matches, ignoring case; categories are sorted by name, and the count shown on each card
        // comes from this filtered list.
        List<Product> availableProducts = _products.Where(product => product.IsAvailable).ToList();
        foreach (Category category in _categories.OrderBy(category => category.Name))
        {
            int productCount = availableProducts.Count(product => string.Equals(product.CategoryExternalId, category.ExternalId, StringComparison.OrdinalIgnoreCase));
            if (productCount <= 0)
            {
                continue;
            }

            CatalogCategoriesPanel.Children.Add(CreateCategoryCard(category, productCount));
        }
    }
}
