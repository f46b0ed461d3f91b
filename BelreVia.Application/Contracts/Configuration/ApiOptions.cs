namespace BelreVia.Application.Contracts.Configuration;

/// <summary>
/// The "Api" configuration section: where the back office is and which database it serves.
/// </summary>
public class ApiOptions
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; }
    public bool UseFakeBackend { get; set; }
}
