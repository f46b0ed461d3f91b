/*
 * Immutable record shapes for a call-center transfer: a request with nullable header fields and
 * lines, lines with optional combo selections, and DTOs for delivery zones and branches.
 */
using System.Collections.Generic;

namespace BelreVia.Application.Contracts.Api;

public record CallCenterTransferRequest(
    string? PartnerId,
    string? FulfillmentMode,
    string? TargetPosConfigId,
    string? DeliveryZoneId,
    string? SelectedAddressId,
    string? Note,
    IReadOnlyList<CallCenterTransferLineRequest>? Lines);

/// <summary>
/// When omitted, Note defaults to an empty string but ComboSelections defaults to null.
/// </summary>
public record CallCenterTransferLineRequest(
    string? ProductId,
    decimal Qty,
    string? Note = "",
    IReadOnlyList<CallCenterTransferComboSelectionRequest>? ComboSelections = null);

public record CallCenterTransferComboSelectionRequest(
    string? GroupExternalId,
    string? ComboItemId,
    string? ProductId);

/// <summary>
/// Each zone names one target POS config and branch code, plus its own delivery fee.
/// </summary>
public record CallCenterDeliveryZoneDto(
    string Id,
    string Code,
    string Name,
    string TargetPosConfigId,
    string TargetBranchCode,
    decimal DeliveryFee);

public record CallCenterBranchDto(
    string Id,
    string Code,
    string Name,
    string CurrencyCode);
