namespace BelreVia.Application.Contracts.Api;

public record ManagerApprovalValidationRequest(
    string DeviceCode,
    string WorkstationCode,
    string WorkstationName,
    string Username,
    string OrderExternalId,
    string ReasonCode,
    decimal AmountTotal,
    decimal AmountReceived,
    decimal Shortfall,
    string Credential);

/// <summary>
/// Manager, token and approval time are null when the approval is rejected.
/// </summary>
public record ManagerApprovalValidationResponse(
    bool Approved,
    string? ManagerId,
    string? ManagerName,
    string? ApprovalToken,
    DateTime? ApprovedAtUtc,
    string Message);
