/*
 * The outcome returned by a print config refresh.
 */
using System;

namespace BelreVia.Desktop.Services.Printing;

public record RefreshPreparationPrintConfigResult(bool Success, string Message, int PrinterCount, DateTime SyncedAtUtc);
