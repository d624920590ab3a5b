using System.Collections.Generic;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// The outcome of a forward-compatibility check. A package whose required engine level
    /// is greater than the engine's level is not playable.
    /// </summary>
    public sealed record CompatibilityResult(bool CanPlay, int Required, int Supported, IReadOnlyList<string> Features)
    {
        /// <summary>
        /// Equal levels are playable: required 1 with supported 1 gives CanPlay true, and required
        /// 2 gives false. Null features become an empty list.
        /// </summary>
        public static CompatibilityResult Check(int required, int supported, IReadOnlyList<string> features = null)
            => new CompatibilityResult(required <= supported, required, supported, features ?? System.Array.Empty<string>());

        /// <summary>Checks an adventure against this engine version.</summary>
        public static CompatibilityResult For(Adventure adventure)
            => Check(adventure.MinEngineLevel, EngineInfo.Level);

        /// <summary>The player-facing explanation; empty when the adventure is playable.</summary>
        public string Message => CanPlay
            ? string.Empty
            : $"This adventure needs a newer version of FenteZo. Update FenteZo to play it.";
    }
}
