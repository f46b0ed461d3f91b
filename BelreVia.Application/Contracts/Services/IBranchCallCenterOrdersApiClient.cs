/*
 * Declares the branch client for call-center orders. It lists orders, loads one, and runs the
 * receive, pay, assign, ship, deliver and pickup mutations, each returning a
 * BranchCallCenterMutationResponse. Order-scoped calls take the order id first and the access
 * token after it.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IBranchCallCenterOrdersApiClient
{
    Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetOrdersAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default);
    Task<BranchCallCenterMutationResponse> ReceiveAsync(string orderId, string accessToken, CancellationToken cancellationToken = default);
    Task<BranchCallCenterMutationResponse> PayAsync(string orderId, BranchCallCenterPaymentRequest payment, string accessToken, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BranchCallCenterDeliveryAgentDto>> GetDeliveryAgentsAsync(string orderId, string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Here the client revision number is required, unlike in the ship, deliver and pickup calls.
    /// </summary>
    Task<BranchCallCenterMutationResponse> AssignAgentAsync(string orderId, string deliveryAgentId, int clientRevisionNumber, string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The delivery agent name defaults to an empty string and the client revision number to 0.
    /// </summary>
    Task<BranchCallCenterMutationResponse> ShipAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default);
    Task<BranchCallCenterMutationResponse> DeliverAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the client revision number is optional here, defaulting to 0. There is no agent name
    /// parameter.
    /// </summary>
    Task<BranchCallCenterMutationResponse> PickupAsync(string orderId, string accessToken, int clientRevisionNumber = 0, CancellationToken cancellationToken = default);
}
