/*
 * Answers call-center desktop calls from fixed values: one branch with no delivery zones, empty
 * order and complaint lists, one entry in each complaint option list, and a single replacement
 * line. Order detail, transfer and complaint detail, create, update, transition and replacement
 * calls throw NotSupportedException. Nothing is kept between calls.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class FakeCallCenterDesktopApiClient : ICallCenterDesktopApiClient
{
    public Task<CallCenterOptionsResponse> GetOptionsAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new CallCenterOptionsResponse(
            new[] { new CallCenterBranchDto("1", "DEMO", "Demo Branch", "EGP") },
            Array.Empty<CallCenterDeliveryZoneDto>()));

    public Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetRecentOrdersAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<BranchCallCenterOrderSummaryDto>>(Array.Empty<BranchCallCenterOrderSummaryDto>());

    /// <summary>
    /// The throwing members are expression-bodied, so the NotSupportedException escapes from the
    /// call itself rather than from an awaited task.
    /// </summary>
    public Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake Call Center order detail is not implemented.");

    public Task<CallCenterTransferResponse> TransferAsync(CallCenterTransferRequest request, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake Call Center transfer is not implemented.");

    /// <summary>
    /// Each call makes a new 32-character hex id from a GUID in 'N' format. It returns a list
    /// holding only that address, because earlier additions are not kept; label, address and
    /// primary flag are copied from the request.
    /// </summary>
    public Task<CallCenterAddCustomerAddressResponse> AddCustomerAddressAsync(CallCenterAddCustomerAddressRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        var address = new CustomerAddressDto(Guid.NewGuid().ToString("N"), request.Label, request.Address, request.MakePrimary);
        return Task.FromResult(new CallCenterAddCustomerAddressResponse(address, new[] { address }));
    }

    /// <summary>
    /// Supplies one choice in each of the three lists and passes true as the final flag.
    /// </summary>
    public Task<ComplaintOptionsResponse> GetComplaintOptionsAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new ComplaintOptionsResponse(
            new[] { new ComplaintOptionDto("1", "Other") },
            new[] { new ComplaintOptionDto("1", "No Action Required") },
            new[] { new ComplaintAssignableUserDto("1", "Demo Operator") },
            true));

    /// <summary>
    /// Echoes the partner id into the customer with a fixed name and phone number; every order and
    /// complaint history list is empty.
    /// </summary>
    public Task<CustomerServiceContextResponse> GetCustomerServiceContextAsync(string partnerId, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new CustomerServiceContextResponse(
            new CustomerServiceCustomerDto(partnerId, "Demo Customer", "+20 100 000 0000"),
            Array.Empty<BranchCallCenterOrderSummaryDto>(),
            Array.Empty<CustomerPosOrderSummaryDto>(),
            Array.Empty<ComplaintSummaryDto>(),
            Array.Empty<ComplaintSummaryDto>()));

    /// <summary>
    /// Ignores the partner and state filters and always returns an empty list.
    /// </summary>
    public Task<IReadOnlyList<ComplaintSummaryDto>> GetComplaintsAsync(string accessToken, string? partnerId = null, string? state = null, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ComplaintSummaryDto>>(Array.Empty<ComplaintSummaryDto>());

    public Task<ComplaintDetailDto> GetComplaintAsync(string complaintId, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake complaint detail is not implemented.");

    public Task<ComplaintCreateResponse> CreateComplaintAsync(ComplaintCreateRequest request, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake complaint create is not implemented.");

    public Task<ComplaintDetailDto> UpdateComplaintAsync(ComplaintUpdateRequest request, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake complaint update is not implemented.");

    public Task<ComplaintDetailDto> TransitionComplaintAsync(ComplaintTransitionRequest request, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake complaint transition is not implemented.");

    /// <summary>
    /// The complaint number prefixes the id, so '42' becomes 'CMP-42'. The single line carries
    /// fixed quantities and a fixed price, and the operator username is not used.
    /// </summary>
    public Task<ComplaintReplacementOptionsResponse> GetComplaintReplacementOptionsAsync(string complaintId, string operatorUsername, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new ComplaintReplacementOptionsResponse(
            complaintId,
            "CMP-" + complaintId,
            "Demo Customer",
            "1",
            "Demo Branch",
            "pickup",
            "",
            true,
            "",
            new[] { new ComplaintReplacementLineDto("call_center", "1", "1", "Demo Product", 1m, 0m, 1m, 100m) }));

    public Task<ComplaintReplacementResponse> CreateComplaintReplacementAsync(ComplaintReplacementRequest request, string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Fake complaint replacement is not implemented.");
}
