using System;
using System.Collections.Generic;
using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// A resolved script ready for linking:
    /// an adventure-global function/procedure body or a library snippet's text.
    /// </summary>
    public sealed record ResolvedScript(
        string Name,
        string Text,
        ScriptSource Source,
        string SourceName,
        int StartLine)
    {
        /// <summary>
        /// Context label shown in error messages,
        /// e.g. "Library 'Core' — CreateRayFromDirection".
        /// </summary>
        public string Context { get { return Source == ScriptSource.Adventure ? Name : ("Library '" + SourceName + "' — " + Name) ; } }
    }

    /// <summary>
    /// Resolves script names through the adventure's own scripts
    /// and the loaded script libraries.
    /// </summary>
    /// <remarks>
    /// Lookup order is <see cref="ScriptSource"/>:
    /// adventure globals win over the library snippets;
    /// the Adventure Library wins over the Default Library.
    /// The lowering context wires this to the <c>call</c> statement.
    /// </remarks>
    public sealed class ScriptResolver
    {
        /// <summary>
        /// The adventure's GlobalEvents, GlobalProcedures and GlobalFunctions are read on every
        /// lookup, so scripts added after construction are found too.
        /// </summary>
        private readonly Adventure _adventure;

        /// <summary>
        /// The Adventure Library; null when none is loaded.
        /// </summary>
        public ScriptLibrary AdventureLibrary { get; }

        /// <summary>
        /// The Default Library; null when none is loaded.
        /// </summary>
        public ScriptLibrary DefaultLibrary { get; }

        /// <summary>
        /// Whether library snippets take part in lookups at all;
        /// false in local mode, where the adventure's own scripts are all there is.
        /// Set by the lowering context when the adventure is set to compile locally.
        /// </summary>
        internal bool LibrariesEnabled { get; set; } = true;

        /// <summary>
        /// Creates a new <see cref="ScriptResolver"/>.
        /// </summary>
        /// <param name="adventure">The adventure being linked</param>
        /// <param name="adventureLibrary">Adventure-bundled snippet library, or null</param>
        /// <param name="defaultLibrary">App-wide snippet library, or null</param>
        public ScriptResolver(Adventure adventure, ScriptLibrary adventureLibrary, ScriptLibrary defaultLibrary)
        {
            // Either library may be null; every library lookup skips a null library instead of
            // failing.
            _adventure = adventure;
            AdventureLibrary = adventureLibrary;
            DefaultLibrary = defaultLibrary;
        }

        /// <summary>
        /// Resolves an adventure global event/procedure/function by name; null when not found.
        /// </summary>
        /// <param name="name">Script name, case-insensitive</param>
        public ResolvedScript ResolveAdventureProcedure(string name)
        {
            // Events are checked first, then procedures, then functions. If a name exists in more
            // than one, the first match wins and the others are unreachable through this method.
            if (_adventure.GlobalEvents.TryGetValue(name, out string text) ||
                _adventure.GlobalProcedures.TryGetValue(name, out text) ||
                _adventure.GlobalFunctions.TryGetValue(name, out text))
            {
                // Adventure scripts always get StartLine 0 and the adventure name as SourceName.
                // Context shows only the bare name for this source.
                return new ResolvedScript(name, text, ScriptSource.Adventure, _adventure.AdventureName, 0);
            }
            return null;
        }

        /// <summary>
        /// Resolves an action/function/procedure script by name;
        /// the Adventure Library wins over the Default Library; null when not found.
        /// </summary>
        /// <param name="name">Script name, case-insensitive</param>
        public ResolvedScript ResolveLibraryProcedure(string name)
        {
            // asFunction is false, so the snippet's Text is returned as written rather than its
            // global-source form.
            return FromLibraries(l => l.FindProcedure(name), asFunction: false);
        }

        /// <summary>
        /// Resolves a name like <c>call</c> statements do: adventure globals first,
        /// then library procedures; null when not found.
        /// </summary>
        /// <param name="name">Script name, case-insensitive</param>
        public ResolvedScript ResolveProcedure(string name)
        {
            // An adventure global shadows any library procedure of the same name. Libraries are
            // consulted only when the adventure has no match.
            return ResolveAdventureProcedure(name) ?? ResolveLibraryProcedure(name);
        }

        /// <summary>
        /// Resolves a function name against the adventure's global functions; null when not found.
        /// </summary>
        /// <param name="name">Function name, case-insensitive</param>
        public ResolvedScript ResolveFunction(string name)
        {
            // Only global functions are searched: events, procedures and libraries are ignored,
            // even when libraries are enabled.
            if (_adventure.GlobalFunctions.TryGetValue(name, out string text))
            {
                return new ResolvedScript(name, text, ScriptSource.Adventure, _adventure.AdventureName, 0);
            }
            return null;
        }

        /// <summary>
        /// Resolves a visual-script action key (e.g. "GetStarted") against the loaded libraries;
        /// the Adventure Library wins over the Default Library; null when not found.
        /// </summary>
        /// <param name="actionKey">Action key, case-insensitive</param>
        public ResolvedScript ResolveAction(string actionKey)
        {
            // Action keys share the libraries' procedure namespace. Adventure globals are not
            // consulted, so they never shadow an action.
            return ResolveLibraryProcedure(actionKey);
        }

        /// <summary>
        /// Names of all resolvable callables in lookup order,
        /// each name once; used for "did you mean" suggestions.
        /// </summary>
        public IEnumerable<string> AllNames()
        {
            // Ignoring case collapses names that differ only in case, or that appear in several
            // sources, into one entry.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in _adventure.GlobalEvents.Keys)
            {
                names.Add(name);
            }
            foreach (var name in _adventure.GlobalProcedures.Keys)
            {
                names.Add(name);
            }
            foreach (var name in _adventure.GlobalFunctions.Keys)
            {
                names.Add(name);
            }
            // This matches FromLibraries: with libraries disabled, suggestions name only scripts
            // that can actually resolve.
            if (LibrariesEnabled)
            {
                // The array may contain nulls when a library is not loaded; those are skipped
                // below.
                foreach (var library in new[] { AdventureLibrary, DefaultLibrary })
                {
                    if (library == null)
                    {
                        continue;
                    }
                    foreach (var script in library.Scripts)
                    {
                        names.Add(script.Name);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Returns null in local mode or when neither library has the script. The Adventure Library
        /// is searched before the Default Library.
        /// </summary>
        private ResolvedScript FromLibraries(Func<ScriptLibrary, LibraryScript> find, bool asFunction = false)
        {
            if (!LibrariesEnabled)
            {
                return null;
            }
            // A hit here stops the search, so a Default Library snippet with the same name is
            // never returned.
            if (AdventureLibrary != null)
            {
                var s = find(AdventureLibrary);
                if (s != null)
                {
                    return Make(s, AdventureLibrary, ScriptSource.AdventureLibrary, asFunction);
                }
            }
            if (DefaultLibrary != null)
            {
                var s = find(DefaultLibrary);
                if (s != null)
                {
                    return Make(s, DefaultLibrary, ScriptSource.DefaultLibrary, asFunction);
                }
            }
            return null;
        }

        /// <summary>
        /// The label prefers the library's Name and falls back to SourceName when Name is empty.
        /// For example, Name "" and SourceName "core.lib" give the Context "Library 'core.lib' —
        /// X".
        /// </summary>
        private static ResolvedScript Make(LibraryScript s, ScriptLibrary lib, ScriptSource source, bool asFunction)
        {
            return new ResolvedScript(
                s.Name,
                asFunction ? s.ToGlobalSource() : s.Text,
                source,
                lib.Name.Length > 0 ? lib.Name : lib.SourceName,
                s.StartLine);
        }
    }
}
