/*
 * Supplies the editor with labels, help text and starter scripts for the adventure-level triggers.
 * The trigger keys in KnownTriggers are the keys both switches and both dictionaries use, so a new
 * trigger has to be added to each of them. Otherwise it shows its raw key as a name, has an empty
 * description and gets an empty script. Load first tries the trigger's .script file in the Scripts
 * folder beside the executable. When that file is missing or unreadable, it falls back to the
 * built-in text in InlineFallback.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Suggested starter script for each adventure-level trigger.
    /// </summary>
    public static class GlobalScriptTemplates
    {
        /// <summary>Every trigger that may carry a script.</summary>
        public static readonly string[] KnownTriggers =
        {
            "OnGameStart", "OnTurn", "OnGameEnd",
            "OnLocationEnter", "OnLocationEnterFinal", "OnLocationExit",
            "OnInputError", "OnHelp", "OnHint",
        };

        /// <summary>
        /// Maps a key to a spaced label, e.g. "OnLocationEnterFinal" gives "On Location Enter
        /// Final". An unknown key is returned unchanged, so the UI still has something to show.
        /// </summary>
        public static string DisplayName(string trigger) => trigger switch
        {
            "OnGameStart" => "On Game Start",
            "OnTurn" => "On Turn",
            "OnGameEnd" => "On Game End",
            "OnLocationEnter" => "On Location Enter",
            "OnLocationEnterFinal" => "On Location Enter Final",
            "OnLocationExit" => "On Location Exit",
            "OnInputError" => "On Input Error",
            "OnHelp" => "On Help",
            "OnHint" => "On Hint",
            _ => trigger,
        };

        /// <summary>
        /// Unlike DisplayName, an unknown key gives an empty string rather than the key itself.
        /// Matching is exact and case-sensitive, so "onturn" also takes the default arm.
        /// </summary>
        public static string Description(string trigger) => trigger switch
        {
            "OnGameStart" => "Runs once when the game begins — before the player enters the start location. Welcome the player, ask their name, play opening music, or set up variables.",
            "OnTurn" => "Runs every turn, after all location and NPC scripts have run.",
            "OnGameEnd" => "Runs when the game ends — win, lose, or quit. Show the final score, a summary, or closing remarks.",
            "OnLocationEnter" => "Runs every time the player enters a location, before the location's own OnEnter. Controls the default room description — items, NPCs, and exits — unless the location handles it itself.",
            "OnLocationEnterFinal" => "Runs every time the player enters a location, after both OnLocationEnter and the location's own OnEnter. Use for one-time wrap-up logic that must see their effects already applied.",
            "OnLocationExit" => "Runs every time the player leaves a location, after the location's own OnExit.",
            "OnInputError" => "Runs when the player types something the engine cannot understand — use for a custom \"I don't know that\" response.",
            "OnHelp" => "Runs when the player types HELP — replaces the default help text if defined.",
            "OnHint" => "Adventure-wide fallback hint. Runs when the current Location has no OnHint script of its own, or that script calls Hint.Continue, or produced no output.",
            _ => string.Empty,
        };

        /// <summary>
        /// Starter scripts ship as <c>.script</c> files in the app's Scripts
        /// folder, one per trigger.
        /// </summary>
        private static readonly Dictionary<string, string> FileByTrigger = new()
        {
            ["OnGameStart"] = "DefaultOnGameStart.script",
            ["OnTurn"] = "DefaultOnTurn.script",
            ["OnGameEnd"] = "DefaultOnGameEnd.script",
            ["OnLocationEnter"] = "DefaultOnLocationEnter.script",
            ["OnLocationEnterFinal"] = "DefaultOnLocationEnterFinal.script",
            ["OnLocationExit"] = "DefaultOnLocationExit.script",
            ["OnInputError"] = "DefaultOnInputError.script",
            ["OnHelp"] = "DefaultOnHelp.script",
            ["OnHint"] = "DefaultOnHint.script",
        };

        /// <summary>
        /// Load uses these when a trigger's file is absent or cannot be read. Lines starting with #
        /// are script comments. The OnLocationEnter text spans several lines joined with \n. It
        /// prints LongDescription when VisitCount is 1 and ShortDescription on later visits.
        /// </summary>
        private static readonly Dictionary<string, string> InlineFallback = new()
        {
            ["OnGameStart"] = "# Called once when the game begins.",
            ["OnTurn"] = "# Called every turn throughout the game.",
            ["OnGameEnd"] = "# Called when the game ends.",
            ["OnLocationEnter"] =
                "# NOTE: while this script exists, rooms are only described by the lines below.\n" +
                "# Descriptions, NPCs, items and exits that are removed here will no longer be output.\n" +
                "if Location.VisitCount = 1 then\n" +
                "    OutputText(Location.LongDescription)\n" +
                "else\n" +
                "    OutputText(Location.ShortDescription)\n" +
                "endif",
            ["OnLocationEnterFinal"] = "# Runs after OnLocationEnter and the location's own OnEnter.",
            ["OnLocationExit"] = "# Called when the player leaves any location.",
            ["OnInputError"] = "OutputText(\"I'm not sure what you mean. Try 'help' for guidance.\")",
            ["OnHelp"] = "OutputText(\"You can try: look, inventory, examine [thing], take [item], go [direction]...\")",
            ["OnHint"] = "OutputText(\"No hints available right now.\")",
        };

        /// <summary>
        /// Returns the .script file's contents if that file exists, or else the inline copy. An
        /// unknown trigger gets an empty string, never null. The file is read again on every call,
        /// because nothing is cached.
        /// </summary>
        public static string Load(string trigger)
        {
            // Building the path and reading the file can throw on I/O or access errors. The catch
            // swallows all of them, so the caller always receives text.
            try
            {
                if (FileByTrigger.TryGetValue(trigger, out var file))
                {
                    // Resolved against the application's base directory rather than the working
                    // directory, so the result does not depend on where the app was started.
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", file);
                    // A file that exists is returned as it is, even when it is empty. Only a
                    // missing file or an exception reaches the inline fallback.
                    if (File.Exists(path)) return File.ReadAllText(path);
                }
            }
            catch { /* any failure falls through to the inline copy below */ }
            return InlineFallback.TryGetValue(trigger, out var fallback) ? fallback : string.Empty;
        }
    }
}
