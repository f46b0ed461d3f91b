namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// A product override routes that product to this printer ahead of any category route.
/// </summary>
public record PreparationPrinterConfigDto(
    string Id,
    string Name,
    string WindowsPrinterName,
    bool IsActive,
    IReadOnlyList<PreparationRouteCategoryDto> Categories,
    IReadOnlyList<PreparationRouteProductDto> ProductOverrides);

public record PreparationRouteCategoryDto(string Id, string Name);

public record PreparationRouteProductDto(string Id, string Name);
