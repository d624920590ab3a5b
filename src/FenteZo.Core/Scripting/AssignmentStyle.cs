/*
 * Three ways an assignment can be written: Let, SetTo, Direct.
 */
namespace FenteZo.Core.Scripting;

public enum AssignmentStyle
{
    Let,
    SetTo,
    Direct
}
