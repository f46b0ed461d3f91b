/*
 * Declares the client that sends one event log request with an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IEventLogApiClient
{
    Task LogAsync(EventLogRequest request, string accessToken, CancellationToken cancellationToken = default);
}
