/*
 * Payment payload for a call-center order: amounts, split payment lines, and a client revision
 * number that defaults to zero.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

public record BranchCallCenterPaymentRequest(
    string? PaymentMethodId,
    string? PaymentMethodCode,
    decimal AmountPaid,
    decimal AmountReceived,
    decimal ChangeAmount,
    IReadOnlyList<LocalOrderPaymentLine> PaymentLines,
    int ClientRevisionNumber = 0);
