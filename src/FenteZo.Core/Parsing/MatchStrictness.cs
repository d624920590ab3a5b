/*
 * Three match strictness levels, running from Lenient up to Strict.
 */
namespace FenteZo.Core.Parsing;

public enum MatchStrictness
{
    Lenient,
    Standard,
    Strict
}
