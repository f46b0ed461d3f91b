/*
 * Accepts every cash movement push without contacting a server and reports it as synced under a
 * new GUID.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class FakeCashMovementsApiClient : ICashMovementsApiClient
{
    public Task<PushCashMovementResponse> PushCashMovementAsync(PushCashMovementRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // Movement number 17 gives 'CASH/', then the UTC date as eight yyyyMMdd digits, then
        // '/17'.
        var remoteNumber = $"CASH/{DateTime.UtcNow:yyyyMMdd}/{request.Movement.MovementNumber}";
        return Task.FromResult(new PushCashMovementResponse(true, Guid.NewGuid().ToString(), remoteNumber, "synced", "Accepted by fake backend."));
    }
}
