/*
 * Records that carry a print template's layout settings, XML body and version, plus optional
 * header, footer and extra images as Base64 text.
 */
using System.Collections.Generic;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// When the trailing arguments are left out, the header and footer images are empty strings and
/// ImageResources is null, so code reading it must allow for null.
/// </summary>
public record PrintTemplateDto(
    string Id,
    string Name,
    string Code,
    string TemplateType,
    string PaperWidth,
    string Language,
    string Direction,
    string XmlBody,
    int Version,
    bool IsDefault,
    string UpdatedAtUtc,
    string HeaderImageBase64 = "",
    string FooterImageBase64 = "",
    IReadOnlyList<PrintTemplateImageResourceDto> ImageResources = null);

/// <summary>
/// One image as Base64 data, with its source key, file name, MIME type, checksum and update time,
/// all as strings.
/// </summary>
public record PrintTemplateImageResourceDto(
    string SourceKey,
    string Filename,
    string MimeType,
    string Base64Data,
    string Checksum,
    string UpdatedAtUtc);
