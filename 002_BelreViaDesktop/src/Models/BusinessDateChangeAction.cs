using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Domain.Enums;

namespace BelreVia.Desktop.Models;

/// <summary>
/// Response to a business date change; None is the default value.
/// </summary>
public enum BusinessDateChangeAction
{
    None,
    RetrySync,
    ExportUnsyncedOrders,
    ForceReset
}
