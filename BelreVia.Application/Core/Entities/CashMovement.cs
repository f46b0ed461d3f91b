/*
 * Describes one till cash movement as stored locally. It ties the amount to the cashier, shift,
 * workstation, business date and POS session it belongs to, along with its approval and sync
 * state.
 */
namespace BelreVia.Core.Entities;

/// <summary>
/// A till cash-in or cash-out; MovementType is "cash_in" or "cash_out" and Amount is always
/// positive.
/// </summary>
public class CashMovement
{
    public Guid Id { get; set; }
    public string MovementNumber { get; set; } = string.Empty;
    public string MovementType { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    /// <summary>
    /// The cashier is kept as an identity type plus a user id, an employee id, a username and a
    /// display name.
    /// </summary>
    public string CashierIdentityType { get; set; } = string.Empty;
    public int CashierUserId { get; set; }
    public int CashierEmployeeId { get; set; }
    public string CashierUsername { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public int CashierShiftId { get; set; }
    public string WorkstationId { get; set; } = string.Empty;
    public string BusinessDate { get; set; } = string.Empty;
    public int SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public DateTime? SessionOpenedAt { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string ManagerApprovalStatus { get; set; } = string.Empty;
    public string SyncState { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAtUtc has no default, so it is DateTime.MinValue until it is set.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
