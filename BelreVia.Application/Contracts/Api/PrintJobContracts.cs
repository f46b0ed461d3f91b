/*
 * Record types for a print-job API: job lines with optional pricing and printer hints, requests to
 * acknowledge or fail a job by id, and a mutation response.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Only the first seven values are required; pricing defaults to zero, texts and LineKey to empty,
/// PrinterHints to null.
/// </summary>
public record PrintJobLineDto(
    string LineId,
    string ProductId,
    string ProductName,
    string CategoryId,
    string CategoryName,
    decimal Qty,
    string LineNote,
    decimal PriceUnit = 0m,
    decimal Subtotal = 0m,
    decimal TaxAmount = 0m,
    decimal Total = 0m,
    string ComboDetailsText = "",
    string ComboDetailsKitchenText = "",
    string LineKey = "",
    IReadOnlyList<PrintJobPrinterHintDto>? PrinterHints = null);

public record PrintJobPrinterHintDto(
    string Id,
    string DestinationName,
    string PrinterName);

/// <summary>
/// WarningMessage defaults to empty, while a fail request must state its error.
/// </summary>
public record PrintJobAckRequest(string JobId, string WarningMessage = "");
public record PrintJobFailRequest(string JobId, string ErrorMessage);
public record PrintJobMutationResponse(bool Accepted, string Status, string Message);
