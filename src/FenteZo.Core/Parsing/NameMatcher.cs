using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Scores candidate NPC and item names against the words of the player's input.
/// A name is a full match when every one of its words appears in the input, and a
/// partial match when only some do. Articles and the stray "s" of a possessive do not count.
/// </summary>
internal static class NameMatcher
{
    private static readonly HashSet<string> Articles = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "some", "my", "your", "of", "and"
    };

    /// <summary>
    /// Words that belong to no name at all.
    /// </summary>
    private static bool IsNoise(string w) => Articles.Contains(w) || w.Equals("s", StringComparison.OrdinalIgnoreCase);

    public static NameMatchQuality Score(string candidateName, IEnumerable<string> inputWords)
    {
        // Name words with articles and a stray "s" removed. A name made only of such words has
        // nothing left to match, so it scores None.
        List<string> nameWords = PatternMatcher.Normalise(candidateName).Where(w => !IsNoise(w)).ToList();
        if (nameWords.Count == 0) return NameMatchQuality.None;

        var inputSet = ExpandedInput(inputWords);
        // Counts name words, not distinct ones, so a word repeated in the name must be present for
        // each occurrence. Full needs every counted word.
        int hits = nameWords.Count(w => inputSet.Contains(w));
        if (hits == 0) return NameMatchQuality.None;
        return hits == nameWords.Count ? NameMatchQuality.Full : NameMatchQuality.Partial;
    }

    /// <summary>
    /// Input words are lowercased and joined by whatever PatternMatcher.Singulars returns for them,
    /// so name words should arrive lowercase for Contains to hit.
    /// </summary>
    private static HashSet<string> ExpandedInput(IEnumerable<string> inputWords)
    {
        var set = new HashSet<string>();
        foreach (string word in inputWords)
        {
            if (IsNoise(word)) continue;
            string lower = word.ToLowerInvariant();
            set.Add(lower);
            foreach (string s in PatternMatcher.Singulars(lower)) set.Add(s);
        }
        return set;
    }

    public static int MatchedCount(string candidateName, IEnumerable<string> inputWords)
    {
        var inputSet = ExpandedInput(inputWords);
        // Same filtering and expansion as Score, but it returns the raw hit count, so callers can
        // rank partial matches. It is 0 when nothing hits.
        return PatternMatcher.Normalise(candidateName).Count(w => !IsNoise(w) && inputSet.Contains(w));
    }

    /// <summary>
    /// The qualifier words the player gave which the matched name does not contain, in the
    /// order they were typed. "silver knife" against the plain "knife" yields ["silver"].
    /// </summary>
    public static List<string> ExtractQualifiers(string matchedName, IEnumerable<string> inputWords)
    {
        // Only the comparison lowercases. The qualifiers come back with the player's own casing
        // and in input order.
        var nameSet = PatternMatcher.Normalise(matchedName).ToHashSet();
        return inputWords
            .Where(w => !Articles.Contains(w) && !nameSet.Contains(w.ToLowerInvariant()))
            .ToList();
    }
}
