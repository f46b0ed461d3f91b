/*
 * Logs a user in against the server and persists the returned tokens and POS session and cashier
 * shift details locally. The request carries the database name from the configured API options
 * along with the credentials and the device identity. The response is mapped to a UserSession and
 * saved before the result message is chosen.
 */
using Microsoft.Extensions.Options;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;

namespace BelreVia.Application.UseCases.Login;

public class LoginUseCase
{
    private readonly IAuthApiClient _authApiClient;
    private readonly ILocalDatabase _localDatabase;
    private readonly ApiOptions _apiOptions;

    public LoginUseCase(
        IAuthApiClient authApiClient,
        ILocalDatabase localDatabase,
        IOptions<ApiOptions> apiOptions)
    {
        _authApiClient = authApiClient;
        _localDatabase = localDatabase;
        _apiOptions = apiOptions.Value;
    }

    public async Task<LoginResult> ExecuteAsync(
        string username,
        string password,
        string deviceCode,
        string workstationName,
        CancellationToken cancellationToken = default)
    {
        // Any exception from the auth client propagates, and in that case no session is saved
        // locally.
        var response = await _authApiClient.LoginAsync(new LoginRequest(
            _apiOptions.Database,
            username,
            password,
            deviceCode,
            workstationName), cancellationToken);

        var session = new UserSession
        {
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken,
            Username = response.Username,
            BranchCode = response.BranchCode,
            ExpiresAtUtc = response.ExpiresAtUtc,
            SessionId = response.SessionId,
            SessionName = response.SessionName,
            SessionOpenedAt = response.SessionOpenedAt,
            CashierShiftId = response.CashierShiftId,
            CashierShiftOpenedAt = response.CashierShiftOpenedAt,
            CashierShiftClosedAt = response.CashierShiftClosedAt,
            CashierShiftState = response.CashierShiftState
        };

        // The session is saved before the shift check, so the tokens are stored even when no shift
        // is open.
        await _localDatabase.SaveSessionAsync(session, cancellationToken);

        // This needs both a positive SessionId and a cashier shift state of "open" in any case.
        // For example, SessionId 5 with the state "closed" gives false.
        var hasOpenSession = response.SessionId > 0
            && string.Equals(response.CashierShiftState, "open", StringComparison.OrdinalIgnoreCase);

        var message = hasOpenSession
            ? $"Welcome {response.Username}"
            : "No open POS session. Please open a POS session first.";

        // Success is always true once login returns. An unopened session changes only the message,
        // so the flag alone does not show that a session is usable.
        return new LoginResult(true, message);
    }
}
