/*
 * Collects every non-blank script text an adventure holds and lexes each one, caching both
 * results. The sources are the optional library, global events, procedures and functions, location
 * and NPC events and inline patterns, item events, and pattern-override outcome scripts. Both
 * lists are built on first access and then reused, and Tokens is derived from Texts, so the two
 * stay aligned by index.
 */
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services
{
    /// <summary>The adventure's script texts — scripts, shared library, procedures, functions — lexed once and shared by all features.</summary>
    public sealed class ParsedScripts
    {
        private readonly Adventure _adventure;
        private readonly LanguageProfile _profile;
        /// <summary>
        /// Null until Texts is first read, after which the same list is returned on every read.
        /// </summary>
        private List<string> _texts;
        private List<List<Token>> _tokens;

        public ParsedScripts(Adventure adventure, ScriptLibrary library = null, LanguageProfile profile = null)
        {
            _adventure = adventure;
            _profile = profile;
            Library = library;
        }

        public ScriptLibrary Library { get; }

        /// <summary>Structure-derived script texts (events, patterns, overrides). Overlay text is outside the CLI's range (inspector-guide §16) and gets its own accounting in generation — tooling.ts mirrors collectScriptTexts.</summary>
        public IReadOnlyList<string> Texts => _texts ??= Collect();

        /// <summary>
        /// Tokens[i] always holds the lexing of Texts[i], because Lex walks Texts in order and adds
        /// exactly one list per text.
        /// </summary>
        public IReadOnlyList<List<Token>> Tokens => _tokens ??= Lex();

        private List<string> Collect()
        {
            var adventure = _adventure;
            var texts = new List<string>();
            if (Library != null)
            {
                texts.AddRange(Library.Scripts.Select(s => s.Text));
            }

            texts.AddRange(adventure.GlobalEvents.Values);
            texts.AddRange(adventure.GlobalProcedures.Values);
            texts.AddRange(adventure.GlobalFunctions.Values);

            foreach (var location in adventure.Locations)
            {
                texts.AddRange(location.Events.Values);
                texts.AddRange(location.Patterns.Select(p => p.InlineScript));
            }

            foreach (var item in adventure.Items)
            {
                texts.AddRange(item.Events.Values);
            }

            foreach (var npc in adventure.NPCs)
            {
                texts.AddRange(npc.Events.Values);
                texts.AddRange(npc.Patterns.Select(p => p.InlineScript));
            }

            foreach (var patternOverride in adventure.PatternOverrides.Values)
            {
                texts.AddRange(patternOverride.OutcomeScripts.Select(o => o.Script));
            }

            // Blank entries are removed only after every source has been gathered, so a pattern
            // with a null or blank InlineScript contributes nothing. The remaining texts keep
            // their gathering order.
            texts.RemoveAll(string.IsNullOrWhiteSpace);
            return texts;
        }

        private List<List<Token>> Lex()
        {
            var result = new List<List<Token>>();
            foreach (var text in Texts)
            {
                try
                {
                    result.Add(new ScriptLexer(text, _profile).Tokenise().ToList());
                }
                catch
                {
                    // A text that fails to lex gets an empty token list instead of being skipped,
                    // which keeps the index alignment with Texts.
                    result.Add(new List<Token>());
                }
            }

            return result;
        }
    }
}
