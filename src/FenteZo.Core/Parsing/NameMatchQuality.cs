/*
 * Match quality ranks by value: None 0, Partial 1, Full 2.
 */
namespace FenteZo.Core.Parsing;

internal enum NameMatchQuality
{
    None = 0,
    Partial = 1,
    Full = 2
}
