/*
 * Pairs a business date with the POS tables and their availability.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

public record TableAvailabilityResponse(
    string BusinessDate,
    IReadOnlyList<PosTable> Tables);
