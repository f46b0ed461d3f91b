/*
 * Plain records for a customer-service customer and a POS order summary, whose CreatedAt stays a
 * string.
 */
namespace BelreVia.Application.Contracts.Api;

public record CustomerServiceCustomerDto(string Id, string Name, string Phone);

public record CustomerPosOrderSummaryDto(
    string Id,
    string Name,
    string BranchId,
    string BranchName,
    string CreatedAt,
    decimal AmountTotal,
    string State);
