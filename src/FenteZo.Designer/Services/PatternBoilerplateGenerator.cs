using System;
using System.Linq;
using System.Text;
using FenteZo.Designer.Models;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Generates boilerplate RYE code for actions and outcomes based on the
    /// definitions library. The boilerplate shows all available outcomes
    /// and input properties so the designer can see what's available.
    ///
    /// Full Override: "This script runs INSTEAD of the built-in."
    ///   Call Input.Continue to run the built-in afterwards.
    ///
    /// Outcome Override: replaces the default response for one outcome while
    ///   the built-in action logic still runs.
    /// </summary>
    public static class PatternBoilerplateGenerator
    {
        /// <summary>
        /// Generates full-override boilerplate for an action, including comments
        /// listing all available outcomes, input properties, and key logic steps.
        /// When the default-script library has an example for the action, that
        /// code is returned as the boilerplate instead, prefixed with a short
        /// explanation comment.
        /// </summary>
        public static string GenerateFullBoilerplate(string actionKey)
        {
            // A library example takes priority over the outcome list generated from the
            // definitions.
            var defaultScript = DefaultScriptLibrary.Get(actionKey);
            if (defaultScript != null)
            {
                // Line endings are normalised to '\n', then the leading run of lines starting with
                // '#' is dropped so the header below replaces it. '#' lines after the first code
                // line are kept.
                var body = defaultScript.Replace("\r\n", "\n").Split('\n').SkipWhile(l => l.StartsWith('#'));
                var header = new StringBuilder();
                header.AppendLine($"# Full Override — {actionKey}");
                header.AppendLine("# This script now runs INSTEAD of the built-in (started from the default script).");
                header.AppendLine("# Respond(\"outcome\") prints the language file's text for that outcome.");
                header.AppendLine("# Input.Continue hands over to the built-in at that point.");
                header.AppendLine("# Example: add a location check before Input.Continue —");
                header.AppendLine("#   if Player.LocationId <> 12 then");
                header.AppendLine("#       OutputText(\"The best place for that would be the orchard.\")");
                header.AppendLine("#       exit");
                header.AppendLine("#   endif");
                return header + string.Join("\n", body);
            }

            // An unknown action key gets a comment-only stub with no code.
            if (!ActionOutcomeDefinitions.All.TryGetValue(actionKey, out var def))
            {
                return $"# Full override for {actionKey}\n# No built-in will run.\n";
            }

            // Output order is: header, input properties, nonoun check, failed check, commented-out
            // action-specific outcomes, then succeed. Each universal block appears only when the
            // definition lists that outcome.
            var sb = new StringBuilder();
            sb.AppendLine($"# Full Override — {def.DisplayName}");
            sb.AppendLine("# The built-in handler will NOT run. Handle all outcomes here.");
            sb.AppendLine("# Call Input.Continue at the end to run the built-in after this script.");
            sb.AppendLine("# Respond(\"outcome\") prints the language file's text for that outcome.");
            sb.AppendLine("#");

            if (def.AvailableInputProperties.Length > 0)
            {
                sb.AppendLine("# Available Input properties:");
                foreach (var prop in def.AvailableInputProperties)
                {
                    sb.AppendLine($"#   {prop}");
                }
                sb.AppendLine("#");
            }

            sb.AppendLine();

            // Universal outcomes — always available for all actions
            var nonoun = def.Outcomes.FirstOrDefault(o => o.Name == "nonoun");
            var failed = def.Outcomes.FirstOrDefault(o => o.Name == "failed");
            var succeed = def.Outcomes.FirstOrDefault(o => o.Name == "succeed");

            // Action-specific outcomes (everything except the universals)
            var specificOutcomes = def.Outcomes
                .Where(o => o.Name != "nonoun" && o.Name != "failed" && o.Name != "cant" && o.Name != "succeed")
                .ToList();

            // Universal: nonoun
            if (nonoun != null)
            {
                sb.AppendLine($"# {nonoun.Name}: {nonoun.Description}");
                // The empty-noun check exits before the noun's item is tested.
                sb.AppendLine("if Input.Noun = \"\" then");
                sb.AppendLine("    Respond(\"nonoun\")");
                sb.AppendLine("    exit");
                sb.AppendLine("endif");
                sb.AppendLine();
            }

            // Universal: failed
            if (failed != null)
            {
                sb.AppendLine($"# {failed.Name}: {failed.Description}");
                // Only the nonoun and failed checks are live code. Action-specific outcomes are
                // emitted commented out because their conditions cannot be generated.
                sb.AppendLine("if not Input.NounItem.Exists then");
                sb.AppendLine("    Respond(\"failed\")");
                sb.AppendLine("    exit");
                sb.AppendLine("endif");
                sb.AppendLine();
            }

            // Action-specific outcomes (between universals and succeed)
            foreach (var outcome in specificOutcomes)
            {
                // Action-specific outcomes keep the order of the definition.
                sb.AppendLine($"# {outcome.Name}: {outcome.Description}");
                sb.AppendLine("# if [condition] then");
                sb.AppendLine($"#     Respond(\"{outcome.Name}\")");
                sb.AppendLine("#     exit");
                sb.AppendLine("# endif");
                sb.AppendLine();
            }

            // Universal: succeed (always last)
            if (succeed != null)
            {
                sb.AppendLine($"# {succeed.Name}: {succeed.Description}");
                // There is no exit here. Succeed is what runs when no earlier check exited.
                sb.AppendLine("Respond(\"succeed\")");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates outcome-override boilerplate — the designer replaces the
        /// default response for one outcome while the built-in action logic
        /// still runs.
        /// </summary>
        public static string GenerateOutcomeBoilerplate(string actionKey, string outcomeName)
        {
            if (!ActionOutcomeDefinitions.All.TryGetValue(actionKey, out var def))
            {
                // Even for an unknown action the stub calls Respond, so the default text still
                // prints.
                return $"# {outcomeName} script for {actionKey}\nRespond(\"{outcomeName}\")";
            }

            // The outcome name stands in as its description when the definition does not list it.
            var description = def.Outcomes
                .FirstOrDefault(o => o.Name == outcomeName)?.Description ?? outcomeName;

            var sb = new StringBuilder();
            sb.AppendLine($"# {actionKey} — {outcomeName}: {description}");
            sb.AppendLine("# This runs instead of the default response for this outcome.");
            sb.AppendLine("# The built-in action logic still ran — this is just the response.");

            if (def.AvailableInputProperties.Length > 0)
            {
                sb.AppendLine("#");
                sb.AppendLine($"# Available: {string.Join(", ", def.AvailableInputProperties)}");
            }

            sb.AppendLine("#");
            sb.AppendLine($"# Respond(\"{outcomeName}\") prints the default text in the adventure's language.");
            sb.AppendLine("# Replace it or wrap it, e.g.");
            sb.AppendLine("#   if Player.LocationId = 12 then");
            sb.AppendLine("#       OutputText(\"...\")");
            sb.AppendLine("#   else");
            sb.AppendLine($"#       Respond(\"{outcomeName}\")");
            sb.AppendLine("#   endif");
            sb.AppendLine();

            // This is the only live line, so the script as generated reproduces the default
            // response.
            sb.AppendLine($"Respond(\"{outcomeName}\")");

            return sb.ToString();
        }

    }
}
