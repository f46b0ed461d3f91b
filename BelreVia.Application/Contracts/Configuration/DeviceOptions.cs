namespace BelreVia.Application.Contracts.Configuration;

/// <summary>
/// The "Device" configuration section: this workstation's device code and name.
/// </summary>
public class DeviceOptions
{
    public string Code { get; set; } = string.Empty;
    public string WorkstationName { get; set; } = string.Empty;
}
