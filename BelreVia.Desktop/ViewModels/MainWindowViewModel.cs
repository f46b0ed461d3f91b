/*
 * Drives a simple point-of-sale screen: a product grid filtered by category, a cart, and a queue
 * of orders stored locally before they are synced. LoadAsync takes a dashboard snapshot, caches
 * its session, branch and products, and rebuilds the categories with a leading "All" entry.
 * Selecting that entry fills Products from the cache. SaveCurrentOrderAsync reserves an order
 * number, turns the cart into a LocalOrder marked SyncPending, hands it to the create use case and
 * empties the cart. Saving and syncing both reload PendingOrders from the local database. Until
 * LoadAsync has run, the session and branch fields of a saved order fall back to empty strings and
 * zero.
 */
using System.Collections.ObjectModel;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.UseCases.Dashboard;
using BelreVia.Application.UseCases.Orders;
using BelreVia.Core.Entities;
using BelreVia.Application.Contracts.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BelreVia.Desktop.ViewModels;

/// <summary>
/// The simple product grid, cart and pending-order queue behind MainWindow.
/// </summary>
public class MainWindowViewModel : BaseViewModel
{
    /// <summary>
    /// These services come from the static App.Services container while the object is being built,
    /// so that container must be ready before this view model is created.
    /// </summary>
    private readonly LoadDashboardUseCase _loadDashboardUseCase = App.Services.GetRequiredService<LoadDashboardUseCase>();
    private readonly CreateLocalOrderUseCase _createLocalOrderUseCase = App.Services.GetRequiredService<CreateLocalOrderUseCase>();
    private readonly SyncQueuedOrdersUseCase _syncQueuedOrdersUseCase = App.Services.GetRequiredService<SyncQueuedOrdersUseCase>();
    private readonly ILocalDatabase _localDatabase = App.Services.GetRequiredService<ILocalDatabase>();
    /// <summary>
    /// Holds the full product list from the last LoadAsync; Products only ever holds the filtered
    /// part of it.
    /// </summary>
    private IReadOnlyList<Product> _allProducts = Array.Empty<Product>();
    /// <summary>
    /// GetService is used rather than GetRequiredService, so when no DeviceOptions are registered
    /// this stays null and orders get an empty WorkstationId.
    /// </summary>
    private readonly DeviceOptions? _deviceOptions = App.Services.GetService<IOptions<DeviceOptions>>()?.Value;
    private UserSession? _session;
    private BranchProfile? _branch;
    private Category? _selectedCategory;
    private string _statusMessage = "Ready";

    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Product> Products { get; } = new();
    public ObservableCollection<CartLineItemViewModel> CartLines { get; } = new();
    public ObservableCollection<LocalOrder> PendingOrders { get; } = new();
    /// <summary>
    /// The chosen string is copied into FulfillmentMode of each saved order exactly as it appears
    /// here.
    /// </summary>
    public IReadOnlyList<string> FulfillmentModes { get; } = new[] { "hall", "takeaway", "delivery", "pickup" };
    public string SelectedFulfillmentMode { get; set; } = "hall";

    /// <summary>
    /// The first entry, "All", has no ExternalId and shows every product.
    /// </summary>
    public Category? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // The filter runs again only when SetProperty reports that the value changed.
            if (SetProperty(ref _selectedCategory, value))
            {
                ApplyCategoryFilter();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public async Task LoadAsync()
    {
        var snapshot = await _loadDashboardUseCase.ExecuteAsync();
        _session = snapshot.Session;
        _branch = snapshot.Branch;
        _allProducts = snapshot.Products;
        // The collection is cleared before it is rebuilt, so calling LoadAsync again does not
        // duplicate categories.
        Categories.Clear();
        Categories.Add(new Category { Name = "All" });
        foreach (var category in snapshot.Categories)
        {
            Categories.Add(category);
        }

        // Assigning the "All" entry fills Products through the setter's filter.
        SelectedCategory = Categories[0];
        await LoadPendingOrdersAsync();
        // The pending count comes from the snapshot, not from the PendingOrders list that was just
        // reloaded.
        StatusMessage = $"{snapshot.Products.Count} products, {snapshot.PendingQueueCount} pending order(s).";
    }

    public void AddProductToCart(Product? product)
    {
        if (product is null)
        {
            return;
        }

        // Lines are matched on the product ExternalId, so adding the same product three times
        // gives one line with Qty 3.
        var line = CartLines.FirstOrDefault(x => x.ProductExternalId == product.ExternalId);
        if (line is null)
        {
            CartLines.Add(new CartLineItemViewModel(product));
        }
        else
        {
            line.Qty += 1;
        }
    }

    public void IncreaseLineQty(CartLineItemViewModel? line)
    {
        if (line is not null)
        {
            line.Qty += 1;
        }
    }

    /// <summary>
    /// A line at quantity one is removed rather than dropped to zero.
    /// </summary>
    public void DecreaseLineQty(CartLineItemViewModel? line)
    {
        if (line is null)
        {
            return;
        }

        // The "<= 1" check also removes a line whose quantity has somehow reached zero or gone
        // negative.
        if (line.Qty <= 1)
        {
            CartLines.Remove(line);
        }
        else
        {
            line.Qty -= 1;
        }
    }

    public void RemoveLine(CartLineItemViewModel? line)
    {
        if (line is not null)
        {
            CartLines.Remove(line);
        }
    }

    public void ClearCart() => CartLines.Clear();

    public async Task SaveCurrentOrderAsync()
    {
        // An empty cart returns before a number is reserved, so no order number is used up.
        if (CartLines.Count == 0)
        {
            StatusMessage = "Cart is empty.";
            return;
        }

        // The number and sequence are reserved first, and the new Guid serves both as the order Id
        // and, through ToEntity, as the order reference on every line.
        var (orderNumber, sequence) = await _localDatabase.ReserveNextOrderNumberAsync();
        var orderId = Guid.NewGuid();
        // The subtotal and the total are both the plain sum of the line totals, so lines totalling
        // 30 and 10 give 40 for each.
        var total = CartLines.Sum(x => x.LineTotal);
        var order = await _createLocalOrderUseCase.ExecuteAsync(new LocalOrder
        {
            Id = orderId,
            LocalOrderNumber = orderNumber,
            SequenceNumber = sequence,
            BranchCode = _session?.BranchCode ?? string.Empty,
            CashierUsername = _session?.Username ?? string.Empty,
            CashierName = _session?.CashierName ?? string.Empty,
            CashierShiftId = _session?.CashierShiftId ?? 0,
            WorkstationId = _deviceOptions?.Code ?? string.Empty,
            BusinessDate = _branch?.BusinessDate ?? string.Empty,
            SessionId = _session?.SessionId ?? 0,
            SessionName = _session?.SessionName ?? string.Empty,
            SessionOpenedAt = _session?.SessionOpenedAt,
            FulfillmentMode = SelectedFulfillmentMode,
            SubtotalAmount = total,
            TotalAmount = total,
            CreatedAtUtc = DateTime.UtcNow,
            SyncState = "SyncPending",
            Lines = CartLines.Select(x => x.ToEntity(orderId)).ToList()
        });

        // The cart is cleared only after the use case returns, so if it throws, the cart keeps its
        // lines.
        CartLines.Clear();
        await LoadPendingOrdersAsync();
        StatusMessage = $"Order {order.LocalOrderNumber} queued.";
    }

    public async Task SyncPendingOrdersAsync()
    {
        // The Succeeded and Failed counts from the result feed the status text after the pending
        // list has been reloaded.
        var result = await _syncQueuedOrdersUseCase.ExecuteAsync();
        await LoadPendingOrdersAsync();
        StatusMessage = $"Sync completed. {result.Succeeded} synced, {result.Failed} failed.";
    }

    private async Task LoadPendingOrdersAsync()
    {
        // The list is rebuilt from the database each time rather than added to.
        PendingOrders.Clear();
        foreach (var order in await _localDatabase.GetPendingOrdersAsync())
        {
            PendingOrders.Add(order);
        }
    }

    private void ApplyCategoryFilter()
    {
        Products.Clear();
        // A selection that is null or has an empty ExternalId (the "All" entry) lets every product
        // through; otherwise CategoryExternalId must match exactly, including case.
        foreach (var product in _allProducts.Where(x => string.IsNullOrEmpty(_selectedCategory?.ExternalId)
                     || x.CategoryExternalId == _selectedCategory.ExternalId))
        {
            Products.Add(product);
        }
    }
}
