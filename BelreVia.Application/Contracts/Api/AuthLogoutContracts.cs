namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Closes the cashier shift only; blank device fields are filled from the configured device.
/// </summary>
public record LogoutRequest(
    string Username,
    int SessionId,
    int CashierShiftId,
    string DeviceCode = "",
    string WorkstationName = "",
    string CashierIdentityType = "",
    int CashierUserId = 0,
    int CashierEmployeeId = 0,
    string CashierUsername = "");

/// <summary>
/// CashierShiftClosedAt may be null when the server sends no close time.
/// </summary>
public record LogoutResponse(
    bool Closed,
    string Message,
    int CashierShiftId,
    DateTime? CashierShiftClosedAt,
    bool SessionClosed);
