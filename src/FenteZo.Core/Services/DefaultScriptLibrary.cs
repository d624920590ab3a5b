using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FenteZo.Core.Services
{
    /// <summary>The default patterns (compiler-reference §5.8.6) as runtime data — one .gns per action under Resources/DefaultScripts (embedded). Read by the generated game (assets/defaults/*.gns) and by the parser-output table (Parser.lua ships the same text in DEFAULT_SCRIPTS). The default-game fixture's parser.assets.golden is the contract: defaults come out identical whether or not the author wrote them (reference Appendix C.3).</summary>
    public static class DefaultScriptLibrary
    {
        /// <summary>
        /// Embedded resource names are the default namespace plus the folder path, joined by dots.
        /// The action key is whatever sits between this prefix and ".gns", e.g.
        /// "FenteZo.Core.Resources.DefaultScripts.get.gns" gives "get".
        /// </summary>
        private const string Prefix = "FenteZo.Core.Resources.DefaultScripts.";

        /// <summary>Grammar alias → default: walk/enter/leave → GO, useon → USE; the compass verbs are GO.</summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["walk"] = "go", ["enter"] = "go", ["leave"] = "go",
            ["north"] = "go", ["south"] = "go", ["east"] = "go", ["west"] = "go",
            ["northeast"] = "go", ["northwest"] = "go", ["southeast"] = "go", ["southwest"] = "go", ["up"] = "go", ["down"] = "go",
            ["useon"] = "use"
        };

        /// <summary>
        /// The resources are read once, on first use. Lazy's default mode also keeps concurrent
        /// first calls to a single load.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> _scripts = new Lazy<Dictionary<string, string>>(LoadAll);

        public static IReadOnlyCollection<string> ActionKeys => _scripts.Value.Keys;

        /// <summary>The default for a pattern/command action (the Verbs key — "go" for the compass keys too); null if there is none (custom actions).</summary>
        public static string Get(string actionKey)
        {
            // A null or blank key means "no default", not an error.
            if (string.IsNullOrWhiteSpace(actionKey))
            {
                return null;
            }

            // Aliases are resolved first, so "north" or "walk" finds the go script. Any other key
            // is looked up as given.
            var key = Aliases.TryGetValue(actionKey, out var target) ? target : actionKey;
            return _scripts.Value.TryGetValue(key, out var text) ? text : null;
        }

        private static Dictionary<string, string> LoadAll()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // The prefix must match exactly, while the extension may use any case.
                if (!name.StartsWith(Prefix, StringComparison.Ordinal) || !name.EndsWith(".gns", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var stream = assembly.GetManifestResourceStream(name);
                // GetManifestResourceStream returns null for a name it cannot open, so that
                // resource is skipped.
                if (stream == null)
                {
                    continue;
                }

                using var reader = new StreamReader(stream);
                // Everything between the prefix and the extension becomes the key, so a file in a
                // subfolder keeps its dot, e.g. "sub.x".
                var action = name.Substring(Prefix.Length, name.Length - Prefix.Length - ".gns".Length);
                // Names that differ only in case share one key, and the one read last wins.
                result[action] = reader.ReadToEnd();
            }

            return result;
        }
    }
}
