namespace BelreVia.Application.Contracts.Configuration;

/// <summary>
/// The "BusinessDateChange" configuration section: which ways out of a blocked business-date change
/// the login screen offers.
/// </summary>
public class BusinessDateChangeOptions
{
    public bool AllowForceReset { get; set; }
    public bool AllowDevelopmentCacheClear { get; set; }
}
