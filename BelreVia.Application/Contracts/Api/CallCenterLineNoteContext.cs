using System.Collections.Concurrent;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Call-center cart line notes kept per product id, so the transfer can send them with the lines.
/// A null product id counts as the empty key.
/// </summary>
public static class CallCenterLineNoteContext
{
    private static readonly ConcurrentDictionary<string, string> Notes = new();

    public static string Get(string? productId)
        => Notes.TryGetValue(productId ?? string.Empty, out var note) ? note : string.Empty;

    /// <summary>
    /// A blank note removes the product's entry.
    /// </summary>
    public static void Set(string? productId, string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
            Notes.TryRemove(productId ?? string.Empty, out _);
        else
            Notes[productId ?? string.Empty] = note;
    }

    /// <summary>
    /// Lines without a note of their own get the note held for their product.
    /// </summary>
    public static IReadOnlyList<CallCenterTransferLineRequest>? Apply(IReadOnlyList<CallCenterTransferLineRequest>? lines)
        => lines?.Select(line => string.IsNullOrWhiteSpace(line.Note) ? line with { Note = Get(line.ProductId) } : line).ToList();

    public static void Clear(IEnumerable<string?> productIds)
    {
        foreach (var productId in productIds)
            Notes.TryRemove(productId ?? string.Empty, out _);
    }
}
