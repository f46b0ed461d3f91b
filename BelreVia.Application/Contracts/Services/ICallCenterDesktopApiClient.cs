/*
 * Declares the call-center desktop client. It covers options, recent orders, order transfer,
 * customer addresses, and complaints through their whole lifecycle: listing, detail, create,
 * update, transition and replacement. Every call takes the access token after its request or id
 * arguments and accepts an optional cancellation token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface ICallCenterDesktopApiClient
{
    Task<CallCenterOptionsResponse> GetOptionsAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetRecentOrdersAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default);
    Task<CallCenterTransferResponse> TransferAsync(CallCenterTransferRequest request, string accessToken, CancellationToken cancellationToken = default);
    Task<CallCenterAddCustomerAddressResponse> AddCustomerAddressAsync(CallCenterAddCustomerAddressRequest request, string accessToken, CancellationToken cancellationToken = default);
    Task<ComplaintOptionsResponse> GetComplaintOptionsAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<CustomerServiceContextResponse> GetCustomerServiceContextAsync(string partnerId, string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The partnerId and state filters default to null, so both may be left out.
    /// </summary>
    Task<IReadOnlyList<ComplaintSummaryDto>> GetComplaintsAsync(string accessToken, string partnerId = null, string state = null, CancellationToken cancellationToken = default);
    Task<ComplaintDetailDto> GetComplaintAsync(string complaintId, string accessToken, CancellationToken cancellationToken = default);
    Task<ComplaintCreateResponse> CreateComplaintAsync(ComplaintCreateRequest request, string accessToken, CancellationToken cancellationToken = default);
    Task<ComplaintDetailDto> UpdateComplaintAsync(ComplaintUpdateRequest request, string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Like UpdateComplaintAsync, this returns the complaint's full ComplaintDetailDto.
    /// </summary>
    Task<ComplaintDetailDto> TransitionComplaintAsync(ComplaintTransitionRequest request, string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Besides the complaint id, this needs the operator's username.
    /// </summary>
    Task<ComplaintReplacementOptionsResponse> GetComplaintReplacementOptionsAsync(string complaintId, string operatorUsername, string accessToken, CancellationToken cancellationToken = default);
    Task<ComplaintReplacementResponse> CreateComplaintReplacementAsync(ComplaintReplacementRequest request, string accessToken, CancellationToken cancellationToken = default);
}
