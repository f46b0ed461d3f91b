using System.IO;
using System.Windows;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;
using BelreVia.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelreVia.Desktop;

/// <summary>
/// The program's start: builds configuration and services, then opens the login window.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// The services every window and view model resolves; set once at start-up.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        // The local store lives in the user's local application data, e.g.
        // %LOCALAPPDATA%\BelreVia\belrevia.db.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreVia");
        Directory.CreateDirectory(dataFolder);

        var services = new ServiceCollection();
        services.AddBelreViaInfrastructure(configuration, Path.Combine(dataFolder, "belrevia.db"));
        services.AddSingleton<IPrintSettingsStore, JsonPrintSettingsStore>();
        services.AddSingleton<IReceiptRenderer, TextReceiptRenderer>();
        services.AddSingleton<IPrinterAdapter, WindowsSpoolerVerifyingPrinterAdapter>();
        services.AddSingleton<IPosPrintingService, PosPrintingService>();
        services.AddSingleton<PrintJobProcessorService>();
        services.AddSingleton<PreparationPrintConfigRefreshService>();
        Services = services.BuildServiceProvider();

        await Services.GetRequiredService<ILocalDatabase>().InitializeAsync();
        new LoginWindow().Show();
    }
}
