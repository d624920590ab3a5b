namespace FenteZo.Core.Parsing;

/// <summary>
/// Classification of a closest-match result.
/// None  — no result returned.
/// Auto  — single closest-match, safe to auto-apply. Structural transforms
///         (compound split, adjacent-drop expansion) preserve full verb +
///         correct items, no typing needed.
/// Ask   — multiple candidates or typo-correction needed. Output
///         "you mean" question; player accepts or overrides.
/// </summary>
public enum TypoClass
{
    /// <summary>
    /// None is the zero member, so an unset classification reads as no result.
    /// </summary>
    None,
    Auto,
    Ask
}
