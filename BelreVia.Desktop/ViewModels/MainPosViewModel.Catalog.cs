/*
 * Loads the point-of-sale catalog from a cached dashboard snapshot and drives the product screen
 * that is built from it. The screen switches between a category grid, a product list, search
 * results and a combo chooser. LoadOdooCatalogFromCacheAsync fills the Categories, Products and
 * PaymentMethods collections and the combo-group lookup that later calls read. Selection, search
 * and combo methods then refill VisibleProducts and toggle the mode flags. Adding items goes
 * through TryReserveProductStock and ReleaseProductStock, which adjust each tile's
 * AvailableStockQty, so displayed stock tracks what the open order already holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BelreVia.Desktop.Common;
using BelreVia.Desktop.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Sync;
using BelreVia.Application.UseCases.Dashboard;
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds all catalog state from the local snapshot instead of the network. Any exception is
    /// caught, marks the API status Offline and reports the message in LocalDraftStatus, leaving
    /// the collections as they were at the point of failure.
    /// </summary>
    private async Task LoadOdooCatalogFromCacheAsync()
    {
        try
        {
            var useCase = App.Services.GetRequiredService<LoadDashboardUseCase>();
            var snapshot = await useCase.ExecuteAsync();

            // ToDictionary throws on a duplicate category ExternalId, which lands in the catch
            // below and fails the whole load.
            var categoryByExternalId = snapshot.Categories
                .ToDictionary(x => x.ExternalId, x => x.Name);

            var availableProducts = snapshot.Products
                .Where(x => x.IsAvailable)
                .ToList();
            // When the snapshot has no branch, both stock flags default to true, so badges show
            // and out-of-stock sales are blocked.
            _showAvailableStockOnItems = snapshot.Branch?.ShowAvailableStockOnItems ?? true;
            _blockSaleWhenOutOfStock = snapshot.Branch?.BlockSaleWhenOutOfStock ?? true;

            // Every collection is cleared before refilling, so a reload replaces the catalog
            // instead of appending to it.
            Categories.Clear();
            Products.Clear();
            VisibleProducts.Clear();
            ActiveComboGroups.Clear();
            _comboGroupsByParentProductId.Clear();
            PaymentMethods.Clear();

            // Groups with no parent id are dropped. Keys compare case-insensitively, and each list
            // is pre-sorted by Sequence, then Name.
            foreach (var group in snapshot.ComboGroups
                .Where(group => !string.IsNullOrWhiteSpace(group.ParentProductExternalId))
                .GroupBy(group => group.ParentProductExternalId, StringComparer.OrdinalIgnoreCase))
            {
                _comboGroupsByParentProductId[group.Key] = group
                    .OrderBy(item => item.Sequence)
                    .ThenBy(item => item.Name)
                    .ToList();
            }

            foreach (var category in snapshot.Categories.OrderBy(x => x.Name))
            {
                // Counts only available products whose category id matches exactly, so the tile
                // count equals what SelectCategory will show.
                var productCount = availableProducts.Count(x => x.CategoryExternalId == category.ExternalId);

                Categories.Add(new PosCategoryTile
                {
                    Name = category.Name,
                    ProductCount = productCount,
                    ImageUrl = category.ImageUrl ?? string.Empty
                });
            }

            // Products with a blank category id, or one not in the snapshot's categories, are
            // collected under one synthetic tile.
            var uncategorizedProducts = availableProducts
                .Where(x => string.IsNullOrWhiteSpace(x.CategoryExternalId)
                         || !categoryByExternalId.ContainsKey(x.CategoryExternalId))
                .ToList();

            // The synthetic tile is appended after the name-sorted categories and only appears
            // when it would hold at least one product.
            if (uncategorizedProducts.Count > 0)
            {
                Categories.Add(new PosCategoryTile
                {
                    Name = "UNCATEGORIZED",
                    ProductCount = uncategorizedProducts.Count,
                    ImageUrl = string.Empty
                });
            }

            foreach (var product in availableProducts.OrderBy(x => x.Name))
            {
                // A null category id becomes an empty key, which misses the dictionary and falls
                // to UNCATEGORIZED, matching the tile built above.
                var categoryName = categoryByExternalId.TryGetValue(product.CategoryExternalId ?? string.Empty, out var resolvedCategoryName)
                    ? resolvedCategoryName
                    : "UNCATEGORIZED";

                var tile = new PosProductTile
                {
                    Id = product.ExternalId,
                    CategoryId = product.CategoryExternalId,
                    CategoryName = categoryName,
                    Name = product.Name,
                    Price = product.Price,
                    TaxRatePercent = product.TaxRatePercent,
                    TaxIds = product.TaxIds,
                    TaxNames = product.TaxNames,
                    PriceIncludesTax = product.PriceIncludesTax,
                    StockControlEnabled = product.StockControlEnabled,
                    StockLocationId = product.StockLocationId,
                    StockLocationName = product.StockLocationName,
                    StockVoidPolicy = product.StockVoidPolicy,
                    StockVoidPolicySource = product.StockVoidPolicySource,
                    RequireVoidReason = product.RequireVoidReason,
                    RequireManagerForVoidRestock = product.RequireManagerForVoidRestock,
                    StockVoidRestockGraceMinutes = product.StockVoidRestockGraceMinutes,
                    IsComboParent = product.IsComboParent,
                    ComboGroupExternalIds = product.ComboGroupExternalIds,
                    ShowStockBadge = ShouldShowStockBadge(product.StockControlEnabled),
                    ImageUrl = product.ImageUrl ?? string.Empty
                };
                // Seeds the tile's stock from the snapshot. ApplyCurrentOrderReservationsToCatalog
                // later derives AvailableStockQty from BaseAvailableStockQty.
                tile.ResetBaseStock(product.AvailableStockQty);
                Products.Add(tile);
            }

            foreach (var method in snapshot.PaymentMethods)
            {
                PaymentMethods.Add(method);
            }

            // The current selection is kept if it matches any method by Code or by Id, ignoring
            // case. Otherwise it falls back to the first method's Code. An empty method list
            // leaves the selection untouched.
            if (PaymentMethods.Count > 0
                && !PaymentMethods.Any(x =>
                    string.Equals(x.Code, SelectedPaymentMethodCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Id, SelectedPaymentMethodCode, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedPaymentMethodCode = PaymentMethods[0].Code;
            }

            // A fresh order number is reserved and the draft saved only when the order has no
            // lines and its number is blank or equals the literal compared here.
            if (!OrderLines.Any() && (CurrentOrderNumber == "8" || string.IsNullOrWhiteSpace(CurrentOrderNumber)))
            {
                ReserveNextOrderNumber();
                SaveCurrentDraft();
            }

            // The view is reset before reservations are applied, so existing draft lines reduce
            // the stock shown on the freshly built tiles.
            BackToCategories();
            ApplyCurrentOrderReservationsToCatalog();
            // Loaded means at least one available product. An empty catalog is reported as Offline
            // below even though the snapshot was read.
            _isCatalogLoaded = Products.Count > 0;

            var username = snapshot.Session?.Username ?? "unknown";
            var workstationCode = _deviceOptions?.Code ?? "unknown";
            CurrentUsername = username;
            WorkstationCode = workstationCode;
            WorkstationName = _deviceOptions?.WorkstationName ?? "unknown";
            // Prefers the POS config code, then the branch name, then "unknown".
            PosName = string.IsNullOrWhiteSpace(snapshot.Branch?.PosConfigCode)
                ? snapshot.Branch?.BranchName ?? "unknown"
                : snapshot.Branch!.PosConfigCode;
            // A positive session id is appended to the name, e.g. name "Morning" and id 42 give
            // "Morning (42)".
            SessionName = snapshot.Branch?.SessionId is > 0
                ? $"{snapshot.Branch.SessionName} ({snapshot.Branch.SessionId})"
                : snapshot.Branch?.SessionName ?? "unknown";
            BusinessDate = snapshot.Branch?.BusinessDate ?? "unavailable";
            ProductsLoadedCount = Products.Count;
            ApiConnectionStatus = _isCatalogLoaded ? "Online" : "Offline";
            UpdateSyncStatusCounts(null);

            var businessDateText = string.IsNullOrWhiteSpace(snapshot.Branch?.BusinessDate)
                ? "Business Date: unavailable"
                : $"Business Date: {snapshot.Branch.BusinessDate}";
            var message = $"Logged in: {username} | Workstation: {workstationCode} | {businessDateText} | Products loaded: {Products.Count}";

            LocalDraftStatus = message;
            System.Diagnostics.Debug.WriteLine($"BelreVia: {message}");
        }
        catch (Exception ex)
        {
            ApiConnectionStatus = "Offline";
            LocalDraftStatus = $"Catalog load failed: {ex.Message}";
            System.Diagnostics.Debug.WriteLine($"BelreVia catalog load failed: {ex}");
        }
    }

    /// <summary>
    /// Shows the products of a tapped category tile. Matching is by category name, so the
    /// UNCATEGORIZED tile picks up the products that were given that name during load.
    /// </summary>
    private void SelectCategory(object? parameter)
    {
        if (parameter is not PosCategoryTile category)
            return;

        // Any active search is dropped first. The backing field is written directly and the change
        // raised by hand, so the SearchText setter does not run.
        if (IsSearchMode || !string.IsNullOrWhiteSpace(SearchText))
        {
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            IsSearchMode = false;
        }

        SelectedCategoryName = category.Name;

        VisibleProducts.Clear();

        foreach (var product in Products.Where(p => p.CategoryName == category.Name))
        {
            VisibleProducts.Add(product);
        }

        IsCategoryMode = false;
    }

    /// <summary>
    /// Filters products by the current search text. The scope depends on the view that was showing
    /// when the search began.
    /// </summary>
    private void ApplySearch()
    {
        var text = SearchText.Trim();

        if (string.IsNullOrWhiteSpace(text))
        {
            RestoreCatalogAfterSearch();
            return;
        }

        // The pre-search view is captured only on entering search mode, so later keystrokes keep
        // the original context rather than the search view itself.
        if (!IsSearchMode)
        {
            _previousCategoryNameBeforeSearch = SelectedCategoryName;
            _wasCategoryModeBeforeSearch = IsCategoryMode;
        }

        IsSearchMode = true;
        IsCategoryMode = false;

        // From the category grid the search covers all products; from a product list it stays
        // inside that category, e.g. "cola" typed in Drinks shows "SEARCH IN Drinks".
        SelectedCategoryName = _wasCategoryModeBeforeSearch
            ? "SEARCH RESULTS"
            : $"SEARCH IN {_previousCategoryNameBeforeSearch}";

        VisibleProducts.Clear();

        IEnumerable<PosProductTile> source = Products;

        if (!_wasCategoryModeBeforeSearch)
        {
            source = source.Where(p => p.CategoryName == _previousCategoryNameBeforeSearch);
        }

        // A product matches when its name, category name or id contains the text, ignoring case.
        var results = source.Where(p =>
                p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || p.CategoryName.Contains(text, StringComparison.OrdinalIgnoreCase)
                || p.Id.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var product in results)
        {
            VisibleProducts.Add(product);
        }
    }

    /// <summary>
    /// Does nothing when there is neither search text nor search mode. Otherwise it empties the
    /// text and restores the saved view.
    /// </summary>
    private void ClearSearch()
    {
        if (string.IsNullOrWhiteSpace(SearchText) && !IsSearchMode)
            return;

        // _isClearingSearch is true only for the duration of the SearchText reset.
        _isClearingSearch = true;
        SearchText = string.Empty;
        _isClearingSearch = false;

        RestoreCatalogAfterSearch();
    }

    /// <summary>
    /// Returns to the view saved by ApplySearch, either the category grid or the product list of
    /// the remembered category.
    /// </summary>
    private void RestoreCatalogAfterSearch()
    {
        IsSearchMode = false;
        VisibleProducts.Clear();

        if (_wasCategoryModeBeforeSearch)
        {
            SelectedCategoryName = "CATEGORIES";
            IsCategoryMode = true;
            return;
        }

        SelectedCategoryName = _previousCategoryNameBeforeSearch;

        foreach (var product in Products.Where(p => p.CategoryName == _previousCategoryNameBeforeSearch))
        {
            VisibleProducts.Add(product);
        }

        IsCategoryMode = false;
    }

    /// <summary>
    /// Resets every browsing mode to the category grid, including discarding any half-built combo
    /// selection.
    /// </summary>
    private void BackToCategories()
    {
        _isClearingSearch = true;
        SearchText = string.Empty;
        _isClearingSearch = false;
        IsSearchMode = false;
        _activeComboProduct = null;
        ActiveComboGroups.Clear();
        IsComboChooserMode = false;

        SelectedCategoryName = "CATEGORIES";
        VisibleProducts.Clear();
        IsCategoryMode = true;
    }

    private bool ShouldShowStockBadge(bool productStockControlEnabled)
        => productStockControlEnabled && _showAvailableStockOnItems;

    private bool IsStockControlled(PosProductTile product)
        => product.StockControlEnabled;

    /// <summary>
    /// Recomputes displayed stock for every tile from its base quantity and the current order
    /// lines, and refreshes badge visibility from the current branch setting.
    /// </summary>
    private void ApplyCurrentOrderReservationsToCatalog()
    {
        foreach (var product in Products)
        {
            product.ShowStockBadge = ShouldShowStockBadge(product.StockControlEnabled);
            // Tiles without stock control show their base quantity unchanged, whatever the order
            // holds.
            if (!IsStockControlled(product))
            {
                product.AvailableStockQty = product.BaseAvailableStockQty;
                continue;
            }

            // Sums every line for this product id, combo lines included, e.g. base 10 with lines
            // of 3 and 2 shows 5.
            var orderedQty = OrderLines.Where(line => line.ProductId == product.Id).Sum(line => line.Quantity);
            product.AvailableStockQty = product.BaseAvailableStockQty - orderedQty;
        }
    }

    /// <summary>
    /// Takes quantity off the tile's displayed stock and returns false only when the sale must be
    /// refused. Non-controlled products and non-positive quantities always succeed without changing
    /// anything.
    /// </summary>
    private bool TryReserveProductStock(PosProductTile product, int quantity)
    {
        if (!IsStockControlled(product) || quantity <= 0)
            return true;

        // When blocking is off, the subtraction still runs and stock may go negative. When
        // blocking is on, 0 available gives the out-of-stock message, and 0.5 available for a
        // request of 1 gives "Only 0.5 available".
        if (_blockSaleWhenOutOfStock && product.AvailableStockQty < quantity)
        {
            LocalDraftStatus = product.AvailableStockQty <= 0
                ? "Item is out of stock for this workstation."
                : $"Only {product.AvailableStockQty:0.####} available for this workstation.";
            return false;
        }

        product.AvailableStockQty -= quantity;
        return true;
    }

    /// <summary>
    /// Undoes a reservation by product id. Unknown ids, non-controlled products and non-positive
    /// quantities are ignored.
    /// </summary>
    private void ReleaseProductStock(string productId, int quantity)
    {
        if (quantity <= 0)
            return;

        var product = Products.FirstOrDefault(x => x.Id == productId);
        if (product is null || !IsStockControlled(product))
            return;

        product.AvailableStockQty += quantity;
    }

    private PosProductTile? FindProductForLine(ActiveOrderLine line)
        => Products.FirstOrDefault(x => x.Id == line.ProductId);

    /// <summary>
    /// Adds one unit of a plain product, or opens the chooser for a combo parent without reserving
    /// stock.
    /// </summary>
    private void AddProduct(object? parameter)
    {
        if (!CanEditOrderLines)
        {
            LocalDraftStatus = "Order is locked for editing";
            return;
        }

        if (parameter is not PosProductTile product)
            return;

        if (product.IsComboParent)
        {
            OpenComboChooser(product);
            return;
        }

        // Stock is reserved before the order-state check, so a refused state must hand the unit
        // back, which the next block does.
        if (!TryReserveProductStock(product, 1))
            return;

        if (OrderState is "SyncPending" or "Cancelled" or "Voided")
        {
            ReleaseProductStock(product.Id, 1);
            LocalDraftStatus = "Cannot edit this order state";
            return;
        }

        // An order with no lines that is in any other allowed state becomes Active on its first
        // item.
        if (OrderState != "Active" && !OrderLines.Any())
        {
            OrderState = "Active";
        }

        // A repeat tap increments the first line with the same product id rather than adding a new
        // line.
        var existingLine = OrderLines.FirstOrDefault(x => x.ProductId == product.Id);

        if (existingLine is not null)
        {
            existingLine.Quantity += 1;
        }
        else
        {
            OrderLines.Add(new ActiveOrderLine
            {
                ProductId = product.Id,
                CategoryId = product.CategoryId,
                CategoryName = product.CategoryName,
                Quantity = 1,
                ProductName = product.Name,
                UnitPrice = product.Price,
                TaxRatePercent = product.TaxRatePercent,
                TaxIds = product.TaxIds,
                TaxNames = product.TaxNames,
                PriceIncludesTax = product.PriceIncludesTax
            });
        }

        // Totals are recalculated before the draft is saved, so the saved draft holds the updated
        // amounts.
        RecalculateTotals();
        SaveCurrentDraft();
        LocalDraftStatus = $"Added {product.Name} from Odoo catalog";
    }

    /// <summary>
    /// Builds the chooser from the groups cached at load for this product id. Unavailable options
    /// are dropped, and groups left with no options are skipped.
    /// </summary>
    private void OpenComboChooser(PosProductTile product)
    {
        if (!_comboGroupsByParentProductId.TryGetValue(product.Id, out var groups) || groups.Count == 0)
        {
            LocalDraftStatus = $"Combo {product.Name} has no available choices.";
            return;
        }

        _activeComboProduct = product;
        ActiveComboGroups.Clear();

        foreach (var group in groups.OrderBy(group => group.Sequence).ThenBy(group => group.Name))
        {
            var choiceGroup = new ComboChoiceGroup
            {
                ExternalId = group.ExternalId,
                Name = group.Name,
                Sequence = group.Sequence,
                IsRequired = group.IsRequired,
                MinSelections = group.MinSelections,
                MaxSelections = group.MaxSelections
            };

            // Each group's selection changes re-raise the combo totals and the add command's
            // can-execute state.
            choiceGroup.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ComboChoiceGroup.SelectedOption) or nameof(ComboChoiceGroup.HasSelection))
                    OnComboSelectionChanged();
            };

            foreach (var option in group.Options
                .Where(option => option.IsAvailable)
                .OrderBy(option => option.Sequence)
                .ThenBy(option => option.ProductName))
            {
                choiceGroup.Options.Add(new ComboChoiceOption
                {
                    Id = option.Id,
                    ExternalId = option.ExternalId,
                    ComboGroupExternalId = option.ComboGroupExternalId,
                    ProductExternalId = option.ProductExternalId,
                    ProductName = option.ProductName,
                    ImageUrl = option.ImageUrl ?? string.Empty,
                    ProductPrice = option.ProductPrice,
                    ExtraPrice = option.ExtraPrice,
                    Sequence = option.Sequence
                });
            }

            if (choiceGroup.Options.Count > 0)
                ActiveComboGroups.Add(choiceGroup);
        }

        // If every group ended up empty, the chooser state is undone and the screen is not
        // switched.
        if (ActiveComboGroups.Count == 0)
        {
            _activeComboProduct = null;
            LocalDraftStatus = $"Combo {product.Name} has no available choices.";
            return;
        }

        IsCategoryMode = false;
        IsComboChooserMode = true;
        SelectedCategoryName = product.Name;

        // Raised once on opening so the total and the add button reflect the empty selection.
        OnComboSelectionChanged();
        LocalDraftStatus = $"Choose options for {product.Name}.";
    }

    /// <summary>
    /// Sets the tapped option on its group, found by group external id ignoring case. An option
    /// whose group is not active is ignored.
    /// </summary>
    private void SelectComboOption(object? parameter)
    {
        if (parameter is not ComboChoiceOption option)
            return;

        var group = ActiveComboGroups.FirstOrDefault(item =>
            string.Equals(item.ExternalId, option.ComboGroupExternalId, StringComparison.OrdinalIgnoreCase));

        if (group is null)
            return;

        group.SelectedOption = option;
    }

    private void CancelComboChooser()
    {
        _activeComboProduct = null;
        ActiveComboGroups.Clear();
        IsComboChooserMode = false;
        RestoreCatalogAfterComboChooser();
        LocalDraftStatus = "Combo selection cancelled.";
    }

    /// <summary>
    /// Adds one unit of the active combo with its selected options, after the same stock and
    /// order-state checks as AddProduct.
    /// </summary>
    private void AddActiveComboToOrder()
    {
        if (_activeComboProduct is null || !CanAddActiveCombo)
        {
            LocalDraftStatus = "Select one option from every combo group.";
            return;
        }

        var product = _activeComboProduct;

        if (!TryReserveProductStock(product, 1))
            return;

        if (OrderState is "SyncPending" or "Cancelled" or "Voided")
        {
            ReleaseProductStock(product.Id, 1);
            LocalDraftStatus = "Cannot edit this order state";
            return;
        }

        if (OrderState != "Active" && !OrderLines.Any())
            OrderState = "Active";

        var selections = ActiveComboGroups
            .Where(group => group.SelectedOption is not null)
            .Select(group => group.SelectedOption!.ToOrderSelection(group))
            .OrderBy(selection => selection.Sequence)
            .ToList();

        // Each option's extra price is added to the parent price, e.g. 100 with extras 15 and 0
        // gives a unit price of 115.
        var unitPrice = product.Price + selections.Sum(selection => selection.ExtraPrice);
        var modifierSummary = BuildComboModifierSummary(selections);
        // Merges only into a combo line for the same product whose selections SameComboSelections
        // accepts. Different choices produce separate lines.
        var existingLine = OrderLines.FirstOrDefault(line => line.IsComboParent
            && string.Equals(line.ProductId, product.Id, StringComparison.OrdinalIgnoreCase)
            && SameComboSelections(line.ComboSelections, selections));

        if (existingLine is not null)
        {
            existingLine.Quantity += 1;
        }
        else
        {
            OrderLines.Add(new ActiveOrderLine
            {
                ProductId = product.Id,
                CategoryId = product.CategoryId,
                CategoryName = product.CategoryName,
                Quantity = 1,
                ProductName = product.Name,
                UnitPrice = unitPrice,
                TaxRatePercent = product.TaxRatePercent,
                TaxIds = product.TaxIds,
                TaxNames = product.TaxNames,
                PriceIncludesTax = product.PriceIncludesTax,
                IsComboParent = true,
                ComboSelections = selections,
                ModifierSummary = modifierSummary
            });
        }

        // Chooser state is cleared before the view is restored, so RestoreCatalogAfterComboChooser
        // sees combo mode off.
        _activeComboProduct = null;
        ActiveComboGroups.Clear();
        IsComboChooserMode = false;
        RestoreCatalogAfterComboChooser();
        RecalculateTotals();
        SaveCurrentDraft();
        LocalDraftStatus = $"Added combo {product.Name}.";
    }

    /// <summary>
    /// Returns to a product list when search text, search mode or visible products remain.
    /// Otherwise it shows the category grid.
    /// </summary>
    private void RestoreCatalogAfterComboChooser()
    {
        if (IsSearchMode || !string.IsNullOrWhiteSpace(SearchText))
        {
            IsCategoryMode = false;
        }
        else if (VisibleProducts.Count > 0)
        {
            IsCategoryMode = false;
        }
        else
        {
            SelectedCategoryName = "CATEGORIES";
            IsCategoryMode = true;
        }
    }

    /// <summary>
    /// Raises the derived combo properties and asks the add command to re-evaluate whether it can
    /// run.
    /// </summary>
    private void OnComboSelectionChanged()
    {
        OnPropertyChanged(nameof(ActiveComboTotal));
        OnPropertyChanged(nameof(ActiveComboTotalText));
        OnPropertyChanged(nameof(CanAddActiveCombo));
        (AddComboToOrderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Produces one line per selection, e.g. "- Fries + EGP 5.00" for an extra charge, or "- Cola"
    /// for none.
    /// </summary>
    private static string BuildComboModifierSummary(IReadOnlyList<ComboOrderSelection> selections)
        => string.Join(Environment.NewLine, selections.Select(selection =>
            selection.ExtraPrice > 0m
                ? $"- {selection.ProductName} + EGP {selection.ExtraPrice:N2}"
                : $"- {selection.ProductName}"));

    /// <summary>
    /// Returns an empty string for null or no selections. Otherwise it gives the same priced lines
    /// as the modifier summary.
    /// </summary>
    private static string BuildReceiptComboDetails(IReadOnlyList<ComboOrderSelection>? selections)
        => selections is null || selections.Count == 0
            ? string.Empty
            : BuildComboModifierSummary(selections);

    /// <summary>
    /// Like the receipt details but never shows prices, only "- name" per selection.
    /// </summary>
    private static string BuildKitchenComboDetails(IReadOnlyList<ComboOrderSelection>? selections)
        => selections is null || selections.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, selections.Select(selection => $"- {selection.ProductName}"));
}
