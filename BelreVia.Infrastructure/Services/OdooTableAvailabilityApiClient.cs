/*
 * Fetches table availability for the configured device and parses the body by hand with
 * JsonDocument rather than a typed deserializer. A non-success status raises OdooHttpException
 * with the status and raw body. If the document as a whole cannot be parsed, the call raises
 * InvalidOperationException with the URL and body. A single malformed table row is only logged and
 * skipped, so the rest still come back. ReadTable maps each row to a PosTable through lenient
 * helpers: property names match exactly first and then case-insensitively, values are accepted in
 * several JSON kinds, and missing fields fall back to derived values or defaults.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;

namespace BelreVia.Infrastructure.Services;

public class OdooTableAvailabilityApiClient : ITableAvailabilityApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooTableAvailabilityApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    /// <summary>
    /// currentExternalUuid is optional. When it is null or whitespace, no current-order parameters
    /// are sent.
    /// </summary>
    public async Task<TableAvailabilityResponse> GetAvailabilityAsync(string accessToken, string currentExternalUuid = null, CancellationToken cancellationToken = default)
    {
        var url = "api/belrevia/tables/availability?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName);
        if (!string.IsNullOrWhiteSpace(currentExternalUuid))
        {
            var escaped = Uri.EscapeDataString(currentExternalUuid);
            // The same escaped value is sent under three parameter names.
            url += $"&currentExternalUuid={escaped}&currentOrderExternalId={escaped}&currentOrderUuid={escaped}";
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so that error messages can include it.
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"Odoo table availability failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase}: {rawBody}";
            Debug.WriteLine(message);
            throw new OdooHttpException(response.StatusCode, rawBody, message);
        }

        // Every exception from parsing is caught, not only JsonException, and rethrown as
        // InvalidOperationException with the URL, status and body.
        try
        {
            return ParseAvailabilityResponse(rawBody, url, response);
        }
        catch (Exception ex)
        {
            var message = $"Odoo table availability JSON parse failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase}: {ex.Message}; body={rawBody}";
            Debug.WriteLine($"{message}{Environment.NewLine}{ex}");
            throw new InvalidOperationException(message, ex);
        }
    }

    private static TableAvailabilityResponse ParseAvailabilityResponse(string rawBody, string url, HttpResponseMessage response)
    {
        // JsonDocument is disposed at the end of this method. All values are pulled into the
        // PosTable objects before that happens.
        using var document = JsonDocument.Parse(rawBody);
        var root = document.RootElement;
        // A missing or blank businessDate becomes an empty string.
        var businessDate = GetString(root, "businessDate") ?? string.Empty;
        var tables = new List<PosTable>();

        // A missing "tables" property, or one that is not an array, yields an empty table list
        // rather than an error.
        if (!TryGetProperty(root, "tables", out var tablesElement) || tablesElement.ValueKind != JsonValueKind.Array)
            return new TableAvailabilityResponse(businessDate, tables);

        // rowIndex also counts skipped rows, so the logged index matches the row's position in the
        // JSON array.
        var rowIndex = 0;
        foreach (var row in tablesElement.EnumerateArray())
        {
            try
            {
                tables.Add(ReadTable(row));
            }
            catch (Exception rowEx)
            {
                Debug.WriteLine($"BelreVia table availability row parse skipped url={url} status={(int)response.StatusCode} index={rowIndex} error={rowEx.Message} row={row.GetRawText()}");
            }

            rowIndex++;
        }

        return new TableAvailabilityResponse(businessDate, tables);
    }

    /// <summary>
    /// Reads one table row; PosTableJsonConverter reads bootstrap and workstation tables with it too.
    /// </summary>
    internal static PosTable ReadTable(JsonElement row)
    {
        // The id comes from tableId, or else from id. The display name falls back from tableName
        // to name, then to the id, then to an empty string.
        var tableId = GetString(row, "tableId") ?? GetString(row, "id");
        var floorId = GetString(row, "floorId");
        var tableName = GetString(row, "tableName") ?? GetString(row, "name") ?? tableId ?? string.Empty;
        var tableNumber = GetString(row, "tableNumber");
        var reservedAt = GetDateTime(row, "reservedAt");
        // Status flags cascade when they are missing. A row with only {"tableId":"5"} is
        // available, not reserved and not occupied. A row with only "isAvailable":false is treated
        // as reserved and therefore occupied.
        var isAvailable = GetBool(row, "isAvailable") ?? true;
        var isReserved = GetBool(row, "isReserved") ?? !isAvailable;
        var isOccupied = GetBool(row, "isOccupied") ?? isReserved;

        // Absent strings become empty strings and absent numbers become 0. ExternalId falls back
        // to the table id, and both payment status and order state accept an alternate property
        // name.
        return new PosTable
        {
            Id = tableId ?? string.Empty,
            ExternalId = GetString(row, "externalId") ?? tableId ?? string.Empty,
            Name = tableName,
            TableId = tableId ?? string.Empty,
            TableName = tableName,
            TableNumber = tableNumber ?? string.Empty,
            FloorId = floorId ?? string.Empty,
            FloorName = GetString(row, "floorName") ?? string.Empty,
            IsAvailable = isAvailable,
            IsReserved = isReserved,
            IsOccupied = isOccupied,
            IsCurrentOrderTable = GetBool(row, "isCurrentOrderTable") ?? false,
            OccupiedByOrderNumber = GetString(row, "occupiedByOrderNumber") ?? string.Empty,
            OccupiedByExternalId = GetString(row, "occupiedByExternalId") ?? string.Empty,
            OccupyingPaymentStatus = GetString(row, "occupyingPaymentStatus")
                ?? GetString(row, "occupiedByPaymentStatus")
                ?? string.Empty,
            OccupyingOrderState = GetString(row, "occupyingOrderState")
                ?? GetString(row, "occupiedByState")
                ?? string.Empty,
            ReservedAt = reservedAt,
            CustomerName = GetString(row, "customerName") ?? string.Empty,
            PersonsCount = GetInt(row, "personsCount") ?? 0,
            TotalAmount = GetDecimal(row, "totalAmount") ?? 0m
        };
    }

    /// <summary>
    /// An exact-name lookup is tried first. Only if it fails are the properties scanned
    /// case-insensitively, so "TableId" satisfies a request for "tableId", and the first match in
    /// document order wins. A non-object element returns false with a default value.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value))
            return true;

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A blank string maps to null. A number maps to its raw text, so 12.50 yields "12.50". True
    /// maps to "true", while false, null and other kinds map to null.
    /// </summary>
    private static string GetString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
            return null;

        return property.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(property.GetString()) ? null : property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => null,
            JsonValueKind.Null => null,
            _ => null,
        };
    }

    /// <summary>
    /// Strings go through bool.TryParse, so "True" and "false" work but "1" gives null. Whole
    /// numbers map nonzero to true, and a fractional number such as 2.5 gives null.
    /// </summary>
    private static bool? GetBool(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
            return null;

        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(property.GetString(), out var parsed) => parsed,
            JsonValueKind.Number when property.TryGetInt32(out var number) => number != 0,
            _ => null,
        };
    }

    /// <summary>
    /// A number with a fraction, or one outside the int range, gives null. Numeric strings such as
    /// "7" are parsed with the current culture.
    /// </summary>
    private static int? GetInt(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
            return null;

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(property.GetString(), out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// Strings are parsed with decimal.TryParse using the current culture, and unparseable values
    /// give null.
    /// </summary>
    private static decimal? GetDecimal(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
            return null;

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetDecimal(out var number) => number,
            JsonValueKind.String when decimal.TryParse(property.GetString(), out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// The value is read through GetString, so it also accepts non-string JSON kinds as text. A
    /// string carrying an offset is converted to the machine's local time, and one without an
    /// offset is taken as local.
    /// </summary>
    private static DateTime? GetDateTime(JsonElement element, string propertyName)
    {
        var value = GetString(element, propertyName);
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (DateTimeOffset.TryParse(value, out var parsed))
            return parsed.LocalDateTime;

        return null;
    }
}
