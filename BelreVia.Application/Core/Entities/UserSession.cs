/*
 * Groups the login tokens and expiry with the POS session, the cashier shift state and the cashier
 * identity.
 */
namespace BelreVia.Core.Entities;

/// <summary>
/// The login kept on the device, with the POS session and cashier shift it was last told about.
/// </summary>
public class UserSession
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresAtUtc is not nullable, so an unset value reads as DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public int SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public DateTime? SessionOpenedAt { get; set; }
    /// <summary>
    /// The shift open and close times are nullable; CashierShiftClosedAt stays null until a close
    /// time is set.
    /// </summary>
    public int CashierShiftId { get; set; }
    public DateTime? CashierShiftOpenedAt { get; set; }
    public DateTime? CashierShiftClosedAt { get; set; }
    public string CashierShiftState { get; set; } = string.Empty;
    /// <summary>
    /// The cashier identity uses the same fields that a logout request carries.
    /// </summary>
    public string CashierIdentityType { get; set; } = string.Empty;
    public int CashierUserId { get; set; }
    public int CashierEmployeeId { get; set; }
    public string CashierUsername { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
}
