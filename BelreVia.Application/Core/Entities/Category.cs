/*
 * A catalog category with a local Id and an ExternalId; ImageUrl is null when no image is set.
 */
namespace BelreVia.Core.Entities;

public class Category
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
