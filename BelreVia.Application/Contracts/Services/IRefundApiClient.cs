/*
 * Declares the refund client, which lists refundable orders and executes a refund request.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IRefundApiClient
{
    /// <summary>
    /// The query defaults to an empty string.
    /// </summary>
    Task<RefundableOrdersResponse> GetRefundableOrdersAsync(
        string accessToken,
        string query = "",
        CancellationToken cancellationToken = default);

    Task<ExecuteRefundResponse> ExecuteRefundAsync(
        ExecuteRefundRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}
