using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

/// <summary>
/// Deserializes object-typed values without boxing JsonElement wrappers.
/// Top-level JSON 'object' values (non-string literals) are stored as
/// JsonElement — this converter unwraps them into CLR primitives so
/// switch/pattern matches against int/double/bool/string work correctly.
/// </summary>
public class VariableValueConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                // Only integers that fit in Int32 come back as int. Anything else comes back as
                // double: fractions, exponent forms and out-of-range values, e.g. 2.5, 2.0 or
                // 3000000000.
                if (reader.TryGetInt32(out var i)) return i;
                return reader.GetDouble();
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Null:
                return null;
            // Clone detaches the element from the parsed document's buffer, so it stays readable
            // after this call returns.
            default:
                // For arrays/objects, keep the JsonElement.
                return JsonDocument.ParseValue(ref reader).RootElement.Clone();
        }
    }

    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case bool b: writer.WriteBooleanValue(b); break;
            case int i: writer.WriteNumberValue(i); break;
            case float f: writer.WriteNumberValue(f); break;
            case double d: writer.WriteNumberValue(d); break;
            case string s: writer.WriteStringValue(s); break;
            // Any other type is written as its ToString() text, so it reads back as a string
            // rather than its original type.
            default: writer.WriteStringValue(value.ToString()); break;
        }
    }
}
