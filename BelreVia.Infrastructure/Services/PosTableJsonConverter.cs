using System.Text.Json;
using System.Text.Json.Serialization;
using BelreVia.Core.Entities;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Reads a table entry of the bootstrap and workstation payloads with the same rules as the
/// table-availability client: ids as numbers or strings, false read as empty text, derived flags.
/// </summary>
public sealed class PosTableJsonConverter : JsonConverter<PosTable>
{
    public override PosTable Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return OdooTableAvailabilityApiClient.ReadTable(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, PosTable value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value);
}
