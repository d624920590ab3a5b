namespace FenteZo.Core.Parsing;

/// <summary>
/// Shared stop-word and hedge-word constants for the matcher's preprocessing pipeline.
/// </summary>
public static class StopWords
{
    /// <summary>Words the engine strips from player input before action dispatch.</summary>
    public static readonly HashSet<string> Default = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "some", "any", "my", "your", "its",
        "please", "just", "quickly", "carefully", "gently",
        "slowly", "softly", "quietly", "really", "very",
        "i", "want", "to", "would", "like", "try", "could", "should", "need", "must", "shall",
        "but", "however", "although", "though", "except", "unless", "if", "maybe", "perhaps", "might"
    };

    /// <summary>
    /// Words indicating a negated or uncertain command — when present in the
    /// first two positions of the token list, the input is rejected as a
    /// non-command (hedge/negation detection).
    /// </summary>
    public static readonly HashSet<string> HedgeWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "but", "however", "although", "though", "except", "unless",
        "maybe", "perhaps", "not", "don't", "dont", "scared", "afraid", "unsure", "nervous"
    };
}
