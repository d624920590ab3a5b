using FenteZo.Core.Services.Saving;

namespace FenteZo.Core.Services.Saving;

/// <summary>
/// What happened when loading a saved game under the current adventure.
/// Not stored inside a save file itself — the result of one load attempt.
/// </summary>
public enum SaveLoadOutcome
{
    /// <summary>Adventure and engine unchanged since the save — no notice.</summary>
    Same,

    /// <summary>Adventure or engine changed; compatible — notice, then loaded.</summary>
    Updated,

    /// <summary>Engine format version too new — refuse to load.</summary>
    Incompatible
}
