/*
 * Item preference when matching: none, not carried, or carried.
 */
namespace FenteZo.Core.Parsing;

public enum ItemPreference
{
    None,
    NotCarried,
    Carried
}
