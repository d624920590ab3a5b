using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

/// <summary>
/// UI-enriched layer on top of <see cref="MatchResult"/> — resolved objects, pending
/// ambiguity state, and engine-action side-channel flags.
/// </summary>
public class InputContext
{
    /// <summary>
    /// The strings default to empty rather than null, so callers can compare them without null
    /// checks.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public string Verb { get; set; } = string.Empty;
    public string Noun { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Adjective { get; set; } = string.Empty;
    public string Raw { get; set; } = string.Empty;
    public bool IsAmbiguous { get; set; }
    public Item? NounItem { get; set; }
    public Item? TargetItem { get; set; }
    public NPC? TargetNPC { get; set; }

    /// <summary>Underlying pattern-match result; set by the engine after each parse.</summary>
    public MatchResult? Match { get; set; }

    /// <summary>True when the user said "continue" (after a cutscene pause).</summary>
    public bool ContinueRequested { get; set; }

    /// <summary>When set, the engine re-dispatches to this action id instead of executing the current action.</summary>
    public string? RedirectAction { get; set; }

    /// <summary>Overrides the Noun for re-dispatch actions (e.g. stripping -ly/-ing suffixes).</summary>
    public string? OverrideNoun { get; set; }

    /// <summary>
    /// Adjective may hold several words separated by spaces. This is true if any one of them equals
    /// the word, ignoring case, and false for an empty Adjective.
    /// </summary>
    public bool HasAdjective(string word) =>
        Adjective.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                 .Any(w => w.Equals(word, StringComparison.OrdinalIgnoreCase));
}
