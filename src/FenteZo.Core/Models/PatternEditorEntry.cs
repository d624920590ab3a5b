using System.Collections.Generic;

namespace FenteZo.Core.Models;

/// <summary>One pattern row in the Designer's pattern editor.</summary>
public class PatternEditorEntry
{
    public PatternType Type { get; set; }

    /// <summary>True for the engine's own language-file patterns.</summary>
    public bool IsDefault { get; set; }

    /// <summary>The owner's name and id; id 0 for engine and adventure rows.</summary>
    public string Owner { get; set; } = string.Empty;
    public int OwnerId { get; set; }

    /// <summary>The CommandPattern id the row was loaded from. 0 = new.</summary>
    public int OriginalId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public PatternStatus Status { get; set; }
    public string CustomFailureText { get; set; } = string.Empty;
    public List<PatternOutcome> Outcomes { get; set; } = new List<PatternOutcome>();

    /// <summary>True once a default row differs from the engine's.</summary>
    public bool IsModified { get; set; }
    public bool IsValidated { get; set; }
    public string ValidationError { get; set; } = string.Empty;
}
