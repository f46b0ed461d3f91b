namespace BelreVia.Desktop.Models;

/// <summary>
/// What a manager is asked to approve; the credential is the manager's PIN or password.
/// </summary>
public record ManagerApprovalRequest(
    string OrderExternalId,
    string ReasonCode,
    string Reason,
    decimal AmountTotal,
    decimal AmountReceived,
    decimal Shortfall,
    string Credential);
