/*
 * Diagnostic severities, from Info to Error, and three library script kinds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Scripting;

public enum LibraryDiagnosticSeverity
{
    Info,
    Warning,
    Error
}

public enum LibraryScriptKind
{
    Script,
    Procedure,
    Function
}
