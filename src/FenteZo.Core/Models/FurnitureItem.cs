/*
 * Matches player text against a fixture's name and aliases. MatchesInput lower-cases the input
 * once, tests the name first and then each alias through MatchesTerm, which passes when either
 * lower-cased string contains the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class FurnitureItem
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public string Name { get; set; } = string.Empty;
    public List<string> Aliases { get; set; } = new List<string>();
    public string Description { get; set; } = string.Empty;

    /// <summary>Bidirectional substring match on name and aliases.</summary>
    public bool MatchesInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string lowerInput = input.ToLowerInvariant();
        if (MatchesTerm(Name, lowerInput))
        {
            return true;
        }

        return Aliases.Any(a => MatchesTerm(a, lowerInput));
    }

    private static bool MatchesTerm(string term, string input)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return false;
        }
        string lower = term.ToLowerInvariant();
        // For example, input "tab" matches the name "Table", and so does "the old table"; a blank
        // name or alias never matches.
        return lower.Contains(input) || input.Contains(lower);
    }
}
