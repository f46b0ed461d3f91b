/*
 * Records for login: the request carries credentials plus device and workstation, and the response
 * returns tokens, expiry and optional session and cashier shift state.
 */
namespace BelreVia.Application.Contracts.Api;

public record LoginRequest(
    string Database,
    string Username,
    string Password,
    string DeviceCode,
    string WorkstationName);

/// <summary>
/// Session and shift fields default to zero, an empty string or null when the constructor omits
/// them.
/// </summary>
public record LoginResponse(
    string AccessToken,
    string RefreshToken,
    string Username,
    string BranchCode,
    DateTime ExpiresAtUtc,
    int SessionId = 0,
    string SessionName = "",
    DateTime? SessionOpenedAt = null,
    int CashierShiftId = 0,
    DateTime? CashierShiftOpenedAt = null,
    DateTime? CashierShiftClosedAt = null,
    string CashierShiftState = "");
