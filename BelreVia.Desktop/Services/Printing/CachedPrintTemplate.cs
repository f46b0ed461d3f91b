/*
 * Holds a print template as stored in the print settings, with its XML body, optional header and
 * footer images, and named image resources. Clone returns a copy that has its own resource list.
 */
namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// A print template kept with the print settings; the highest Version of a TemplateType is used.
/// </summary>
public class CachedPrintTemplate
{
    public string Code { get; set; } = string.Empty;
    public string TemplateType { get; set; } = string.Empty;
    public int Version { get; set; }
    public string XmlBody { get; set; } = string.Empty;
    public string HeaderImageBase64 { get; set; } = string.Empty;
    public string FooterImageBase64 { get; set; } = string.Empty;
    public List<CachedPrintTemplateImageResource> ImageResources { get; set; } = new();

    public CachedPrintTemplate Clone()
    {
        return new CachedPrintTemplate
        {
            Code = Code,
            TemplateType = TemplateType,
            Version = Version,
            XmlBody = XmlBody,
            HeaderImageBase64 = HeaderImageBase64,
            FooterImageBase64 = FooterImageBase64,
            ImageResources = ImageResources
                .Select(x => new CachedPrintTemplateImageResource { SourceKey = x.SourceKey, MimeType = x.MimeType, Base64Data = x.Base64Data })
                .ToList()
        };
    }
}

/// <summary>
/// An image that a template refers to by key, with its MIME type and base64 data.
/// </summary>
public class CachedPrintTemplateImageResource
{
    public string SourceKey { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string Base64Data { get; set; } = string.Empty;
}
