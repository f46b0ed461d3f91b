/*
 * Holds a POS session's closing report as one immutable positional record: the session,
 * workstation, cashier and manager identities, cash totals and counts, the payment-method lines,
 * and the difference-approval settings.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Parameters after PaymentMethodLines have defaults, so callers may omit them. Omitted, they give
/// zero tolerance, no approval required, no approving manager and a null approval time. Nullable
/// amounts and times may be left null.
/// </summary>
public record PosSessionClosingReport(
    int ReportId,
    string SessionClosureMode,
    int SessionId,
    string SessionName,
    string BusinessDate,
    int PosConfigId,
    string PosConfigName,
    int WorkstationId,
    string WorkstationCode,
    string WorkstationName,
    int CashierShiftId,
    string CashierIdentityType,
    int CashierUserId,
    int CashierEmployeeId,
    string CashierUsername,
    string CashierName,
    DateTime? OpeningAt,
    DateTime? ClosingAt,
    decimal? OpeningCash,
    decimal? CashSalesTotal,
    decimal? CashInTotal,
    decimal? CashOutTotal,
    decimal? ExpectedCash,
    decimal? CountedCash,
    decimal? CashDifference,
    int? TotalOrders,
    decimal? TotalSales,
    string ManagerName,
    int ManagerProfileId,
    string ManagerApprovalToken,
    string OpeningNote,
    string ClosingNote,
    IReadOnlyList<PosSessionPaymentMethodLine> PaymentMethodLines,
    decimal? TotalDifferenceAmount = null,
    decimal ClosingDifferenceTolerance = 0m,
    bool RequireManagerApprovalForDifference = false,
    bool DifferenceApprovalRequired = false,
    int DifferenceManagerProfileId = 0,
    string DifferenceManagerName = "",
    string DifferenceApprovalToken = "",
    DateTime? DifferenceApprovalAt = null);
