/*
 * Eight outcomes an action can have, from Succeed through Custom.
 */
namespace FenteZo.Core.Parsing;

public enum ActionOutcome
{
    Succeed,
    Failed,
    Ambiguous,
    Already,
    Cant,
    NoTarget,
    Nothing,
    Custom
}
