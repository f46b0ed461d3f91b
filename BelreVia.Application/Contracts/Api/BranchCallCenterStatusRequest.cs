/*
 * Status request: the delivery agent name defaults to empty and the revision number to zero.
 */
namespace BelreVia.Application.Contracts.Api;

public record BranchCallCenterStatusRequest(
    string DeliveryAgentName = "",
    int ClientRevisionNumber = 0);
