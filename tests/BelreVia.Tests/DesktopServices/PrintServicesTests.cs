/*
 * Tests two desktop printing services against in-memory collaborators. These are a settings store
 * that clones on load and save, a printer that records every job and fails any whose text contains
 * Jammed, and API clients that record what they were asked. The first test feeds pending
 * back-office jobs through PrintJobProcessorService. That service takes the access token from a
 * real SQLite session, prints through PosPrintingService, then acknowledges or fails each job with
 * the API. The second test copies preparation printers and print templates from the workstation
 * config into the stored print settings, then records a failed refresh on top.
 */
#pragma warning disable CA1416 // the desktop assembly targets Windows; these classes need no WPF at run time
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Infrastructure.Persistence;
using Microsoft.Extensions.Options;

namespace BelreVia.Tests.DesktopServices;

public class PrintServicesTests
{
    /// <summary>
    /// Cloning on both load and save means a caller's edits to loaded settings change nothing until
    /// Save. Stored returns the saved copy uncloned, so assertions see exactly what was written.
    /// </summary>
    private sealed class MemoryStore(PrintSettings settings) : IPrintSettingsStore
    {
        public PrintSettings Stored => settings;
        public PrintSettings Load() => settings.Clone();
        public void Save(PrintSettings value) => settings = value.Clone();
    }

    /// <summary>A printer that jams on any ticket naming "Jammed".</summary>
    private sealed class Printer : IPrinterAdapter
    {
        public List<PrintJob> Jobs { get; } = new();
        public IReadOnlyList<string> GetAvailablePrinters() => ["Kitchen"];
        public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
        {
            Jobs.Add(job);
            // Success or failure depends only on the rendered text, so a product name inside the
            // job decides which job jams.
            return Task.FromResult(job.Content.Contains("Jammed") ? PrintResult.Failure("Paper jam") : PrintResult.Success("printed"));
        }
    }

    private sealed class JobsApi(params PrintJobDto[] jobs) : IPrintJobsApiClient
    {
        public List<string> Calls { get; } = new();
        public Task<IReadOnlyList<PrintJobDto>> GetPendingPrintJobsAsync(string accessToken, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<PrintJobDto>>(accessToken == "tok" ? jobs : []);
        public Task<PrintJobMutationResponse> AckPrintJobAsync(string jobId, string accessToken, CancellationToken cancellationToken = default, string warningMessage = "")
        {
            Calls.Add("ack " + jobId);
            return Task.FromResult(new PrintJobMutationResponse(true, "printed", "ok"));
        }
        public Task<PrintJobMutationResponse> FailPrintJobAsync(string jobId, string errorMessage, string accessToken, CancellationToken cancellationToken = default)
        {
            Calls.Add($"fail {jobId}: {errorMessage}");
            return Task.FromResult(new PrintJobMutationResponse(true, "failed", "noted"));
        }
    }

    private sealed class WorkstationApi(WorkstationConfigResponse config) : IWorkstationApiClient
    {
        public string? Asked { get; private set; }
        public Task<WorkstationConfigResponse> GetConfigAsync(string deviceCode, string workstationName, string accessToken, CancellationToken cancellationToken = default)
        {
            Asked = $"{deviceCode}/{workstationName}/{accessToken}";
            return Task.FromResult(config);
        }
    }

    /// <summary>
    /// A kitchen job with one line of quantity 2; the second line field, empty here, is the product
    /// id that the receipt job below sets to p9.
    /// </summary>
    private static PrintJobDto Job(string id, string product)
        => new(id, "Job " + id, "CC-" + id, "Main", "Nour", "0100", "Street 1", "delivery", "", "", "new", "kitchen", 1,
            [new PrintJobLineDto("l1", "", product, "", "", 2m, "")]);

    [Fact]
    public async Task Pending_back_office_jobs_are_printed_and_acknowledged_or_reported_as_failed()
    {
        var database = new SqliteLocalDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "pos.db"));
        await database.InitializeAsync();
        await database.SaveSessionAsync(new UserSession { AccessToken = "tok" });
        var printer = new Printer();
        // Printing is enabled with Kitchen, the only name the printer reports, so each job below
        // goes to Kitchen.
        var printing = new PosPrintingService(new MemoryStore(new PrintSettings { Enabled = true, PrinterName = "Kitchen" }), new TextReceiptRenderer(), printer);
        // A receipt-scope job is never routed, so its product ids do not make it fail strict routing.
        var receiptJob = Job("9", "Koshari") with { PrintScope = "receipt", Lines = [new PrintJobLineDto("l1", "p9", "Koshari", "", "", 1m, "")] };
        var api = new JobsApi(Job("7", "Falafel"), Job("8", "Jammed Wrap"), receiptJob);
        var service = new PrintJobProcessorService(database, api, printing);
        var failures = new List<PrintJobFailureEventArgs>();
        // Each failure event carries the job, the printer's error, and the message the fail
        // endpoint sent back.
        service.PrintJobFailed += (_, e) => failures.Add(e);

        // Jobs run in the order received: 7 prints and is acknowledged, 8 jams and is reported
        // failed, 9 prints and is acknowledged, giving 2 printed and 1 failed.
        var summary = await service.CheckAndPrintPendingJobsAsync();

        Assert.Equal("Print jobs complete. Printed 2, failed 1.", summary);
        Assert.Equal(["ack 7", "fail 8: Paper jam", "ack 9"], api.Calls);
        Assert.Equal(["Kitchen", "Kitchen", "Kitchen"], printer.Jobs.Select(x => x.PrinterName));
        Assert.Contains("Falafel", printer.Jobs[0].Content);
        var failure = Assert.Single(failures);
        Assert.Equal(("8", "Paper jam", "noted"), (failure.Job.JobId, failure.PrintException.Message, failure.FailEndpointMessage));
    }

    [Fact]
    public async Task The_refresh_stores_preparation_printers_and_templates_from_the_workstation_config()
    {
        var store = new MemoryStore(new PrintSettings { PrinterName = "Receipt" });
        var printing = new PosPrintingService(store, new TextReceiptRenderer(), new Printer());
        // The config holds one active preparation printer routing one category, one receipt
        // template at version 3 with one image resource, and runtime mode CallCenter.
        var api = new WorkstationApi(new WorkstationConfigResponse("WS-1", "Front", "BR01", "POS1", true, "PL", "EGP", "A", 4, 1,
            PreparationPrinters: [new PreparationPrinterConfigDto("1", "Grill", "Grill Printer", true, [new PreparationRouteCategoryDto("c1", "Burgers")], [])],
            RuntimeMode: "CallCenter",
            PrintTemplates: [new PrintTemplateDto("t1", "Receipt", "RCPT", "receipt", "80mm", "en", "ltr", "<receipt/>", 3, true, "",
                ImageResources: [new PrintTemplateImageResourceDto("logo", "logo.png", "image/png", "AAA=", "x", "")])]));
        // Device options supply the code and workstation name that the config request sends along
        // with the token.
        var service = new PreparationPrintConfigRefreshService(api, printing, Options.Create(new DeviceOptions { Code = "WS-1", WorkstationName = "Front" }));

        var result = await service.RefreshAsync("tok");

        // The request carries code, workstation name and token in that order, and the one
        // preparation printer is counted.
        Assert.Equal(("WS-1/Front/tok", 1, true), (api.Asked, result.PrinterCount, result.Success));
        var saved = store.Stored;
        var printerConfig = Assert.Single(saved.PreparationPrinters);
        Assert.Equal(("Grill Printer", "Burgers"), (printerConfig.WindowsPrinterName, Assert.Single(printerConfig.Categories).Name));
        var template = Assert.Single(saved.PrintTemplates);
        Assert.Equal(("receipt", 3, "<receipt/>", "AAA="), (template.TemplateType, template.Version, template.XmlBody, Assert.Single(template.ImageResources).Base64Data));
        // Both sections are marked Synced, and the receipt printer name already in settings
        // survives the refresh.
        Assert.Equal(("Synced", "Synced", "CallCenter", "Receipt"), (saved.PreparationConfigStatus, saved.PrintTemplatesStatus, saved.RuntimeMode, saved.PrinterName));

        // A failed refresh stores the exception message as the last error of both sections and
        // marks preparation config Failed, while the printer saved earlier is kept.
        service.MarkRefreshFailed(new HttpRequestException("offline"));

        Assert.Equal(("Failed", "offline", "offline"), (store.Stored.PreparationConfigStatus, store.Stored.PreparationConfigLastError, store.Stored.PrintTemplatesLastError));
        Assert.Single(store.Stored.PreparationPrinters);
    }
}
