/*
 * Fetches the workstation's config from the back-office API, using the device code and workstation
 * name from DeviceOptions. It copies the config's workstation, dine-in service, preparation
 * printer and print template values onto a clone of the current print settings, then saves that
 * clone through the printing service. Because the work happens on a clone, the live settings are
 * replaced only at SaveSettings, after every field has been set. RefreshAsync catches no errors,
 * so a failure escapes to the caller, which can then call MarkRefreshFailed on its own.
 */
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using BelreVia.Desktop.Services.Printing;
using Microsoft.Extensions.Options;

namespace BelreVia.Desktop.Services;

/// <summary>
/// Reads this workstation's config from the back office and stores its preparation printers,
/// print templates and workstation print options into the print settings.
/// </summary>
public class PreparationPrintConfigRefreshService(
    IWorkstationApiClient workstationApiClient,
    IPosPrintingService printingService,
    IOptions<DeviceOptions> deviceOptions)
{
    public async Task<RefreshPreparationPrintConfigResult> RefreshAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        var device = deviceOptions.Value;
        var config = await workstationApiClient.GetConfigAsync(device.Code, device.WorkstationName, accessToken, cancellationToken);
        // One timestamp is taken after the fetch and shared by both sync times and the result, so
        // printers and templates report the same moment.
        var syncedAtUtc = DateTime.UtcNow;

        var settings = printingService.Settings.Clone();
        settings.WorkstationCode = config.DeviceCode;
        settings.WorkstationName = config.WorkstationName;
        settings.WorkstationType = config.WorkstationType;
        settings.RuntimeMode = config.RuntimeMode;
        settings.DineInServiceEnabled = config.DineInServiceEnabled;
        settings.DineInServiceMode = config.DineInServiceMode;
        settings.DineInServiceFixedAmount = config.DineInServiceFixedAmount;
        settings.DineInServicePercent = config.DineInServicePercent;
        settings.DineInServiceApplyOn = config.DineInServiceApplyOn;
        settings.EnableReceiptReprint = config.EnableReceiptReprint;

        // A null printer, category or override list from the API becomes an empty list, and each
        // entry is copied into the local config types rather than stored as received.
        settings.PreparationPrinters = (config.PreparationPrinters ?? [])
            .Select(printer => new PreparationPrinterConfig
            {
                Id = printer.Id,
                Name = printer.Name,
                WindowsPrinterName = printer.WindowsPrinterName,
                IsActive = printer.IsActive,
                Categories = (printer.Categories ?? []).Select(x => new PreparationRouteCategory { Id = x.Id, Name = x.Name }).ToList(),
                ProductOverrides = (printer.ProductOverrides ?? []).Select(x => new PreparationRouteProduct { Id = x.Id, Name = x.Name }).ToList()
            })
            .ToList();
        // Routing is switched on whenever at least one printer came back, whether or not any of
        // them is active, and zero printers turns it off.
        settings.PreparationRoutingEnabled = settings.PreparationPrinters.Count > 0;
        settings.PreparationConfigSyncedAtUtc = syncedAtUtc;
        settings.PreparationConfigStatus = "Synced";
        settings.PreparationConfigLastError = string.Empty;

        settings.PrintTemplates = (config.PrintTemplates ?? [])
            .Select(template => new CachedPrintTemplate
            {
                Code = template.Code,
                TemplateType = template.TemplateType,
                Version = template.Version,
                XmlBody = template.XmlBody,
                HeaderImageBase64 = template.HeaderImageBase64,
                FooterImageBase64 = template.FooterImageBase64,
                ImageResources = (template.ImageResources ?? [])
                    .Select(x => new CachedPrintTemplateImageResource { SourceKey = x.SourceKey, MimeType = x.MimeType, Base64Data = x.Base64Data })
                    .ToList()
            })
            .ToList();
        settings.PrintTemplatesSyncedAtUtc = syncedAtUtc;
        settings.PrintTemplatesStatus = "Synced";
        settings.PrintTemplatesLastError = string.Empty;

        printingService.SaveSettings(settings);

        // Success is always true here, because a failing fetch throws out of the method instead of
        // returning a false result.
        return new RefreshPreparationPrintConfigResult(
            true,
            $"{settings.PreparationPrinters.Count} preparation printer(s) and {settings.PrintTemplates.Count} print template(s) synced.",
            settings.PreparationPrinters.Count,
            syncedAtUtc);
    }

    /// <summary>
    /// Keeps the last stored printers and templates, and records the error in both status fields.
    /// </summary>
    public void MarkRefreshFailed(Exception exception)
    {
        var settings = printingService.Settings.Clone();
        settings.PreparationConfigStatus = "Failed";
        settings.PreparationConfigLastError = exception.Message;
        settings.PrintTemplatesStatus = "Failed";
        settings.PrintTemplatesLastError = exception.Message;
        printingService.SaveSettings(settings);
    }
}
