using System;
using System.Collections.Generic;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Kind-aware vocabulary for typo tolerance: words are held per slot (verbs, directions,
/// nouns, structure), and every word added to a slot is also known. Words are held normalised.
/// </summary>
public sealed class TypoVocabulary
{
    public HashSet<string> Verbs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Directions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Nouns { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Structure { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Known { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every word added to a slot also enters Known, so Known is a superset of the slots. The slot
    /// passed should be one of this instance's sets.
    /// </summary>
    public void Add(HashSet<string> slot, string text)
    {
        // A phrase is split by Normalise, and each word is added separately.
        foreach (string word in PatternMatcher.Normalise(text)) { slot.Add(word); Known.Add(word); }
    }

    /// <summary>
    /// Adds words to Known without any slot, so they are recognised but have no kind.
    /// </summary>
    public void AddKnown(string text)
    {
        foreach (string word in PatternMatcher.Normalise(text)) Known.Add(word);
    }
}
