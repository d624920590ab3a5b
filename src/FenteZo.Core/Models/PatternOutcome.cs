namespace FenteZo.Core.Models;

/// <summary>What one outcome of an action answers with: a response template, a script, or both.</summary>
public class PatternOutcome
{
    /// <summary>The outcome name, e.g. "succeed" or "cant".</summary>
    public string Name { get; set; } = string.Empty;
    public string ResponseText { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
}
