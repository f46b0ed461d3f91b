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
}
