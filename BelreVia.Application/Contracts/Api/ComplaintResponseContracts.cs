/*
 * Response shapes for complaint actions: a replacement outcome with an optional follow-up order
 * and its amounts, or just the updated complaint.
 */
namespace BelreVia.Application.Contracts.Api;
public record ComplaintReplacementResponse(
    bool Created,
    string Message,
    string? FollowupOrderId,
    string? FollowupOrderName,
    decimal ReplacementValue,
    decimal AmountDue,
    ComplaintDetailDto Complaint);

public record ComplaintMutationResponse(ComplaintDetailDto Complaint);
