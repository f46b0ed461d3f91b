/*
 * Records for asking about an order's recorded kitchen print state and for reporting the status of
 * a print job for that order.
 */
namespace BelreVia.Application.Contracts.Api;

public record PosOrderKitchenPrintTruthResponse(
    bool Ok,
    string OrderRef,
    string KitchenPrintStatus,
    string KitchenPrintStatusLabel,
    int KitchenPrintJobCount,
    int KitchenPrintRevision,
    string KitchenPrintPrintedAt,
    string KitchenPrintError);

/// <summary>
/// OrderRef names the order; JobType and Status are plain strings.
/// </summary>
public record PosOrderKitchenPrintReportRequest(
    string OrderRef,
    string JobType,
    string Status);

public record PosOrderKitchenPrintReportResponse(
    bool Accepted,
    string OrderRef,
    string KitchenPrintStatus,
    int KitchenPrintRevision,
    bool Recorded,
    string Message);
