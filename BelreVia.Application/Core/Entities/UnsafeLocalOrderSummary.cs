namespace BelreVia.Core.Entities;

/// <summary>
/// Count and total amount of local orders that have not safely reached the server.
/// </summary>
public record UnsafeLocalOrderSummary(int Count, decimal TotalAmount);
