using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    /// <summary>One engine feature the generated game needs (compiler-reference §8.7): the runtime features (Alarm etc.) and what the generated scripts use (alarm calls, users, after-turn patterns).</summary>
    public sealed record EngineFeature(string Name, int Level, Func<Adventure, ParsedScripts, bool> IsUsed);

    /// <summary>The engine's feature registry: FenteZoRuntime files declare native.min_engine_level, and the build's level is the highest one any present file requires. Authoring a new feature means registering it here.</summary>
    public static class FeatureRegistry
    {
        /// <summary>
        /// Features must be registered here before any level is computed. Callers may pass their
        /// own list instead.
        /// </summary>
        public static readonly List<EngineFeature> Features = new List<EngineFeature>();

        /// <summary>The build's level: the highest required level among the present features, 0 (engine-free) if none apply.</summary>
        public static int ComputeMinEngineLevel(Adventure adventure, ParsedScripts scripts, IEnumerable<EngineFeature> features = null)
        {
            // Max throws on an empty sequence, so DefaultIfEmpty makes "nothing used" give 0. Used
            // features at levels 1 and 3 give 3.
            return (features ?? Features).Where(f => f.IsUsed(adventure, scripts)).Select(f => f.Level).DefaultIfEmpty(0).Max();
        }

        /// <summary>The features requiring exactly the build's level, for the natively→Lua heads-up: the adventure needs the native tools (FenteZoRuntime.dll) although the lower-level features of the same adventure would also run on the plain interpreter script.</summary>
        public static IReadOnlyList<string> FeaturesRequiringLevel(Adventure adventure, ParsedScripts scripts, int level, IEnumerable<EngineFeature> features = null)
        {
            // The level is checked before IsUsed, so lower-level features are never evaluated.
            // When level comes from ComputeMinEngineLevel, nothing used lies above it: used
            // features at 2 and 3 with level 3 return only the level-3 names.
            return (features ?? Features).Where(f => f.Level >= level && f.IsUsed(adventure, scripts)).Select(f => f.Name).ToList();
        }
    }
}
