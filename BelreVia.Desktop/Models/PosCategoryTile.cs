/*
 * Data for a POS category tile: name, image URL and product count.
 */
namespace BelreVia.Desktop.Models;

public class PosCategoryTile
{
    public string Name { get; set; } = string.Empty;

    public string ImageUrl { get; set; } = string.Empty;

    public int ProductCount { get; set; }
}
