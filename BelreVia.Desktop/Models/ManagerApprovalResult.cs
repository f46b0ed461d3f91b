namespace BelreVia.Desktop.Models;

/// <summary>
/// Status is "approved" or "rejected"; manager, token and approval time are null when rejected.
/// </summary>
public record ManagerApprovalResult(
    bool Approved,
    string Status,
    string? ManagerId,
    string? ManagerName,
    string? ApprovalToken,
    DateTime? ApprovedAtUtc,
    string Message);
