/*
 * Immutable positional records carrying the request data for opening a point-of-sale session,
 * logging a cashier in by employee, and requesting a session closing report; trailing parameters
 * have defaults so callers may omit them.
 */
namespace BelreVia.Application.Contracts.Api;

public record PosSessionOpenRequest(
    string Username,
    string ManagerApprovalToken,
    decimal OpeningCashAmount,
    string OpeningNote = "",
    string DeviceCode = "",
    string WorkstationName = "");

/// <summary>
/// A PIN hash rather than a raw PIN is carried; SessionId defaults to zero when omitted.
/// </summary>
public record EmployeeCashierLoginRequest(
    int EmployeeId,
    string PinHash,
    int SessionId = 0,
    string DeviceCode = "",
    string WorkstationName = "");

/// <summary>
/// Cashier identity fields default to empty or zero, so callers can supply either a user or an
/// employee identity.
/// </summary>
public record PosSessionClosingReportRequest(
    string Username,
    string ManagerApprovalToken,
    int SessionId,
    int CashierShiftId,
    string DeviceCode = "",
    string WorkstationName = "",
    string CashierIdentityType = "",
    int CashierUserId = 0,
    int CashierEmployeeId = 0,
    string CashierUsername = "");
