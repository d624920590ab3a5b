namespace FenteZo.Core.Scripting;

/// <summary>What <see cref="ScriptLibraryParser.Parse"/> read, and everything it reported.</summary>
public sealed class ScriptLibraryParseResult
{
    /// <summary>Null only when the text could not be read at all (too large).</summary>
    public ScriptLibrary? Library { get; init; }

    public List<LibraryDiagnostic> Diagnostics { get; init; } = new();

    public IEnumerable<LibraryDiagnostic> Errors => Diagnostics.Where(d => d.Severity == LibraryDiagnosticSeverity.Error);

    public bool HasErrors => Errors.Any();
}
