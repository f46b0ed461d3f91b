using System;
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Services
{
    /// <summary>
    /// Notification payload for a print job that printed successfully locally but failed POS <c>/ack</c> (banner / history).
    /// </summary>
    public sealed class PrintJobWarningEventArgs : EventArgs
    {
        /// <summary>
        /// Null warningMessage is stored as an empty string, so handlers can show WarningMessage
        /// without a null check; job is stored as passed.
        /// </summary>
        public PrintJobWarningEventArgs(PrintJobDto job, string warningMessage)
        {
            Job = job;
            WarningMessage = warningMessage ?? string.Empty;
        }

        public PrintJobDto Job { get; }

        public string WarningMessage { get; }
    }

    /// <summary>
    /// Print failure notification with print vs /fail separation, payload summary, and printer hint.
    /// </summary>
    public sealed class PrintJobFailureEventArgs : EventArgs
    {
        public PrintJobFailureEventArgs(
            PrintJobDto job,
            Exception printException,
            Exception? failAckException,
            string? failEndpointMessage,
            string? payloadSummary = null,
            string? printerName = null)
        {
            Job = job;
            PrintException = printException;
            FailAckException = failAckException;
            // Null failEndpointMessage becomes an empty string, unlike the two exceptions and the
            // optional summary and printer, which keep whatever was passed, including null.
            FailEndpointMessage = failEndpointMessage ?? string.Empty;
            PayloadSummary = payloadSummary;
            PrinterName = printerName;
        }

        public PrintJobDto Job { get; }

        public Exception PrintException { get; }

        /// <summary>
        /// Kept apart from PrintException so a handler can tell the print error from the error
        /// reporting the failure.
        /// </summary>
        public Exception? FailAckException { get; }

        public string FailEndpointMessage { get; }

        /// <summary>Optional summary of the print payload.</summary>
        public string? PayloadSummary { get; }

        /// <summary>Optional name of the printer involved in the failure.</summary>
        public string? PrinterName { get; }
    }
}
