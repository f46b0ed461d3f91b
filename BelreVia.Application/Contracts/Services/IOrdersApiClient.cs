/*
 * Declares the orders client: pushing an order, reading an order's kitchen print truth, and
 * reporting a kitchen print.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IOrdersApiClient
{
    Task<PushOrderResponse> PushOrderAsync(
        PushOrderRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a null truth response. The order is
    /// identified by the orderRef string.
    /// </summary>
    Task<PosOrderKitchenPrintTruthResponse?> GetKitchenPrintTruthAsync(
        string orderRef,
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<PosOrderKitchenPrintReportResponse> ReportKitchenPrintAsync(
        PosOrderKitchenPrintReportRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}
