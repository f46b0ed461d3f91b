/*
 * Immutable records for one call-center order line, which may be a combo parent holding its chosen
 * components as a list of selections.
 */
namespace BelreVia.Application.Contracts.Api;

public record BranchCallCenterComboSelectionDto(
    string GroupExternalId,
    string GroupName,
    string ComboItemId,
    string ProductId,
    string ProductName,
    decimal ExtraPrice,
    int Sequence = 0);

/// <summary>
/// By default a line is not a combo: IsComboParent is false, both detail texts are empty and
/// ComboSelections is null.
/// </summary>
public record BranchCallCenterOrderLineDto(
    string Id,
    string ProductId,
    string ProductName,
    decimal Qty,
    decimal PriceUnit,
    string Note,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    bool IsComboParent = false,
    string ComboDetailsText = "",
    string ComboDetailsKitchenText = "",
    IReadOnlyList<BranchCallCenterComboSelectionDto>? ComboSelections = null);
