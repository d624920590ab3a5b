/*
 * Three template part kinds: literal, substitution, or conditional.
 */
namespace FenteZo.Core.Parsing;

public enum TemplatePart
{
    Literal,
    Substitution,
    Conditional
}
