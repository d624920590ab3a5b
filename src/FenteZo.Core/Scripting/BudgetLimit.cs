/*
 * Five budget limit kinds, with cancellation listed beside steps, time, output and string length.
 */
namespace FenteZo.Core.Scripting;

public enum BudgetLimit
{
    Steps,
    Time,
    Output,
    StringLength,
    Cancelled
}
