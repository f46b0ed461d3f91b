using System.Net;
using System.Text;
using BelreVia.Application.Contracts.Configuration;

namespace BelreVia.Tests.Support;

/// <summary>
/// Stands in for the back-office server: records each request (with its body read) and answers
/// with the given status and JSON.
/// </summary>
public sealed class StubHttpHandler : HttpMessageHandler
{
    private readonly HttpStatusCode _status;

    public StubHttpHandler(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        Json = json;
        _status = status;
    }

    /// <summary>
    /// The JSON answered to the next requests; a test may change it between calls.
    /// </summary>
    public string Json { get; set; }

    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public HttpRequestMessage LastRequest => Requests[^1].Request;

    public string LastBody => Requests[^1].Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return new HttpResponseMessage(_status) { Content = new StringContent(Json, Encoding.UTF8, "application/json") };
    }

    public HttpClient CreateClient() => new(this) { BaseAddress = new Uri("http://backoffice.test/") };

    public static ApiOptions Api => new() { BaseUrl = "http://backoffice.test", Database = "belrevia_db", TimeoutSeconds = 30 };

    public static DeviceOptions Device => new() { Code = "DEV-1", WorkstationName = "Till 1" };

    /// <summary>
    /// Checks what every client sends: database header, bearer token and the device query values.
    /// </summary>
    public void AssertOdooRequest(HttpMethod method, string path, string token = "token-1")
    {
        var request = LastRequest;
        Assert.Equal(method, request.Method);
        Assert.Equal(path, request.RequestUri!.AbsolutePath);
        Assert.Equal("belrevia_db", request.Headers.GetValues("X-Odoo-Database").Single());
        Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
        Assert.Equal(token, request.Headers.Authorization.Parameter);
        Assert.Contains("deviceCode=DEV-1", request.RequestUri.Query);
        Assert.Contains("workstationName=Till%201", request.RequestUri.Query);
    }
}
