/*
 * Checks a manager credential against the remote API and maps the answer into a
 * ManagerApprovalResult. The local session, API client and device options are resolved from
 * App.Services on every call. Without services or an access token, the call is rejected before any
 * network request. Every failure path returns a rejected result instead of throwing, so callers
 * must inspect Approved. Progress goes to Debug.WriteLine, which only emits when the DEBUG symbol
 * is defined.
 */
using System.Diagnostics;
using System.Net.Http;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Desktop.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BelreVia.Desktop.Services;

public class OdooManagerApprovalService : IManagerApprovalService
{
    public async Task<ManagerApprovalResult> ApproveAsync(ManagerApprovalRequest request, CancellationToken cancellationToken = default)
    {
        if (App.Services is null)
        {
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, "Manager approval requires online validation.");
        }

        var localDatabase = App.Services.GetRequiredService<ILocalDatabase>();
        var session = await localDatabase.GetSessionAsync(cancellationToken);
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, "Manager approval requires online validation.");
        }

        var apiClient = App.Services.GetRequiredService<IManagerApprovalApiClient>();
        var deviceOptions = App.Services.GetRequiredService<IOptions<DeviceOptions>>().Value;
        try
        {
            // The logged fields include order, reason and amounts but not request.Credential.
            Debug.WriteLine(
                $"BelreVia: manager approval validation starting endpoint=/api/belrevia/manager/validate device={deviceOptions.Code} workstation={deviceOptions.WorkstationName} orderUuid={request.OrderExternalId} reasonCode={request.ReasonCode} amountTotal={request.AmountTotal:0.00} amountReceived={request.AmountReceived:0.00}");

            // The arguments are positional and must follow the request record's constructor order.
            // deviceOptions.Code fills both the first and second slots.
            var response = await apiClient.ValidateAsync(new ManagerApprovalValidationRequest(
                deviceOptions.Code,
                deviceOptions.Code,
                deviceOptions.WorkstationName,
                session.Username,
                request.OrderExternalId,
                request.ReasonCode,
                request.AmountTotal,
                request.AmountReceived,
                request.Shortfall,
                request.Credential), session.AccessToken, cancellationToken);

            Debug.WriteLine(
                $"BelreVia: manager approval validation completed orderUuid={request.OrderExternalId} approved={response.Approved} result={(response.Approved ? "approved" : "rejected")} message={response.Message}");

            // A blank server message is replaced by a default approved or rejected text that
            // matches Approved.
            return new ManagerApprovalResult(
                response.Approved,
                response.Approved ? "approved" : "rejected",
                response.ManagerId,
                response.ManagerName,
                response.ApprovalToken,
                response.ApprovedAtUtc,
                string.IsNullOrWhiteSpace(response.Message) ? (response.Approved ? "Manager approval validated by Odoo." : "Manager approval rejected.") : response.Message);
        }
        catch (TimeoutException exception)
        {
            Debug.WriteLine($"BelreVia: manager approval validation timed out orderUuid={request.OrderExternalId}: {exception}");
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, "Manager approval requires online validation.");
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            Debug.WriteLine($"BelreVia: manager approval validation cancelled by timeout orderUuid={request.OrderExternalId}: {exception}");
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, "Manager approval requires online validation.");
        }
        catch (HttpRequestException exception)
        {
            Debug.WriteLine($"BelreVia: manager approval validation unreachable orderUuid={request.OrderExternalId}: {exception}");
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, "Manager approval requires online validation.");
        }
        catch (Exception exception)
        {
            Debug.WriteLine($"BelreVia: manager approval validation failed orderUuid={request.OrderExternalId}: {exception}");
            // Unlike the other handlers, this one passes the exception's own message through to
            // the caller.
            return new ManagerApprovalResult(false, "rejected", null, null, null, null, exception.Message);
        }
    }
}
