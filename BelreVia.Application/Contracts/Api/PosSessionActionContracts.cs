/*
 * Immutable API records for POS session actions: per-payment-method amount lines, an action result
 * carrying session status, and a list of pending print jobs.
 */
namespace BelreVia.Application.Contracts.Api;

public record PosSessionPaymentMethodLine(
    int PaymentMethodId,
    string PaymentMethodName,
    string PaymentMethodType,
    bool IsCash,
    decimal? ExpectedAmount,
    decimal? DeclaredAmount,
    decimal? DifferenceAmount,
    int? OrderCount);

/// <summary>
/// Callers may omit the last three values, which then default to 0, false and an empty string.
/// </summary>
public record PosSessionActionResponse(
    bool Success,
    string Message,
    PosSessionStatusResponse Status,
    int ClosureReportId = 0,
    bool DifferenceApprovalRequired = false,
    string DifferenceApprovalReasonCode = "");

public record PendingPrintJobsResponse(
    IReadOnlyList<PrintJobDto> Jobs);
