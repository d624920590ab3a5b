using System.Text.Json;
using System.Text.Json.Serialization;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

/// <summary>
/// Severity of a validation issue.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>
    /// Error is the zero member, so an unset severity reads as the strictest.
    /// </summary>
    Error,   // Missing required script, missing required stub, Tale parse failure
    Warning, // Missing optional stub
    Info     // Informational
}

/// <summary>
/// Which verification layer a check belongs to.
/// </summary>
public enum VerificationLevel
{
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches no named level.
    /// </summary>
    Syntax = 1,
    Semantic = 2,
    Reference = 3,
    Structure = 4
}

/// <summary>
/// Severity of a verification finding.
/// </summary>
public enum VerificationSeverity
{
    /// <summary>
    /// Error is the zero member, so an unset severity reads as Error.
    /// </summary>
    Error,
    Warning,
    Info
}
