/*
 * Outcome of a print attempt, created only through the three static factories because the
 * constructor is private.
 */
namespace BelreVia.Desktop.Services.Printing;

public class PrintResult
{
    private PrintResult(bool succeeded, bool skipped, string message)
    {
        Succeeded = succeeded;
        Skipped = skipped;
        Message = message;
    }

    public bool Succeeded { get; }
    public bool Skipped { get; }
    public string Message { get; }

    public static PrintResult Success(string message) => new(true, false, message);
    /// <summary>
    /// Succeeded is false here as in Failure, so callers must read Skipped to tell the two apart.
    /// </summary>
    public static PrintResult SkippedResult(string message) => new(false, true, message);
    public static PrintResult Failure(string message) => new(false, false, message);
}
