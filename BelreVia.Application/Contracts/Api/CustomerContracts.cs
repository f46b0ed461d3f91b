/*
 * Customer records exchanged through the API: customer and address shapes, search results, and the
 * create request with its response.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Addresses defaults to null when omitted, so readers must handle null as well as an empty list.
/// </summary>
public record CustomerDto(string Id, string? PartnerId, string Name, string Phone, string? Address, IReadOnlyList<CustomerAddressDto>? Addresses = null);
public record CustomerAddressDto(string Id, string Name, string FullAddress, bool IsPrimary = false);
public record CustomerSearchResponse(IReadOnlyList<CustomerDto> Customers);

public record CreateCustomerRequest(string Name, string? Phone, string? Address);
public record CreateCustomerResponse(CustomerDto Customer, bool Created);
