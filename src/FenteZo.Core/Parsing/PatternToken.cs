/*
 * Compiled form of a pattern: its raw text plus ordered tokens, each with a kind, variants,
 * optional role and plural flag.
 */
namespace FenteZo.Core.Parsing;

public class PatternToken
{
    public PatternTokenKind Kind { get; init; }
    public IReadOnlyList<string> Variants { get; init; } = Array.Empty<string>();
    public string? RoleName { get; init; }
    public bool Plural { get; init; }
}

public class CompiledPattern
{
    public string Raw { get; init; } = string.Empty;
    public List<PatternToken> Tokens { get; init; } = new();
}
