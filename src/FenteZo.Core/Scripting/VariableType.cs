namespace FenteZo.Core.Scripting;

/// <summary>
/// Unknown is the zero member, so an unset hint means inferred at runtime.
/// </summary>
public enum VariableType
{
    Unknown,  // No hint — will be inferred at runtime
    Number,
    String,
    Boolean
}
