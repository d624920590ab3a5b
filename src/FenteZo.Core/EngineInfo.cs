namespace FenteZo.Core;

/// <summary>
/// Single source of truth for the engine's declared capability level.
/// Bump <see cref="Level"/> whenever the feature set declared here grows.
/// </summary>
public static class EngineInfo
{
    /// <summary>Capability level the engine currently provides.</summary>
    public const int Level = 1;

    /// <summary>Version of the saved-game format this engine writes. A saved game's stored value above this is incompatible — do not load.</summary>
    public const int FormatVersion = 1;
}
