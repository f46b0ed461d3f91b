/*
 * Reads string properties that the back office may send as text, null or false, turning null and
 * false into an empty string and rejecting any other token.
 */
namespace BelreVia.Infrastructure.Services;

using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class FalseOrEmptyStringJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// Without this, JSON null would skip Read and leave the property null.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Null => string.Empty,
            JsonTokenType.False => string.Empty,
            _ => throw new JsonException($"Expected a JSON string, null, or false but received {reader.TokenType}.")
        };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value ?? string.Empty);
}
