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

    /// <summary>Case-insensitive. Returns null when no variable has this name.</summary>
    public static Variable Find(List<Variable> variables, string name)
    {
        return variables.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Because names match case-insensitively, an existing variable keeps its spelling.
    /// </summary>
    public static void Set(List<Variable> variables, string name, object value)
    {
        var existing = Find(variables, name);
        if (existing != null)
        {
            existing.Value = value;
        }
        else
        {
            variables.Add(new Variable { Name = name, Value = value });
        }
    }
}
