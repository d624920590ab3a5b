using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

/// <summary>
/// Writes a SoundMode as its name. Reads a name (case ignored) or a number; anything it does not
/// know, such as a mode from a newer version, reads as Unspecified instead of failing the load.
/// </summary>
public class SoundModeJsonConverter : JsonConverter<SoundMode>
{
    public override SoundMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse(reader.GetString(), true, out SoundMode named)
            && Enum.IsDefined(named))
        {
            return named;
        }
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out int number)
            && Enum.IsDefined((SoundMode)number))
        {
            return (SoundMode)number;
        }
        // Skip consumes an object or array value whole, so the rest of the file still reads.
        reader.Skip();
        return SoundMode.Unspecified;
    }

    public override void Write(Utf8JsonWriter writer, SoundMode value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
