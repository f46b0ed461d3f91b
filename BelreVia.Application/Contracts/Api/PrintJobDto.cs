/*
 * Immutable positional record carrying one print job's header, line items and money totals; the
 * trailing parameters are optional, so callers may leave out amounts, delivery details and JSON
 * payloads.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Delta and FullSnapshot default to a JsonElement whose ValueKind is Undefined, so check it before
/// reading them.
/// </summary>
public record PrintJobDto(
    string JobId,
    string Name,
    string OrderRef,
    string Branch,
    string CustomerName,
    string CustomerPhone,
    string CustomerAddress,
    string FulfillmentType,
    string Notes,
    string OrderTime,
    string JobType,
    string PrintScope,
    int RevisionNumber,
    IReadOnlyList<PrintJobLineDto> Lines,
    string TicketType = "",
    decimal AmountUntaxed = 0m,
    decimal AmountTax = 0m,
    decimal DeliveryFee = 0m,
    decimal AmountTotal = 0m,
    string CancellationReason = "",
    string DeliveryShippingTime = "",
    string DeliveryAgentName = "",
    string DeliveryAgentPhone = "",
    bool AllowRoutingFallback = false,
    JsonElement Delta = default,
    JsonElement FullSnapshot = default);
