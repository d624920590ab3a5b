using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Variable
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Older files carry no type, so a variable read from one is String until AdventureMigrations
    /// infers the type from its value.
    /// </summary>
    public VarType Type { get; set; } = VarType.String;

    [JsonConverter(typeof(VariableValueConverter))]
    public object Value { get; set; }

    /// <summary>
    /// Sets Type from the value's CLR type: bool, int, float or double. Anything else, a string
    /// included, gives String.
    /// </summary>
    public void InferTypeFromValue()
    {
        Type = Value switch
        {
            bool => VarType.Bool,
            int => VarType.Int,
            float or double => VarType.Float,
            _ => VarType.String
        };
    }
}
