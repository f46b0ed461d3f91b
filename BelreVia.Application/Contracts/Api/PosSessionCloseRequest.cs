/*
 * Immutable records for closing a point-of-sale session: a request with counted cash and optional
 * per-payment-method declarations, and a response with a success flag, message and optional
 * report.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Only the first five parameters are required; the rest default to empty strings, zero or null.
/// </summary>
public record PosSessionCloseRequest(
    string Username,
    string ManagerApprovalToken,
    int SessionId,
    int CashierShiftId,
    decimal CountedCash,
    string ClosingNote = "",
    IReadOnlyList<PosSessionPaymentMethodDeclaration>? PaymentMethodLines = null,
    string DeviceCode = "",
    string WorkstationName = "",
    string DifferenceManagerApprovalToken = "",
    string CashierIdentityType = "",
    int CashierUserId = 0,
    int CashierEmployeeId = 0,
    string CashierUsername = "");

/// <summary>
/// ExpectedAmount may be null, but DeclaredAmount always holds a value.
/// </summary>
public record PosSessionPaymentMethodDeclaration(
    int PaymentMethodId,
    string PaymentMethodName,
    decimal? ExpectedAmount,
    decimal DeclaredAmount);

/// <summary>
/// Report is nullable, so it can be absent.
/// </summary>
public record PosSessionClosingReportResponse(
    bool Success,
    string Message,
    PosSessionClosingReport? Report);
