/*
 * The four variable types: bool, int, float and string.
 */
namespace FenteZo.Core.Models;

public enum VarType
{
    Bool,
    Int,
    Float,
    String
}
