using System.Net;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// A back-office call answered with a non-success status; the raw body is kept for callers that
/// read the server's own message from it.
/// </summary>
public class OdooHttpException : HttpRequestException
{
    public OdooHttpException(HttpStatusCode statusCode, string responseBody, string message)
        : base(message, null, statusCode)
    {
        ResponseBody = responseBody;
    }

    public string ResponseBody { get; }
}

public static class OdooHttpResponseExtensions
{
    /// <summary>
    /// Throws OdooHttpException with the body when the status is not a success; a success leaves
    /// the content unread.
    /// </summary>
    public static async Task EnsureOdooSuccessAsync(this HttpResponseMessage response, string operation, CancellationToken cancellationToken = default)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = $"{operation} failed status={(int)response.StatusCode} {response.ReasonPhrase}: {rawBody}";
        System.Diagnostics.Debug.WriteLine(message);
        throw new OdooHttpException(response.StatusCode, rawBody, message);
    }
}
