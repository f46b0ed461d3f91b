namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// When a possible duplicate is found, Created is false, RequiresConfirmation is true and
/// Duplicates lists the active complaints; Complaint is then null.
/// </summary>
public record ComplaintCreateResponse(
    bool Created,
    bool RequiresConfirmation,
    string Message,
    IReadOnlyList<ComplaintSummaryDto> Duplicates,
    ComplaintDetailDto? Complaint);

public record ComplaintUpdateRequest(
    string ComplaintId,
    string CategoryId,
    string Priority,
    string AssignedUserId,
    string Description,
    string InternalNotes,
    string OperatorUsername = "");

/// <summary>
/// Resolution fields apply when resolving; the approval token when reopening.
/// </summary>
public record ComplaintTransitionRequest(
    string ComplaintId,
    string TargetState,
    string Note = "",
    string ResolutionTypeId = "",
    string ResolutionNote = "",
    string ResolutionReference = "",
    string ManagerApprovalToken = "",
    string OperatorUsername = "");
