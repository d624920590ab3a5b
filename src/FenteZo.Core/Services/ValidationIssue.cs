/*
 * Holds one validation problem with its severity, message, offending token and position;
 * DisplayText and ToString show only the line and the message.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services;

public class ValidationIssue
{
    public ValidationSeverity Severity { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Token { get; init; } = string.Empty;

    public int Line { get; init; }

    public int Column { get; init; }

    public string DisplayText => $"Line {Line}: {Message}";

    public override string ToString() => DisplayText;
}
