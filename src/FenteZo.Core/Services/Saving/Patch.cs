using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenteZo.Core.Services.Saving;

/// <summary>
/// A single save change: an operation <see cref="Op"/> applied at <see cref="Path"/>
/// with the given <see cref="Value"/>.
/// </summary>
public sealed record SaveChange(string Op, string Path, JsonNode? Value);

/// <summary>
/// Result of applying save changes: how many were applied and which were skipped.
/// </summary>
public sealed record ApplyResult(int Applied, IReadOnlyList<string> Skipped);
