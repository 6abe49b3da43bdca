/*
 * Serializes byte arrays as JSON arrays of numbers, such as [69,12], rather than as a base64
 * string, and reads such arrays back.
 */
namespace TalreVan.Common;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public class ByteArrayConverter : JsonConverter<byte[]>
{
    public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Each element is read as a short and then narrowed to a byte, so a value outside 0 to 255
        // wraps in an unchecked context: 256 becomes 0 and -1 becomes 255.
        var values = JsonSerializer.Deserialize<short[]>(ref reader);
        var result = new byte[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            result[i] = (byte)values[i];
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var b in value)
        {
            writer.WriteNumberValue(b); // Writes as number (e.g., 69)
        }
        writer.WriteEndArray();
    }
}
