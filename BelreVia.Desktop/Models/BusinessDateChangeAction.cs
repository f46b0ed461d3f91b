/*
 * Named actions for handling a business-date change, including retrying sync and forcing a reset.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Models;

public enum BusinessDateChangeAction
{
    None,
    RetrySync,
    ExportUnsyncedOrders,
    ForceReset
}
