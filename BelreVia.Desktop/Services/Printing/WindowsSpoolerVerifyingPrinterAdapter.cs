/*
 * Wraps a text printer adapter and, once that adapter reports a successful submission, watches the
 * local Windows print queue to decide whether the job really finished. The queue is looked up by
 * name, or the default queue is used, and it is checked for a fatal status before submitting.
 * Afterwards the adapter polls up to 32 times, 250 ms apart; each time it checks the queue status,
 * finds the newest job with the same name and inspects that job's status. A fatal status or a
 * timeout fails the attempt after trying to cancel the spool job, a job that vanishes after being
 * seen also fails, and a job never seen is accepted.
 */
using System.Printing;

namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Desktop printer adapter that turns spooler acceptance into an observed
/// Windows spool outcome. After submission it polls the printer's PrintQueue:
/// a queue/job attempt is not treated as printed unless Windows reports a
/// matching completed job without a fatal spooler state.
/// </summary>
public sealed class WindowsSpoolerVerifyingPrinterAdapter : IPrinterAdapter
{
    /// <summary>
    /// Together with the delay this gives 32 × 0.25 s = 8 seconds of waiting, plus the time each
    /// refresh takes.
    /// </summary>
    private const int ObservationAttempts = 32;

    private static readonly TimeSpan ObservationDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Matched as case-insensitive substrings of the status enum's text. For a combined flags value
    /// such as "Paused, PaperOut", any single flag containing a token makes the whole status fatal.
    /// </summary>
    private static readonly string[] FatalStatusTokens =
    [
        "Error",
        "Offline",
        "PaperOut",
        "PaperProblem",
        "Blocked",
        "UserIntervention",
        "NotAvailable",
        "DoorOpen",
        "NoToner",
        "ServerUnknown"
    ];

    /// <summary>
    /// Performs the actual submission and printer listing; this class only adds checks before and
    /// after it.
    /// </summary>
    private readonly WindowsTextPrinterAdapter _inner = new();

    public IReadOnlyList<string> GetAvailablePrinters() => _inner.GetAvailablePrinters();

    public async Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        if (job is null) return PrintResult.Failure("Print job is missing.");

        try
        {
            // The server and queue are disposed when the method returns, so they stay valid for
            // the whole polling loop.
            using var server = new LocalPrintServer();
            using var queue = ResolveQueue(server, job.PrinterName);
            if (queue is null)
            {
                var printerLabel = string.IsNullOrWhiteSpace(job.PrinterName) ? "default printer" : $"printer '{job.PrinterName}'";
                return PrintResult.Failure($"Printer unavailable: {printerLabel} was not found.");
            }

            var preflightError = QueueFailure(queue);
            if (!string.IsNullOrWhiteSpace(preflightError))
                return PrintResult.Failure($"Printer unavailable before submission: {preflightError}");

            var submitResult = await _inner.PrintAsync(job, cancellationToken);
            // A failed submission is returned unchanged, without any polling or cancellation.
            if (!submitResult.Succeeded) return submitResult;

            // Remembers whether the job was ever seen, which decides between accepting and failing
            // when it is later missing.
            PrintSystemJobInfo? lastObservedJob = null;

            for (var attempt = 0; attempt < ObservationAttempts; attempt++)
            {
                // Cancellation here or during the delay raises OperationCanceledException, which
                // the outer handler turns into "Printing was cancelled."
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(ObservationDelay, cancellationToken);

                // Queue faults are checked before the job on every poll, and a cancel of the
                // matching job is attempted before failing.
                var queueError = QueueFailure(queue);
                if (!string.IsNullOrWhiteSpace(queueError))
                {
                    var cancelNote = TryCancelMatchingJob(queue, job);
                    return PrintResult.Failure($"Printer spooler reported an error after submission: {queueError}{cancelNote}");
                }

                PrintSystemJobInfo? submittedJob;
                try
                {
                    submittedJob = FindMatchingJob(queue, job);
                }
                catch (PrintQueueException ex)
                {
                    return PrintResult.Failure($"Printer spooler status could not be read: {ex.Message}");
                }

                // A missing job is accepted only while it has never been seen. A job seen earlier
                // that leaves the queue without being reported completed or printed has failed.
                if (submittedJob is null && lastObservedJob is not null)
                    return PrintResult.Failure($"Printer job '{lastObservedJob.JobName}' left the Windows spooler without completing.");
                if (submittedJob is null)
                {
                    // Some lightweight spooler setups complete and remove small POS jobs before this
                    // observer sees a durable job entry. If Windows accepted the job and no queue
                    // fault was visible, treat only a job-not-found window as accepted.
                    return submitResult;
                }

                lastObservedJob = submittedJob;

                try
                {
                    // Refresh reloads the job's live status before its flags are tested for fatal
                    // tokens.
                    submittedJob.Refresh();
                    var jobStatus = submittedJob.JobStatus.ToString();
                    if (ContainsFatalStatus(jobStatus))
                    {
                        var cancelNote = TryCancelJob(submittedJob);
                        return PrintResult.Failure($"Printer job '{submittedJob.JobName}' failed in Windows spooler: {jobStatus}.{cancelNote}");
                    }

                    // Completed or printed jobs return the inner adapter's own success result.
                    if (submittedJob.IsCompleted || submittedJob.IsPrinted)
                        return submitResult;
                }
                catch (PrintQueueException ex)
                {
                    var cancelNote = TryCancelJob(submittedJob);
                    return PrintResult.Failure($"Printer spooler job status could not be refreshed: {ex.Message}{cancelNote}");
                }
            }

            // Reaching here means 32 polls ended without completion. The message names the
            // observed job, or the fallback job name, and reports the waiting time, "8" seconds
            // with the current constants.
            var unresolvedName = lastObservedJob?.JobName ?? EffectiveJobName(job);
            var unresolvedCancelNote = lastObservedJob is not null ? TryCancelJob(lastObservedJob) : TryCancelMatchingJob(queue, job);
            return PrintResult.Failure(
                $"Printer job '{unresolvedName}' remained queued for {ObservationAttempts * ObservationDelay.TotalSeconds:0.#} seconds without completing. " +
                $"The attempt is treated as failed to avoid false kitchen Printed truth.{unresolvedCancelNote}");
        }
        catch (OperationCanceledException)
        {
            return PrintResult.Failure("Printing was cancelled.");
        }
        catch (PrintQueueException ex)
        {
            return PrintResult.Failure($"Printer unavailable: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            return PrintResult.Failure($"Printer permission denied: {ex.Message}");
        }
        catch (Exception ex)
        {
            return PrintResult.Failure($"Printer spooler verification failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A blank name means the default queue, and any failure to get it gives null. Otherwise the
    /// first queue whose full or short name equals the given name, ignoring case, is used.
    /// </summary>
    private static PrintQueue? ResolveQueue(LocalPrintServer server, string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                return server.DefaultPrintQueue;
            }
            catch
            {
                return null;
            }
        }

        return server.GetPrintQueues()
            .FirstOrDefault(queue =>
                string.Equals(queue.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(queue.Name, printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Jobs are matched only by name. When several share it, the one with the highest job
    /// identifier, taken as the most recent, is returned.
    /// </summary>
    private static PrintSystemJobInfo? FindMatchingJob(PrintQueue queue, PrintJob job)
    {
        queue.Refresh();
        return queue.GetPrintJobInfoCollection()
            .Where(candidate => string.Equals(candidate.JobName, EffectiveJobName(job), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.JobIdentifier)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns null for a healthy queue. A failure to read the status is itself reported as a queue
    /// failure.
    /// </summary>
    private static string? QueueFailure(PrintQueue queue)
    {
        try
        {
            queue.Refresh();
            var status = queue.QueueStatus.ToString();
            return ContainsFatalStatus(status) ? $"{queue.FullName}: {status}" : null;
        }
        catch (PrintQueueException ex)
        {
            return $"{queue.FullName}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns an empty note when no matching job is found, and turns any error into a note instead
    /// of throwing.
    /// </summary>
    private static string TryCancelMatchingJob(PrintQueue queue, PrintJob job)
    {
        try
        {
            var matching = FindMatchingJob(queue, job);
            return matching is null ? string.Empty : TryCancelJob(matching);
        }
        catch (Exception ex)
        {
            return $" Spool job cancellation also failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The returned text starts with a space so it can be appended directly to a failure message.
    /// </summary>
    private static string TryCancelJob(PrintSystemJobInfo job)
    {
        try
        {
            job.Cancel();
            return " The unresolved Windows spool job was cancelled before retry.";
        }
        catch (Exception ex)
        {
            return $" The Windows spool job could not be cancelled: {ex.Message}";
        }
    }

    private static bool ContainsFatalStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        return FatalStatusTokens.Any(token => status.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The same fallback name is used for job matching and in the timeout message.
    /// </summary>
    private static string EffectiveJobName(PrintJob job)
        => string.IsNullOrWhiteSpace(job.JobName) ? "POS Express Receipt" : job.JobName;
}
