namespace BelreVia.Application.Contracts.Api;

public record CallCenterTransferResponse(string Message);

public record CallCenterAddCustomerAddressRequest(
    string? PartnerId,
    string Label,
    string Address,
    bool MakePrimary);

/// <summary>
/// Addresses is the customer's full address list after the save and may be null.
/// </summary>
public record CallCenterAddCustomerAddressResponse(
    CustomerAddressDto Address,
    IReadOnlyList<CustomerAddressDto>? Addresses);
