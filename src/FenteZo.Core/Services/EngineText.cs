using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Services
{
    /// <summary>The generic text helper (compiler-reference §5.11, inspector-guide §11.3): renders the source of one default branch — overlay text or the Messages table's built-in English — substituting the numbers and argument markers (§11.4) exactly as the runtime does (the renderer is Core.Messages.RenderDefault; the GeneratedGameSizeEstimator uses the same machinery for the size estimate). The renderer ships with FenteZo.Build; FallbackOnly (no renderer) returns the fallback, so FenteZo.Core stays self-contained.</summary>
    public sealed class EngineText
    {
        /// <summary>
        /// The renderer may return null or whitespace, and Get treats either as "no text".
        /// </summary>
        public delegate string Renderer(string action, string outcome, MatchResult match, IReadOnlyDictionary<string, string> args);

        private readonly Renderer _render;

        public EngineText(Renderer render)
        {
            _render = render;
        }

        /// <summary>
        /// This leaves _render null, which makes every Get return its fallback.
        /// </summary>
        private EngineText()
        {
        }

        /// <summary>The branch text — overlay or default — or the fallback when there is no renderer or the branch renders empty (an empty branch takes the fallback).</summary>
        public string Get(string action, string outcome, string fallback, MatchResult match = null, IReadOnlyDictionary<string, string> args = null)
        {
            // With no renderer the result is null, not an exception.
            var text = _render?.Invoke(action, outcome, match, args);
            // Whitespace-only output counts as empty, so an overlay of spaces still shows the
            // fallback.
            return !string.IsNullOrWhiteSpace(text) ? text : fallback;
        }

        /// <summary>A directive-wide branch (exit_locked, oops, cant_go, ...) with its §11.4 marker arguments.</summary>
        public string System(string outcome, string fallback, IReadOnlyDictionary<string, string> args = null)
        {
            return Get("system", outcome, fallback, null, args);
        }

        /// <summary>Direction display names (north → up), lowercased.</summary>
        public string Direction(string direction)
        {
            // The direction must not be null. The lookup uses the lowercased key, but the fallback
            // keeps the caller's casing: "North" looks up "north" and falls back to "North".
            return Get("dirname", direction.ToLowerInvariant(), direction);
        }

        /// <summary>A list joined by the system's own connectors ("eat, drink and fold"): commas, then the item-list conjunction. The surface form of MATCHES/INVENTORY (compiler-reference §11.4).</summary>
        public string JoinList(IReadOnlyList<string> items, string conjunctionKey = "listand", string conjunctionFallback = "and")
        {
            // The conjunction is looked up only for two or more items. ["a", "b"] gives "a and b"
            // with no comma; ["eat", "drink", "fold"] gives "eat, drink and fold".
            if (items.Count == 0)
            {
                return string.Empty;
            }

            if (items.Count == 1)
            {
                return items[0];
            }

            var conjunction = System(conjunctionKey, conjunctionFallback);
            return string.Join(", ", items.Take(items.Count - 1)) + " " + conjunction + " " + items[items.Count - 1];
        }

        /// <summary>Compile without a renderer (the package-gate validators): everything renders empty, so empty branches fall back to the fallback text — the same text you already see.</summary>
        public static EngineText FallbackOnly { get; } = new EngineText();
    }
}
