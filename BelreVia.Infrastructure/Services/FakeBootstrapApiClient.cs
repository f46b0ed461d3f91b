/*
 * Returns a bootstrap payload built in memory on each call: three categories, four
 * stock-controlled products, cash and card payment methods, and the branch, currency, device and
 * session values the response takes positionally. It makes no request and ignores the access
 * token.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;

namespace BelreVia.Infrastructure.Services;

public class FakeBootstrapApiClient : IBootstrapApiClient
{
    public Task<BootstrapResponse> GetBootstrapAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // One timestamp is captured so that every entity's UpdatedAtUtc and the session date
        // string agree, even if the call spans midnight UTC.
        var nowUtc = DateTime.UtcNow;

        var categories = new List<Category>
        {
            new() { Id = "CAT-BURGERS", ExternalId = "CAT-BURGERS", Name = "Burgers", UpdatedAtUtc = nowUtc },
            new() { Id = "CAT-SIDES", ExternalId = "CAT-SIDES", Name = "Sides", UpdatedAtUtc = nowUtc },
            new() { Id = "CAT-DRINKS", ExternalId = "CAT-DRINKS", Name = "Drinks", UpdatedAtUtc = nowUtc }
        };

        // Each product links to its category by CategoryExternalId, which must equal a category's
        // ExternalId above. All four products share one stock location and use the same value for
        // Id and ExternalId.
        var products = new List<Product>
        {
            new()
            {
                Id = "1001",
                ExternalId = "1001",
                CategoryExternalId = "CAT-BURGERS",
                Sku = "BRG-CHS",
                Name = "Beef Burger",
                Price = 185m,
                AvailableStockQty = 12,
                    StockControlEnabled = true,
                    StockLocationId = 1,
                    StockLocationName = "WH/Stock",
                UpdatedAtUtc = nowUtc
            },
            new()
            {
                Id = "1002",
                ExternalId = "1002",
                CategoryExternalId = "CAT-BURGERS",
                Sku = "CHK-SND",
                Name = "Chicken Sandwich",
                Price = 145m,
                AvailableStockQty = 8,
                    StockControlEnabled = true,
                    StockLocationId = 1,
                    StockLocationName = "WH/Stock",
                UpdatedAtUtc = nowUtc
            },
            new()
            {
                Id = "1003",
                ExternalId = "1003",
                CategoryExternalId = "CAT-SIDES",
                Sku = "FRI-REG",
                Name = "French Fries",
                Price = 65m,
                AvailableStockQty = 20,
                    StockControlEnabled = true,
                    StockLocationId = 1,
                    StockLocationName = "WH/Stock",
                UpdatedAtUtc = nowUtc
            },
            new()
            {
                Id = "1004",
                ExternalId = "1004",
                CategoryExternalId = "CAT-DRINKS",
                Sku = "COL-330",
                Name = "Cola 330ml",
                Price = 35m,
                AvailableStockQty = 30,
                    StockControlEnabled = true,
                    StockLocationId = 1,
                    StockLocationName = "WH/Stock",
                UpdatedAtUtc = nowUtc
            }
        };

        // Only cash permits paying more than the total; card has overpayment turned off.
        var paymentMethods = new List<PaymentMethod>
        {
            new() { Id = "1", Code = "1", Name = "Cash", IsCash = true, AllowsOverpayment = true },
            new() { Id = "2", Code = "2", Name = "Card", IsCash = false, AllowsOverpayment = false }
        };

        // The arguments must follow BootstrapResponse's positional order, so reordering values of
        // the same type would silently swap fields. The date uses the same yyyy-MM-dd UTC format
        // as the auth client's status.
        var response = new BootstrapResponse(
                        "BR01",
                        "Sample Restaurant - New Damietta",
                        "EGP",
                        "POS-EXP-01",
                        "CSH01-",
                        5,
                        1,
                        categories,
                        products,
                        paymentMethods,
                        nowUtc.ToString("yyyy-MM-dd"),
                        1,
                        "Fake POS Session",
                        nowUtc, "");

        return Task.FromResult(response);
    }
}
