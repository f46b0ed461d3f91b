/*
 * Immutable response records wrapping either a read-only list of call-center order summaries or a
 * single order.
 */
using System.Collections.Generic;

namespace BelreVia.Application.Contracts.Api;

public record BranchCallCenterOrdersResponse(
    IReadOnlyList<BranchCallCenterOrderSummaryDto> Orders);

public record BranchCallCenterOrderResponse(
    BranchCallCenterOrderDto Order);
