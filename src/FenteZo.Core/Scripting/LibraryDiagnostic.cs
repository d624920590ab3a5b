namespace FenteZo.Core.Scripting;

/// <summary>A problem found while reading a script library; line 0 when it has no line.</summary>
public sealed record LibraryDiagnostic(LibraryDiagnosticSeverity Severity, int Line, string Message)
{
    public override string ToString() => Line > 0 ? $"Line {Line}: {Message}" : Message;
}
