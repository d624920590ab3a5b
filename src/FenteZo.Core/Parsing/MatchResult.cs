using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

public class MatchResult
{
    public bool IsMatch { get; init; }
    public List<Item> MatchedItems { get; init; } = new();
    public NPC? MatchedNPC { get; init; }
    public string? MatchedDirection { get; init; }
    public string TypedText { get; init; } = string.Empty;
    public List<string> Qualifiers { get; init; } = new();
    public bool IsAmbiguous { get; init; }
    public List<(Item Item, List<string> MatchedTokens)> AmbiguousCandidates { get; init; } = new();
    public List<(NPC Npc, List<string> MatchedTokens)> AmbiguousNpcCandidates { get; init; } = new();
    public bool IsPlural { get; init; }
    public Dictionary<string, string> Roles { get; init; } = new();
    /// <summary>
    /// Derived from the matched items, not stored. With MatchedItems [coin, box] it is box, and
    /// with fewer than two items it is null.
    /// </summary>
    public Item? TargetItem => MatchedItems.Count >= 2 ? MatchedItems[1] : null;
    public NPC? TargetNPC { get; init; }
    public Topic? MatchedTopic { get; init; }

    /// <summary>
    /// A fixed (named) noun's concrete item or NPC was not here or not visible;
    /// the engine finishes reporting why (vacant fixed NPC or refusal wording).
    /// </summary>
    public bool IsAbsentMatch { get; init; }
    public NPC? AbsentNpc { get; init; }
    public Item? AbsentItem { get; init; }

    /// <summary>When {ITEM:N} or {ITEM:N:plural} is used, the Nth captured item (1-based), null if out of range.</summary>
    public int? StackCount { get; init; }

    /// <summary>True when {ITEM:all} or {ITEM:all:plural} is used — every item in the matched stack.</summary>
    public bool StackAll { get; init; }

    /// <summary>The role's value as typed by the player, e.g. the adjective in {ITEM:adj}.</summary>
    public string Role(string name) => Roles.TryGetValue(name, out var v) ? v : string.Empty;

    /// <summary>
    /// One shared instance returned for every failed match.
    /// </summary>
    public static readonly MatchResult NoMatch = new() { IsMatch = false };
}
