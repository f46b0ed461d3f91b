namespace BelreVia.Application.Contracts.Api;

public record ComplaintOptionsResponse(
    IReadOnlyList<ComplaintOptionDto> Categories,
    IReadOnlyList<ComplaintOptionDto> ResolutionTypes,
    IReadOnlyList<ComplaintAssignableUserDto> Users,
    bool ComplaintsEnabled);

public record ComplaintAssignableUserDto(string Id, string Name);

/// <summary>
/// ActionRequirement is the follow-up a resolution choice needs, e.g. "none".
/// </summary>
public record ComplaintResolutionChoiceDto(
    string Id,
    string Name,
    string ActionRequirement);
