/*
 * Defines the exchange for complaint replacements. The options response reports the complaint's
 * order lines with their replaceable quantities and whether a replacement can be created, and the
 * request sends chosen lines back.
 */
namespace BelreVia.Application.Contracts.Api;

public record ComplaintReplacementOptionsResponse(
    string ComplaintId,
    string ComplaintName,
    string CustomerName,
    string BranchId,
    string BranchName,
    string FulfillmentMode,
    string DeliveryZoneId,
    bool CanCreate,
    string Message,
    IReadOnlyList<ComplaintReplacementLineDto> Lines);

/// <summary>
/// Source says which order the line belongs to ("call_center" or "pos").
/// </summary>
public record ComplaintReplacementLineDto(
    string Source,
    string OrderLineId,
    string ProductId,
    string ProductName,
    decimal Quantity,
    decimal ReplacedQuantity,
    decimal ReplaceableQuantity,
    decimal PriceUnit);

/// <summary>
/// Lines holds ComplaintLineInput entries; OperatorUsername is empty when omitted.
/// </summary>
public record ComplaintReplacementRequest(
    string ComplaintId,
    IReadOnlyList<ComplaintLineInput> Lines,
    string OperatorUsername = "");
