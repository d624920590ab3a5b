using System.Collections.Generic;

namespace FenteZo.Core.Models;

/// <summary>An adventure's changes to one built-in action, keyed by action name in Adventure.PatternOverrides.</summary>
public class PatternOverride
{
    public PatternStatus Status { get; set; }

    /// <summary>The answer of a Suppressed action. Empty = the stock "can't do that".</summary>
    public string CustomFailureText { get; set; } = string.Empty;
    public List<PatternOutcome> OutcomeScripts { get; set; } = new List<PatternOutcome>();
}
