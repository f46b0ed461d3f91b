/*
 * Immutable records for listing a branch's delivery agents with their zone names, and for
 * requesting an agent assignment.
 */
namespace BelreVia.Application.Contracts.Api;

public record BranchCallCenterDeliveryAgentsResponse(
    IReadOnlyList<BranchCallCenterDeliveryAgentDto> Agents);

public record BranchCallCenterDeliveryAgentDto(
    string Id,
    string Name,
    string Code,
    string Phone,
    IReadOnlyList<string> ZoneNames);

/// <summary>
/// ClientRevisionNumber falls back to 0 when the caller omits it.
/// </summary>
public record BranchCallCenterAssignAgentRequest(
    string DeliveryAgentId,
    int ClientRevisionNumber = 0);
