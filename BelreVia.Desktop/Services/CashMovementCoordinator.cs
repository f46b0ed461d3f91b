/*
 * Records a cash-in or cash-out movement. It checks the stored login, POS session and cashier
 * shift, then asks for the amount and reason in a modal dialog. From these it builds a
 * CashMovement entity and pushes it to the remote API, returning a short status string. Services
 * are resolved from App.Services when the coordinator is constructed, so it cannot be created
 * before they exist. A cancelled dialog returns normally without a push. Failed checks, transport
 * errors and rejected responses all surface as InvalidOperationException. Nothing here writes the
 * movement to the local database.
 */
using System.Windows;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BelreVia.Desktop.Services;

public sealed class CashMovementCoordinator(Window owner, string workstationCode, string workstationName)
{
    private readonly Window _owner = owner;
    private readonly string _workstationCode = workstationCode;
    private readonly string _workstationName = workstationName;
    /// <summary>
    /// When App.Services is null the null-conditional yields null and this throws. The next field's
    /// plain dereference relies on that, because field initializers run in declaration order.
    /// </summary>
    private readonly ILocalDatabase _localDatabase = App.Services?.GetRequiredService<ILocalDatabase>()
        ?? throw new InvalidOperationException("POS Express services are unavailable.");
    private readonly ICashMovementsApiClient _cashMovementsApiClient = App.Services.GetRequiredService<ICashMovementsApiClient>();

    public async Task<string> ExecuteAsync(string movementType)
    {
        // Only "cash_out" in any casing selects cash-out. Every other value, including null or a
        // typo, is treated as cash_in.
        var isCashOut = string.Equals(movementType, "cash_out", StringComparison.OrdinalIgnoreCase);
        var normalizedType = isCashOut ? "cash_out" : "cash_in";
        var title = isCashOut ? "Cash Out" : "Cash In";

        // Three gates run in order: an access token must exist, the session id must be positive,
        // and the shift id must be positive with state "open" in any casing.
        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            throw new InvalidOperationException("Odoo login is required before recording a cash movement.");
        }

        if (session.SessionId <= 0)
        {
            throw new InvalidOperationException("An open POS session is required before recording a cash movement.");
        }

        if (session.CashierShiftId <= 0 || !string.Equals(session.CashierShiftState, "open", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("An active cashier shift is required before recording a cash movement.");
        }

        var dialog = new CashMovementDialog(title)
        {
            Owner = _owner
        };

        // ShowDialog returns bool?, and both null and false count as a cancel.
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return $"{title} cancelled.";
        }

        var profile = await _localDatabase.GetBranchProfileAsync();
        var id = Guid.NewGuid();
        // MovementNumber is "CO" or "CI", then the UTC time to the second, then the first six hex
        // characters of the Guid's "N" form in upper case. Two movements in the same second
        // therefore differ by the Guid fragment. Blank cashier fields fall back to
        // session.Username, and the identity type defaults to "user". A missing branch profile
        // leaves the branch code and business date empty.
        var movement = new CashMovement
        {
            Id = id,
            MovementNumber = $"{(isCashOut ? "CO" : "CI")}-{DateTime.UtcNow:yyyyMMddHHmmss}-{id.ToString("N")[..6].ToUpperInvariant()}",
            MovementType = normalizedType,
            BranchCode = profile?.BranchCode ?? string.Empty,
            CashierIdentityType = string.IsNullOrWhiteSpace(session.CashierIdentityType) ? "user" : session.CashierIdentityType,
            CashierUserId = session.CashierUserId,
            CashierEmployeeId = session.CashierEmployeeId,
            CashierUsername = string.IsNullOrWhiteSpace(session.CashierUsername) ? session.Username : session.CashierUsername,
            CashierName = string.IsNullOrWhiteSpace(session.CashierName) ? session.Username : session.CashierName,
            CashierShiftId = session.CashierShiftId,
            WorkstationId = _workstationCode,
            BusinessDate = profile?.BusinessDate ?? string.Empty,
            SessionId = session.SessionId,
            SessionName = session.SessionName,
            SessionOpenedAt = session.SessionOpenedAt,
            Amount = dialog.Amount,
            Reason = dialog.Reason,
            Note = dialog.Note,
            ManagerApprovalStatus = "not_required",
            SyncState = "SyncPending",
            CreatedAtUtc = DateTime.UtcNow
        };

        PushCashMovementResponse response;
        // Any push failure is wrapped with the title and the original message, and keeps the inner
        // exception.
        try
        {
            response = await _cashMovementsApiClient.PushCashMovementAsync(
                new PushCashMovementRequest(_workstationCode, _workstationName, movement),
                session.AccessToken);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"{title} was not recorded. A live Odoo connection is required: {exception.Message}", exception);
        }

        // A reply that arrives but is not accepted uses the server's message, or a generic
        // rejection text when that message is blank.
        if (!response.Accepted)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message) ? $"{title} was rejected by Odoo." : response.Message);
        }

        // The amount uses two decimals, so 12.5 appears as "Cash Out 12.50 recorded as …", with
        // the current culture's decimal separator.
        return $"{title} {dialog.Amount:0.00} recorded as {response.RemoteMovementName}.";
    }
}
