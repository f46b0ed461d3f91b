/*
 * Answers branch call-center order calls without a backend. Listing returns nothing and loading
 * one order throws. Every status change reports success for any order id, since no orders are
 * stored.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class FakeBranchCallCenterOrdersApiClient : IBranchCallCenterOrdersApiClient
{
    public Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetOrdersAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<BranchCallCenterOrderSummaryDto>>(Array.Empty<BranchCallCenterOrderSummaryDto>());

    /// <summary>
    /// Being expression-bodied rather than async, it throws at the call itself instead of returning
    /// a faulted task, so callers see the exception before any await.
    /// </summary>
    public Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("Fake backend has no call-center orders.");

    public Task<BranchCallCenterMutationResponse> ReceiveAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
        => Mutation("received", "Order received.");

    public Task<BranchCallCenterMutationResponse> PayAsync(string orderId, BranchCallCenterPaymentRequest payment, string accessToken, CancellationToken cancellationToken = default)
        => Mutation("paid", "Payment recorded.");

    /// <summary>
    /// Offers a single agent whose id '1' and name match what AssignAgentAsync reports.
    /// </summary>
    public Task<IReadOnlyList<BranchCallCenterDeliveryAgentDto>> GetDeliveryAgentsAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<BranchCallCenterDeliveryAgentDto>>(new[] { new BranchCallCenterDeliveryAgentDto("1", "Demo Driver", "DRV1", "", Array.Empty<string>()) });

    /// <summary>
    /// Echoes the requested agent id but always names 'Demo Driver', whatever id is passed.
    /// </summary>
    public Task<BranchCallCenterMutationResponse> AssignAgentAsync(string orderId, string deliveryAgentId, int clientRevisionNumber, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new BranchCallCenterMutationResponse(true, DeliveryAgentId: deliveryAgentId, DeliveryAgentName: "Demo Driver", BranchStatus: "agent_assigned", Message: "Delivery agent assigned."));

    public Task<BranchCallCenterMutationResponse> ShipAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => Mutation("shipped", "Order shipped.");

    public Task<BranchCallCenterMutationResponse> DeliverAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => Mutation("delivered", "Order delivered.");

    public Task<BranchCallCenterMutationResponse> PickupAsync(string orderId, string accessToken, int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => Mutation("picked_up", "Order picked up.");

    /// <summary>
    /// Builds the reply for the remaining mutations. Payment status is 'paid' only for PayAsync's
    /// 'paid' status and empty otherwise; for example, ShipAsync yields branch status 'shipped'
    /// with no payment status.
    /// </summary>
    private static Task<BranchCallCenterMutationResponse> Mutation(string status, string message)
        => Task.FromResult(new BranchCallCenterMutationResponse(true, BranchStatus: status, PaymentStatus: status == "paid" ? "paid" : "", Message: message));
}
