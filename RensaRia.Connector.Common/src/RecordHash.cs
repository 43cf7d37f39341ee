using System.Security.Cryptography;
using System.Text.Json;

namespace RensaRia.Connector.Common;

/// <summary>
/// The hash a resource snapshot keeps per record (ResourceSnapshotDto.Records), shared by the US
/// and UK adapters so equal records hash the same in both.
/// </summary>
public static class RecordHash
{
    public static string Of(JsonElement row)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read. Otherwise
        // buffered JSON would be missing from the hash.
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteCanonical(writer, row);
        }
        // GetBuffer returns the whole underlying array, which can be longer than the data written.
        // Only the first Length bytes are hashed. The result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))).ToLowerInvariant();
    }

    /// <summary>
    /// Writes JSON in a canonical form so equal records hash the same regardless of the order their
    /// properties arrived in.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Property names are sorted ordinally at every depth. Array order is kept as is,
                // so reordering array items changes the hash.
                foreach (JsonProperty property in value.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (JsonElement item in value.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                // Scalars are copied through unchanged. Numbers keep their source text, so 1 and
                // 1.0 hash differently.
                value.WriteTo(writer);
                break;
        }
    }
}
