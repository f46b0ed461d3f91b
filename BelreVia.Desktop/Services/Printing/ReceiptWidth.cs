/*
 * Receipt width choices, named by paper size in millimetres.
 */
namespace BelreVia.Desktop.Services.Printing;

public enum ReceiptWidth
{
    Mm58,
    Mm80
}
