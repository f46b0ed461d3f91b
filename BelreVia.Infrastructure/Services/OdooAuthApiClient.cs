/*
 * Wraps the backend's login, logout and POS session endpoints over one HttpClient. Login and
 * logout build their requests inline, while every session call passes through
 * SendSessionActionAsync and SendAsync, which fill blank device fields from DeviceOptions, add the
 * database header and bearer token, and deserialize with web JSON defaults. Each call reads the
 * body as text before checking the status, so a failed response becomes an OdooHttpException from
 * BuildHttpException. That exception prefers a "message" or "error" string found in a JSON body.
 * The PosSessionActionRequest overloads map onto the typed open call, or only read the session
 * status.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelreVia.Infrastructure.Services;

public class OdooAuthApiClient : IAuthApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooAuthApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    /// <summary>
    /// Sends the login POST without a bearer token. The database comes from the request, or from
    /// ApiOptions when blank, and the same value goes into both the body and the X-Odoo-Database
    /// header.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        // The with-expression copies the record, so the caller's request is left unchanged. For
        // example, a DeviceCode of "  " is replaced by DeviceOptions.Code, while a non-blank value
        // is kept.
        var effectiveRequest = request with
        {
            Database = string.IsNullOrWhiteSpace(request.Database) ? _apiOptions.Database : request.Database,
            DeviceCode = string.IsNullOrWhiteSpace(request.DeviceCode) ? _deviceOptions.Code : request.DeviceCode,
            WorkstationName = string.IsNullOrWhiteSpace(request.WorkstationName) ? _deviceOptions.WorkstationName : request.WorkstationName
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/auth/login")
        {
            Content = JsonContent.Create(effectiveRequest)
        };
        // The header is added here rather than through AddHeaders so that it matches a database
        // given in the request, not just the configured one.
        message.Headers.Add("X-Odoo-Database", effectiveRequest.Database);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // The body is read before the status check so that the error path can include it in the
        // exception.
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw BuildHttpException(response, rawBody, "Odoo login");
        }

        // A fresh options object is built on each call. The fallback throw fires only when
        // deserialization yields null, which happens when the body is the JSON literal null.
        return JsonSerializer.Deserialize<LoginResponse>(rawBody, new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidOperationException("Empty login response from POS Express backend.");
    }

    /// <summary>
    /// Unlike login, headers come from AddHeaders, so the database is always the configured one and
    /// the token is sent as a bearer when it is not blank.
    /// </summary>
    public async Task<LogoutResponse> LogoutAsync(string accessToken, LogoutRequest request, CancellationToken cancellationToken = default)
    {
        var effectiveRequest = request with
        {
            DeviceCode = string.IsNullOrWhiteSpace(request.DeviceCode) ? _deviceOptions.Code : request.DeviceCode,
            WorkstationName = string.IsNullOrWhiteSpace(request.WorkstationName) ? _deviceOptions.WorkstationName : request.WorkstationName
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/auth/logout")
        {
            Content = JsonContent.Create(effectiveRequest)
        };
        AddHeaders(message, accessToken);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw BuildHttpException(response, rawBody, "Odoo logout");
        }

        return JsonSerializer.Deserialize<LogoutResponse>(rawBody, new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidOperationException("Empty logout response from POS Express backend.");
    }

    /// <summary>
    /// This is a GET with no body. Null option values become empty strings before escaping, and the
    /// username parameter is added only when it is not blank. For example, the username "a b"
    /// appends "&amp;username=a%20b".
    /// </summary>
    public Task<PosSessionStatusResponse> GetPosSessionStatusAsync(string accessToken, string username = "", CancellationToken cancellationToken = default)
    {
        var deviceCode = Uri.EscapeDataString(_deviceOptions.Code ?? string.Empty);
        var workstationName = Uri.EscapeDataString(_deviceOptions.WorkstationName ?? string.Empty);
        var usernameQuery = string.IsNullOrWhiteSpace(username)
            ? string.Empty
            : $"&username={Uri.EscapeDataString(username)}";

        return SendAsync<PosSessionStatusResponse>(
            HttpMethod.Get,
            $"api/belrevia/session/status?deviceCode={deviceCode}&workstationName={workstationName}{usernameQuery}",
            accessToken,
            null,
            "Odoo POS session status",
            cancellationToken);
    }

    /// <summary>
    /// This call and the next three all post through SendSessionActionAsync, which fills blank
    /// device code and workstation name before sending.
    /// </summary>
    public Task<PosSessionActionResponse> EmployeeCashierLoginAsync(string accessToken, EmployeeCashierLoginRequest request, CancellationToken cancellationToken = default)
        => SendSessionActionAsync<PosSessionActionResponse, EmployeeCashierLoginRequest>(
            "api/belrevia/auth/employee-login",
            accessToken,
            request,
            "Odoo employee cashier login",
            cancellationToken);

    public Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionOpenRequest request, CancellationToken cancellationToken = default)
        => SendSessionActionAsync<PosSessionActionResponse, PosSessionOpenRequest>(
            "api/belrevia/session/open",
            accessToken,
            request,
            "Odoo open POS session",
            cancellationToken);

    public Task<PosSessionClosingReportResponse> GetPosSessionClosingReportAsync(string accessToken, PosSessionClosingReportRequest request, CancellationToken cancellationToken = default)
        => SendSessionActionAsync<PosSessionClosingReportResponse, PosSessionClosingReportRequest>(
            "api/belrevia/session/closing-report",
            accessToken,
            request,
            "Odoo POS session closing report",
            cancellationToken);

    public Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionCloseRequest request, CancellationToken cancellationToken = default)
        => SendSessionActionAsync<PosSessionActionResponse, PosSessionCloseRequest>(
            "api/belrevia/session/close",
            accessToken,
            request,
            "Odoo close POS session",
            cancellationToken);

    /// <summary>
    /// Maps the generic action request onto PosSessionOpenRequest, filling its fourth and fifth
    /// positions with 0m and an empty string. It then reuses the typed open call, so blank device
    /// fields still get their defaults.
    /// </summary>
    public Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
        => OpenPosSessionAsync(
            accessToken,
            new PosSessionOpenRequest(request.Username, request.ManagerApprovalToken, 0m, string.Empty, request.DeviceCode, request.WorkstationName),
            cancellationToken);

    /// <summary>
    /// This overload never posts to the close endpoint. It only fetches the current status and
    /// returns it inside a PosSessionActionResponse whose first argument is false, along with a
    /// message that points to the reconciliation flow.
    /// </summary>
    public async Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
    {
        var status = await GetPosSessionStatusAsync(accessToken, request.Username, cancellationToken);
        return new PosSessionActionResponse(false, "Use the POS Express session reconciliation flow to close this session.", status, 0, false, "");
    }

    /// <summary>
    /// Has the same effect as the PosSessionActionRequest overload of OpenPosSessionAsync.
    /// </summary>
    public Task<PosSessionActionResponse> StartNewPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
        => OpenPosSessionAsync(accessToken, request, cancellationToken);

    /// <summary>
    /// TRequest is unconstrained, so the runtime type is matched. Each of the four known request
    /// records gets blank DeviceCode and WorkstationName replaced from DeviceOptions, while any
    /// other type is sent as it is.
    /// </summary>
    private Task<TResponse> SendSessionActionAsync<TResponse, TRequest>(string path, string accessToken, TRequest request, string operation, CancellationToken cancellationToken)
    {
        object effectiveRequest = request switch
        {
            PosSessionOpenRequest open => open with
            {
                DeviceCode = string.IsNullOrWhiteSpace(open.DeviceCode) ? _deviceOptions.Code : open.DeviceCode,
                WorkstationName = string.IsNullOrWhiteSpace(open.WorkstationName) ? _deviceOptions.WorkstationName : open.WorkstationName
            },
            EmployeeCashierLoginRequest employee => employee with
            {
                DeviceCode = string.IsNullOrWhiteSpace(employee.DeviceCode) ? _deviceOptions.Code : employee.DeviceCode,
                WorkstationName = string.IsNullOrWhiteSpace(employee.WorkstationName) ? _deviceOptions.WorkstationName : employee.WorkstationName
            },
            PosSessionClosingReportRequest report => report with
            {
                DeviceCode = string.IsNullOrWhiteSpace(report.DeviceCode) ? _deviceOptions.Code : report.DeviceCode,
                WorkstationName = string.IsNullOrWhiteSpace(report.WorkstationName) ? _deviceOptions.WorkstationName : report.WorkstationName
            },
            PosSessionCloseRequest close => close with
            {
                DeviceCode = string.IsNullOrWhiteSpace(close.DeviceCode) ? _deviceOptions.Code : close.DeviceCode,
                WorkstationName = string.IsNullOrWhiteSpace(close.WorkstationName) ? _deviceOptions.WorkstationName : close.WorkstationName
            },
            _ => request!
        };

        return SendAsync<TResponse>(HttpMethod.Post, path, accessToken, effectiveRequest, operation, cancellationToken);
    }

    /// <summary>
    /// The shared send path: JSON content is attached only when a body is given, headers are added,
    /// the body is read as text, and a non-success status is turned into an exception before any
    /// deserialization.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, string accessToken, object? body, string operation, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            message.Content = JsonContent.Create(body);
        }

        AddHeaders(message, accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw BuildHttpException(response, rawBody, operation);
        }

        var result = JsonSerializer.Deserialize<T>(rawBody, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (result is null)
        {
            // The operation label is put into the text, for example "Empty Odoo close POS session
            // response from POS Express backend.".
            throw new InvalidOperationException($"Empty {operation} response from POS Express backend.");
        }

        return result;
    }

    /// <summary>
    /// The database header is always added. Authorization is set only for a non-blank token, so an
    /// empty token sends the request with no bearer header.
    /// </summary>
    private void AddHeaders(HttpRequestMessage message, string accessToken)
    {
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// The backend's own message replaces the generic text when one is found. For example, a 500
    /// response with an HTML body gives "Odoo logout failed status=500 Internal Server Error:
    /// &lt;html&gt;…". The raw body is kept on the exception either way.
    /// </summary>
    private static OdooHttpException BuildHttpException(HttpResponseMessage response, string rawBody, string operation)
    {
        var backendMessage = TryReadBackendMessage(rawBody);
        var message = string.IsNullOrWhiteSpace(backendMessage)
            ? $"{operation} failed status={(int)response.StatusCode} {response.ReasonPhrase}: {rawBody}"
            : backendMessage;
        // Debug.WriteLine is compiled in only for DEBUG builds.
        System.Diagnostics.Debug.WriteLine(message);
        return new OdooHttpException(response.StatusCode, rawBody, message);
    }

    private static string TryReadBackendMessage(string rawBody)
    {
        // A body starting with "<" after leading whitespace is treated as markup and is not
        // parsed.
        if (string.IsNullOrWhiteSpace(rawBody) || rawBody.TrimStart().StartsWith("<", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(rawBody);
            // "message" is checked before "error", so when both are present and non-empty,
            // "message" wins. A root that is not an object, or a value that is not a string, is skipped.
            foreach (var propertyName in new[] { "message", "error" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(propertyName, out var property)
                    && property.ValueKind == JsonValueKind.String)
                {
                    var value = property.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return string.Empty;
    }
}
