using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Scripting.Handlers;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Assembles all <see cref="ScriptMemberInfo"/> declarations from the per-object
    /// handlers (under <c>Handlers/</c>). Used by the script editor for autocomplete
    /// and unknown-member lints.
    /// </summary>
    public static class ScriptMemberCatalog
    {
        /// <summary>
        /// Filled once, when the type is initialized, as a snapshot of the handler declarations at
        /// that point.
        /// </summary>
        public static IReadOnlyList<ScriptMemberInfo> All { get; } = BuildAll();

        /// <summary>
        /// The result is always lower-case, and unlisted names only pass through lowercased, e.g.
        /// "Npc" becomes "npc".
        /// </summary>
        private static string Canonical(string objectName)
        {
            // Map editor-aliased roots to the object they stand for, so the lint
            // doesn't flag e.g. `game` as an unknown object.
            string lower = objectName.ToLowerInvariant();
            switch (lower)
            {
                case "game": return "global";
                case "music":
                case "sound": return "audio";
                default: return lower;
            }
        }

        /// <summary>
        /// True if the catalog knows <paramref name="objectName"/> *and* the catalog never
        /// declared <paramref name="member"/> for that object — i.e., a script editor typo.
        /// Returns false for unknown objects and for declared members.
        /// </summary>
        public static bool IsUnknownMember(string objectName, string member)
        {
            string key = Canonical(objectName);
            // Members are matched against the canonical key, so a call with "Sound" checks the
            // entries declared under "audio".
            var infos = All.Where(m => m.Object.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            // A member counts as declared if it matches the part before the first dot, so a
            // declaration named "inventory.count" makes "inventory" known.
            if (infos.Count == 0)
            {
                // An object with no declarations is never flagged, whatever member is asked for.
                return false;
            }

            // Split dotted names/aliases — those are nested-object declarations.
            return !infos.Any(m =>
                m.Name.Split('.')[0].Equals(member, StringComparison.OrdinalIgnoreCase) ||
                m.Aliases.Any(a => a.Split('.')[0].Equals(member, StringComparison.OrdinalIgnoreCase)));
        }

        private static IReadOnlyList<ScriptMemberInfo> BuildAll()
        {
            var all = new List<ScriptMemberInfo>();

            all.AddRange(PlayerScriptHandler.Members);
            all.AddRange(LocationScriptHandler.Table.Info);
            all.AddRange(ItemScriptHandler.Table.Info);
            all.AddRange(NpcScriptHandler.Table.Info);
            all.AddRange(GlobalScriptHandler.Table.Info);
            all.AddRange(AudioScriptHandler.Table.Info);
            all.AddRange(DaemonScriptHandler.DaemonTable.Info);
            all.AddRange(DaemonScriptHandler.TimerTable.Info);
            all.AddRange(VoiceScriptHandler.Table.Info);
            all.AddRange(UiScriptHandler.Tables.Values.SelectMany(t => t.Info));

            return all;
        }
    }
}
