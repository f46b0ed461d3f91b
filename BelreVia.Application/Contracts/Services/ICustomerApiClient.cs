/*
 * Declares the customer client, which searches customers by a query string and creates customers.
 * Both calls take an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface ICustomerApiClient
{
    Task<IReadOnlyList<CustomerDto>> SearchCustomersAsync(string query, string accessToken, CancellationToken cancellationToken = default);
    Task<CreateCustomerResponse> CreateCustomerAsync(CreateCustomerRequest request, string accessToken, CancellationToken cancellationToken = default);
}
