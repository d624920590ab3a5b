/*
 * Upgrades a freshly deserialised Adventure in place, moving data from older shapes into the
 * fields current code reads. ApplyAll is the only entry point and runs each step over the same
 * adventure object. It fills missing media aliases, re-infers string variables and converts legacy
 * link destinations. It then moves old script collections into the event, procedure and function
 * maps, and finally copies a leftover NPC description. Most steps clear or remove their legacy
 * source once it has been moved, so a later run finds nothing left to move there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    internal static class AdventureMigrations
    {
        public static void ApplyAll(Adventure adventure)
        {
            // Only media with no alias get one: the file name without its extension, so FileName
            // "door_creak.wav" gives Alias "door_creak". Existing aliases are kept.
            foreach (MediaFile media in adventure.MediaFiles.Where(m => string.IsNullOrEmpty(m.Alias)))
            {
                media.Alias = Path.GetFileNameWithoutExtension(media.FileName);
            }

            MigrateGlobalPatterns(adventure);
            MigrateVariableTypes(adventure);
            MigrateLinkDestinations(adventure);

            // Must run before MigrateGlobalScriptsSplit: once PlayingScript has claimed
            // OnLocationEnter, the TryAdd there cannot replace it with an OnLocationEnter entry
            // from GlobalScripts.
            MigratePlayingScript(adventure);
            MigrateGlobalScriptsSplit(adventure);
            MigrateNpcExamineDescription(adventure);
        }

        /// <summary>
        /// Moves a legacy ExamineDescription string held in the NPC's ExtensionData into
        /// Description.
        /// </summary>
        private static void MigrateNpcExamineDescription(Adventure adventure)
        {
            foreach (NPC npc in adventure.NPCs)
            {
                if (npc.ExtensionData != null &&
                    npc.ExtensionData.TryGetValue("ExamineDescription", out JsonElement examineDescElement) &&
                    examineDescElement.ValueKind == JsonValueKind.String)
                {
                    string examineDesc = examineDescElement.GetString();
                    // The legacy value is used only when it has text and Description is blank.
                    // Otherwise nothing changes: an existing description is never overwritten, and
                    // the extension entry stays.
                    if (!string.IsNullOrWhiteSpace(examineDesc) && string.IsNullOrWhiteSpace(npc.Description))
                    {
                        npc.Description = examineDesc;
                        // Removing the key after copying means a later run has nothing to move.
                        npc.ExtensionData.Remove("ExamineDescription");
                    }
                }
            }
        }

        private static void MigrateGlobalPatterns(Adventure adventure)
        {
        }

        /// <summary>
        /// Walks every variable scope in turn (global, then each location, item and NPC) and sends
        /// each variable to MigrateVar.
        /// </summary>
        private static void MigrateVariableTypes(Adventure adventure)
        {
            foreach (Variable variable in adventure.GlobalVariables)
            {
                MigrateVar(variable);
            }
            foreach (Location location in adventure.Locations)
            {
                foreach (Variable variable in location.Variables)
                {
                    MigrateVar(variable);
                }
            }
            foreach (Item item in adventure.Items)
            {
                foreach (Variable variable in item.Variables)
                {
                    MigrateVar(variable);
                }
            }
            foreach (NPC npc in adventure.NPCs)
            {
                foreach (Variable variable in npc.Variables)
                {
                    MigrateVar(variable);
                }
            }
        }

        private static void MigrateVar(Variable v)
        {
            // Only String-typed variables are re-inferred; variables that already carry another
            // type are left alone.
            if (v.Type == VarType.String)
            {
                v.InferTypeFromValue();
            }
        }

        private static void MigrateLinkDestinations(Adventure adventure)
        {
            foreach (Location location in adventure.Locations)
            {
                foreach (Link link in location.Links)
                {
                    foreach (LinkDestination dest in link.Destinations)
                    {
                        // A non-null _LegacyDestination is the old single-string form, and it is
                        // split into either LocationId or DestinationScript.
                        if (dest._LegacyDestination != null)
                        {
                            // A value that parses as an int, such as "12", becomes LocationId 12.
                            // Anything else is copied unchanged into DestinationScript.
                            if (int.TryParse(dest._LegacyDestination, out int id))
                            {
                                dest.LocationId = id;
                            }
                            else
                            {
                                dest.DestinationScript = dest._LegacyDestination;
                            }
                            // Clearing the legacy field marks this destination as done, so a
                            // second pass skips it.
                            dest._LegacyDestination = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the old PlayingScript into the OnLocationEnter global event.
        /// </summary>
        private static void MigratePlayingScript(Adventure adventure)
        {
            if (string.IsNullOrWhiteSpace(adventure.PlayingScript))
            {
                return;
            }
            // An existing OnLocationEnter handler wins. In that case PlayingScript is left as it
            // is rather than cleared.
            if (adventure.GlobalEvents.ContainsKey("OnLocationEnter"))
            {
                return;
            }
            adventure.GlobalEvents["OnLocationEnter"] = adventure.PlayingScript;
            adventure.PlayingScript = string.Empty;
        }

        /// <summary>
        /// Names that GlobalScripts entries are routed to GlobalEvents under. Matching ignores
        /// case, so "ongamestart" counts as known but is stored under its own spelling.
        /// </summary>
        private static readonly HashSet<string> KnownGlobalEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OnGameStart", "OnGameEnd", "OnTurn", "OnLocationEnter", "OnLocationExit", "OnInputError", "OnHelp"
        };

        /// <summary>
        /// Splits legacy script maps into their current homes: GlobalScripts into GlobalEvents or
        /// GlobalProcedures, Functions into GlobalFunctions, and each location, item and NPC
        /// Scripts map into its Events.
        /// </summary>
        private static void MigrateGlobalScriptsSplit(Adventure adventure)
        {
            if (adventure.GlobalScripts != null && adventure.GlobalScripts.Count > 0)
            {
                foreach (var kvp in adventure.GlobalScripts)
                {
                    string name = kvp.Key;
                    string script = kvp.Value;

                    // ShowHints is written as OnHelp by plain assignment, so it overwrites any
                    // OnHelp already present. Other names use TryAdd and yield to keys that
                    // already exist.
                    if (name.Equals("ShowHints", StringComparison.OrdinalIgnoreCase))
                    {
                        adventure.GlobalEvents["OnHelp"] = script;
                    }
                    else if (KnownGlobalEvents.Contains(name))
                    {
                        adventure.GlobalEvents.TryAdd(name, script);
                    }
                    else
                    {
                        // Any name not in KnownGlobalEvents becomes a global procedure.
                        adventure.GlobalProcedures.TryAdd(name, script);
                    }
                }
                // Nulling the legacy map after copying stops the split from repeating. An empty
                // map is left as it is.
                adventure.GlobalScripts = null;
            }

            if (adventure.Functions != null && adventure.Functions.Count > 0)
            {
                foreach (var kvp in adventure.Functions)
                {
                    string name = kvp.Key;
                    string script = kvp.Value;
                    // TryAdd keeps an existing GlobalFunctions entry when names collide, and the
                    // legacy body is dropped.
                    adventure.GlobalFunctions.TryAdd(name, script);
                }
                adventure.Functions = null;
            }

            foreach (Location location in adventure.Locations)
            {
                if (location.Scripts != null && location.Scripts.Count > 0)
                {
                    foreach (var kvp in location.Scripts)
                    {
                        // As with the global maps, an event already present under the same key
                        // keeps its script.
                        location.Events.TryAdd(kvp.Key, kvp.Value);
                    }
                    location.Scripts = null;
                }
            }

            foreach (Item item in adventure.Items)
            {
                if (item.Scripts != null && item.Scripts.Count > 0)
                {
                    foreach (var kvp in item.Scripts)
                    {
                        item.Events.TryAdd(kvp.Key, kvp.Value);
                    }
                    item.Scripts = null;
                }
            }

            foreach (NPC npc in adventure.NPCs)
            {
                if (npc.Scripts != null && npc.Scripts.Count > 0)
                {
                    foreach (var kvp in npc.Scripts)
                    {
                        npc.Events.TryAdd(kvp.Key, kvp.Value);
                    }
                    npc.Scripts = null;
                }
            }
        }
    }
}
