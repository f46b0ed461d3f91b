/*
 * Describes preparation printers and the categories and products routed to each one. Clone
 * produces a copy whose route lists hold new objects.
 */
namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// A preparation printer with its category routes and product overrides (a product override wins
/// over a category route).
/// </summary>
public class PreparationPrinterConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The Windows printer name is held separately from the display Name.
    /// </summary>
    public string WindowsPrinterName { get; set; } = string.Empty;
    /// <summary>
    /// IsActive defaults to false, so a printer built without setting it counts as inactive.
    /// </summary>
    public bool IsActive { get; set; }
    public List<PreparationRouteCategory> Categories { get; set; } = new();
    public List<PreparationRouteProduct> ProductOverrides { get; set; } = new();

    public PreparationPrinterConfig Clone()
    {
        return new PreparationPrinterConfig
        {
            Id = Id,
            Name = Name,
            WindowsPrinterName = WindowsPrinterName,
            IsActive = IsActive,
            Categories = Categories.Select(x => new PreparationRouteCategory { Id = x.Id, Name = x.Name }).ToList(),
            ProductOverrides = ProductOverrides.Select(x => new PreparationRouteProduct { Id = x.Id, Name = x.Name }).ToList()
        };
    }
}

public class PreparationRouteCategory
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class PreparationRouteProduct
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
