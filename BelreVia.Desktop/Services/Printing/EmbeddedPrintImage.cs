/*
 * Carries one image's raw bytes plus its key, MIME type and alignment text.
 */
namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Record equality compares Data by array reference, not by byte contents.
/// </summary>
public record EmbeddedPrintImage(string SourceKey, string MimeType, string Alignment, byte[] Data);
