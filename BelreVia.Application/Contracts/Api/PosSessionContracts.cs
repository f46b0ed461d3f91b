/*
 * Request and response records for point-of-sale session calls: one reports session, cashier shift
 * and permitted actions; the other names a user for an action.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Only the first four values are required; a response built with just them leaves every detail at
/// zero, empty, null or false.
/// </summary>
public record PosSessionStatusResponse(
    bool HasSession,
    bool HasOpenSession,
    bool CanSell,
    string Message,
    int SessionId = 0,
    string SessionName = "",
    DateTime? SessionOpenedAt = null,
    string BusinessDate = "",
    int CashierShiftId = 0,
    DateTime? CashierShiftOpenedAt = null,
    string CashierShiftState = "",
    string CurrentCashierName = "",
    string CashierIdentityType = "",
    int CashierUserId = 0,
    int CashierEmployeeId = 0,
    string CashierUsername = "",
    string CashierName = "",
    string SessionState = "",
    bool CanStartNew = false,
    bool CanClose = false,
    bool CanResumeClosing = false,
    bool EmployeeLoginEnabled = false);

/// <summary>
/// Only Username is required; omitted values stay empty strings and StartNew stays false.
/// </summary>
public record PosSessionActionRequest(
    string Username,
    string ManagerApprovalToken = "",
    bool StartNew = false,
    string DeviceCode = "",
    string WorkstationName = "");
