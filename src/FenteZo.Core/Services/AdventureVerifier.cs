/*
 * Checks an adventure, and optionally a script library, in up to four cumulative depths: parsing
 * every script, semantic validation, name references found in token streams, and structural checks
 * on the map, fields, media and repeated content. Verify starts a fresh result, builds lower-cased
 * lookup sets, then runs each level up to the requested one. Every level pulls scripts from
 * EnumerateAllScripts, which also records library line offsets that LibraryLine later applies.
 * Level 1 remembers scripts that failed to parse so that Level 2 skips them. In standalone mode
 * the library is wrapped in an empty adventure, and several checks return early because there is
 * nothing to resolve names against.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// Service that verifies adventure content at a selectable depth.
    /// </summary>
    public class AdventureVerifier
    {
        /// <summary>
        /// In standalone mode this is a shell adventure that holds only the library's name.
        /// </summary>
        private readonly Adventure _adventure;
        /// <summary>
        /// Resolved in the constructor in this order: the explicit profile, then the adventure's
        /// own profile, then a new default profile.
        /// </summary>
        private readonly LanguageProfile _profile;
        /// <summary>
        /// May be null, in which case the library lint is skipped and no library scripts are
        /// enumerated.
        /// </summary>
        private readonly ScriptLibrary? _library;
        private readonly bool _standalone;
        /// <summary>
        /// Replaced at the start of every Verify call, so results from an earlier call are not
        /// carried forward.
        /// </summary>
        private AdventureVerificationResult _result;

        /// <summary>
        /// The name sets hold lower-cased names, so callers must lower-case the text they test
        /// against them. The id sets are compared exactly.
        /// </summary>
        private HashSet<string> _itemNames;
        private HashSet<int> _itemIds;
        private HashSet<string> _npcNames;
        private HashSet<int> _npcIds;
        private HashSet<int> _locationIds;
        private HashSet<string> _locationNames;
        /// <summary>
        /// Holds the names of global events, procedures and functions, plus every script name from
        /// the attached library and from the engine's default library.
        /// </summary>
        private HashSet<string> _globalScriptKeys;
        /// <summary>
        /// Holds function names that are not also an event, a procedure or a library script.
        /// Calling one of these as a script runs nothing.
        /// </summary>
        private HashSet<string> _functionOnlyKeys;
        private HashSet<string> _daemonNames;

        /// <summary>
        /// A normalised pattern phrasing is reported only once it appears on at least three
        /// distinct locations.
        /// </summary>
        private const int DuplicatePatternLocationThreshold = 3;
        /// <summary>
        /// A normalised multi-line script body is reported once at least two enumerated scripts
        /// share it.
        /// </summary>
        private const int DuplicateBodyOwnerThreshold = 2;

        /// <summary>
        /// A null profile falls back to the adventure's profile, and then to a new LanguageProfile.
        /// </summary>
        public AdventureVerifier(Adventure adventure, LanguageProfile? profile = null, ScriptLibrary? library = null, bool standaloneLibrary = false)
        { _adventure = adventure; _profile = profile ?? adventure.LanguageProfile ?? new LanguageProfile(); _library = library; _standalone = standaloneLibrary; }

        /// <summary>
        /// Runs only the library lint that needs the adventure and the library together.
        /// </summary>
        public static List<VerificationIssue> VerifyLibrary(Adventure adventure, ScriptLibrary library)
        {
            // Runs every level up to Reference, so the adventure's own scripts are also checked,
            // but only issues owned by "Library" are returned.
            var verifier = new AdventureVerifier(adventure, library: library);
            return verifier.Verify(VerificationLevel.Reference)
                           .Issues.Where(i => i.OwnerType == "Library").ToList();
        }

        /// <summary>
        /// Lints a library on its own, with no adventure to borrow references from.
        /// </summary>
        public static List<VerificationIssue> VerifyLibraryStandalone(ScriptLibrary library)
        {
            // The shell has no items, NPCs, locations or daemons. Every lookup set is therefore
            // empty, which is why the reference checks return early when _standalone is set.
            var shell = new Adventure {
                AdventureName = library.Name
            };
            var verifier = new AdventureVerifier(shell, library: library, standaloneLibrary: true);
            // Reference depth covers syntax, semantic, reference and library-lint checks.
            // Structure checks are not run for a standalone library.
            List<VerificationIssue> issues = verifier.Verify(VerificationLevel.Reference).Issues;
            return issues.Where(i => i.OwnerType == "Library").ToList();
        }

        /// <summary>
        /// Maps a line within a library script to its line in the library's own text.
        /// </summary>
        private int LibraryLine(string ownerType, string ownerName, string trigger, int line)
        {
            // Scripts that are not library scripts keep their own line numbers. A line of zero or
            // below means no line is known, and it passes through unchanged.
            if (ownerType != "Library" || line <= 0) return line;
            return _lineOffsets.TryGetValue(ScriptKey(ownerType, ownerName, trigger), out int offset) ? line + offset : line;
        }

        /// <summary>
        /// The same key format identifies a script in both _lineOffsets and _level1ErroredScripts,
        /// so both must be built through this method.
        /// </summary>
        private static string ScriptKey(string ownerType, string ownerName, string trigger) =>
            ownerType + "|" + ownerName + "|" + trigger;

        /// <summary>Line offset of each library script within its library, by script key.</summary>
        private readonly Dictionary<string, int> _lineOffsets = new Dictionary<string, int>();

        /// <summary>
        /// Runs verification up to and including the specified depth level.
        /// </summary>
        public AdventureVerificationResult Verify(VerificationLevel maxLevel = VerificationLevel.Structure)
        {
            _result = new AdventureVerificationResult();
            // Lookups are built before any level runs, because the reference checks and the
            // structure checks both read them.
            BuildLookups();

            // Each level runs if the requested level is at or above it, so the checks rely on the
            // enum's numeric order. The default depth of Structure runs all four levels.
            if (maxLevel >= VerificationLevel.Syntax) RunLevel1_Syntax();
            if (maxLevel >= VerificationLevel.Semantic) RunLevel2_Semantic();
            // The library lint runs alongside the reference checks, so it takes effect from
            // Reference depth upward.
            if (maxLevel >= VerificationLevel.Reference) { RunLevel3_References(); RunLibraryLint(); }
            // The engine-level note and the spoken-name checks run only at Structure depth, after
            // the other structure checks.
            if (maxLevel >= VerificationLevel.Structure) { RunLevel4_Structure(); CheckEngineLevel(); CheckSpokenNames(); }

            return _result;
        }

        /// <summary>
        /// Warns where a player cannot tell two things apart by listening, and suggests a
        /// second name for things whose only name is a quiet word such as "fourth".
        /// </summary>
        private void CheckSpokenNames()
        {
            // A standalone shell has no locations, items or NPCs to compare.
            if (_standalone) return;
            foreach (Location loc in _adventure.Locations)
            {
                // Collects every item, NPC and enabled exit in one location, each with a display
                // label and the words a listener would hear.
                var things = new List<(string Label, string[] Words)>();
                foreach (int id in loc.ItemIds)
                {
                    // Ids that do not resolve to an item are skipped rather than reported here.
                    Item item = _adventure.GetItem(id);
                    if (item != null) things.Add((item.Label, SpokenWords(item.AllNames())));
                }
                foreach (int id in loc.NpcIds)
                {
                    NPC npc = _adventure.GetNPC(id);
                    if (npc != null) things.Add((npc.Label, SpokenWords(npc.AllNames())));
                }
                // An exit is labelled by its description, or by its direction when the description
                // is blank. Both texts supply its spoken words.
                foreach (Link link in loc.Links.Where(l => l.IsEnabled))
                    things.Add((string.IsNullOrWhiteSpace(link.Description) ? link.Direction : link.Description,
                                SpokenWords(new[] { link.Direction, link.Description })));

                // Compares each unordered pair once and adds one note per confusable pair. For
                // example, four things give six comparisons.
                for (int i = 0; i < things.Count; i++)
                {
                    for (int j = i + 1; j < things.Count; j++)
                    {
                        // A pair is confusable when any word of one sounds like any word of the
                        // other, according to PhoneticMatcher.
                        bool confusable = things[i].Words.Any(a => things[j].Words.Any(b => PhoneticMatcher.SoundAlike(a, b)));
                        if (confusable) _result.AddInfo("Location", loc.Name,
                            $"'{things[i].Label}' and '{things[j].Label}' sound alike. Players using voice may be asked which they meant.");
                    }
                }
            }

            // Items and NPCs are checked across the whole adventure, not per location.
            foreach (Item item in _adventure.Items)
                if (NeedsSpokenAlias(item.Name, item.Aliases))
                    _result.AddInfo("Item", item.Name, "Spoken names like '" + item.Name + "' are often misheard. Consider adding an alias such as 'fourth key'.");
            foreach (NPC npc in _adventure.NPCs)
                if (NeedsSpokenAlias(npc.Name, npc.Aliases))
                    _result.AddInfo("NPC", npc.Name, "Spoken names like '" + npc.Name + "' are often misheard. Consider adding an alias such as 'fourth guard'.");
        }

        /// <summary>
        /// Splits each name into words with PatternMatcher.Normalise, treating null names as empty.
        /// It keeps words of three or more letters that are not stop words, and removes
        /// case-insensitive duplicates.
        /// </summary>
        private static string[] SpokenWords(IEnumerable<string> names) =>
            names.SelectMany(n => PatternMatcher.Normalise(n ?? string.Empty)).Where(w => w.Length >= 3 && !StopWords.Default.Contains(w))
                 .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Returns true only for a name of more than one word whose last word is all digits, or a
        /// single letter other than "a" or "i", and which has no non-blank alias.
        /// </summary>
        private static bool NeedsSpokenAlias(string name, IEnumerable<string> aliases)
        {
            // For example, if Normalise turns "Key 4" into "key" and "4", the last word is all
            // digits and there are two words, so with no aliases a note is added. A one-word name
            // never qualifies.
            string[] words = PatternMatcher.Normalise(name ?? string.Empty);
            if (words.Length == 0) return false;
            string last = words[^1];
            bool spokenOnly = last.All(char.IsDigit) || (last.Length == 1 && last != "a" && last != "i");
            return spokenOnly && words.Length > 1 && !aliases.Any(a => !string.IsNullOrWhiteSpace(a));
        }

        /// <summary>
        /// The check is skipped in standalone mode, and no note is added when the computed minimum
        /// engine level is 1 or lower.
        /// </summary>
        private void CheckEngineLevel()
        {
            if (_standalone) return;
            // Scripts are parsed again here with the library and profile, separately from the
            // Level 1 parse.
            var parsed = new ParsedScripts(_adventure, _library, _profile);
            int level = FeatureRegistry.ComputeMinEngineLevel(_adventure, parsed);
            if (level <= 1) return;
            // Lists the features that require the computed level, so the note explains why that
            // level is needed.
            var names = FeatureRegistry.FeaturesRequiringLevel(_adventure, parsed, level);
            _result.AddInfo("Adventure", _adventure.AdventureName,
                $"This adventure needs FenteZo level {level} because it uses: {string.Join(", ", names)}. " +
                "Players with older apps will be asked to update.");
        }

        private void RunLibraryLint()
        {
            if (_library == null) return;
            // The same fallback from Name to SourceName is used in EnumerateAllScripts, so library
            // issues from both places carry the same owner name.
            string libraryName = _library.Name.Length > 0 ? _library.Name : _library.SourceName;
            // Only adventures with real content can shadow library scripts, so this check is
            // skipped for a standalone shell.
            if (!_standalone)
            {
            // The adventure's own scripts take priority over the library.
            foreach (LibraryScript script in _library.Scripts)
                if (_adventure.GlobalEvents.ContainsKey(script.Name) || _adventure.GlobalProcedures.ContainsKey(script.Name))
                    _result.AddInfo("Library", libraryName,
                        "'" + script.Name + "' is also defined in the adventure's own scripts, which take priority over this library.");
            }

            // Reduces a language tag to its primary subtag in lower case. For example, "en-GB" and
            // "EN_us" both become "en" and raise no warning, while "en" and "fr" do.
            static string Base(string tag) => tag.Split('-', '_')[0].Trim().ToLowerInvariant();
            // No warning is raised if either language is unset.
            if (!_standalone && _library.Language.Length > 0 && !string.IsNullOrWhiteSpace(_adventure.Language) &&
                Base(_library.Language) != Base(_adventure.Language))
                _result.AddWarning("Library", libraryName,
                    $"Library language '{_library.Language}' differs from the adventure's language '{_adventure.Language}'.",
                    VerificationLevel.Reference);

            // Default-library scripts whose names this library lacks, compared case-insensitively,
            // fall back to the engine default. They are listed together in one note.
            var missing = ScriptLibraryService.Default.Scripts
                .Where(d => _library.Scripts.All(s => !s.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(d => d.Name).ToList();
            if (missing.Count > 0)
                _result.AddInfo("Library", libraryName,
                    "Not defined here (the engine default is used): " + string.Join(", ", missing));
        }

        // ================================================================
        // Lookups
        // ================================================================

        private void BuildLookups()
        {
            // Lookups come straight from the adventure collections. Duplicate names or ids
            // collapse into one entry.
            _itemIds = _adventure.Items.Select(i => i.Id).ToHashSet();
            _itemNames = _adventure.Items.Select(i => i.Name.ToLowerInvariant()).ToHashSet();
            _npcIds = _adventure.NPCs.Select(n => n.Id).ToHashSet();
            _npcNames = _adventure.NPCs.Select(n => n.Name.ToLowerInvariant()).ToHashSet();
            _locationIds = _adventure.Locations.Select(l => l.Id).ToHashSet();
            _locationNames = _adventure.Locations.Select(l => l.Name.ToLowerInvariant()).ToHashSet();

            // Keys are lower-cased so that CheckNamedScriptRef can match script names
            // case-insensitively.
            _globalScriptKeys = _adventure.GlobalEvents.Keys
                .Concat(_adventure.GlobalProcedures.Keys)
                .Concat(_adventure.GlobalFunctions.Keys)
                .Select(k => k.ToLowerInvariant()).ToHashSet();

            // Built-in libraries provide procedures/functions not configured by the adventure
            var libs = new[] { _library, ScriptLibraryService.Default };
            // Gathers the script names of the attached library and the default library. The
            // attached library may be null and is then skipped.
            var libNames = new HashSet<string>();
            foreach (var lib in libs)
            {
                if (lib == null) continue;
                foreach (var s in lib.Scripts)
                    libNames.Add(s.Name.ToLowerInvariant());
            }
            // Library script names count as resolvable targets for call, RunScript and [SCRIPT:]
            // references.
            _globalScriptKeys.UnionWith(libNames);

            // Function-only keys are GlobalFunctions keys that are NOT also procedures.
            // Calling them with bare "call X" is a common mistake.
            var procKeys = _adventure.GlobalEvents.Keys.Concat(_adventure.GlobalProcedures.Keys)
                .Select(k => k.ToLowerInvariant()).ToHashSet();
            // A library script with the same name as a function makes that name callable as a
            // script, so it is excluded from the function-only set.
            procKeys.UnionWith(libNames);
            _functionOnlyKeys = _adventure.GlobalFunctions.Keys
                .Select(k => k.ToLowerInvariant())
                .Where(k => !procKeys.Contains(k)).ToHashSet();

            // CheckDaemonRef compares lower-cased string arguments against these names.
            _daemonNames = _adventure.Daemons.Select(d => d.Name.ToLowerInvariant()).ToHashSet();
        }

        // ================================================================
        // Level 1 — Syntax
        // ================================================================

        private void RunLevel1_Syntax()
        {
            // Level 1 includes library scripts, and their line offsets are recorded during
            // enumeration, before each script reaches TryParse.
            foreach (var (ownerType, ownerName, trigger, script) in
                     EnumerateAllScripts(includeLibrary: true))
            {
                // Every enumerated script is counted, including blank ones, because the count is
                // taken before TryParse skips blank scripts.
                _result.ScriptCount++;
                TryParse(ownerType, ownerName, trigger, script);
            }
        }

        /// <summary>
        /// Holds the keys of scripts that failed to lex or parse, so that Level 2 does not report
        /// further errors on them.
        /// </summary>
        private readonly HashSet<string> _level1ErroredScripts = new HashSet<string>();

        private void TryParse(string ownerType, string ownerName, string trigger, string script)
        {
            // A blank script is neither counted as failed nor parsed.
            if (string.IsNullOrWhiteSpace(script)) return;
            try
            {
                var lexer = new ScriptLexer(script, _profile);
                var tokens = lexer.Tokenise();
                var parser = new ScriptParser(tokens);
                ScriptProgram program = parser.Parse();
                // The parser collects errors instead of throwing. Each error becomes its own
                // issue, with the line taken from the message text and mapped into library
                // coordinates.
                if (parser.ParseErrors.Count > 0)
                {
                    _level1ErroredScripts.Add(ScriptKey(ownerType, ownerName, trigger));
                    foreach (string err in parser.ParseErrors)
                        _result.AddError(ownerType, ownerName, trigger, script,
                            LibraryLine(ownerType, ownerName, trigger, ScriptException.ExtractLine(err)), err);
                }
                else
                {
                    // The repeat-cost check runs only on scripts that parsed cleanly, since it
                    // walks the syntax tree.
                    CheckNestedRepeats(ownerType, ownerName, trigger, program);
                }
            }
            catch (ScriptException ex)
            {
                // Lexer or parser exceptions are reported with the line moved into the issue's
                // Line field, and with "at line N" and short context prefixes removed from the
                // message.
                _level1ErroredScripts.Add(ScriptKey(ownerType, ownerName, trigger));
                _result.AddError(ownerType, ownerName, trigger, script,
                    LibraryLine(ownerType, ownerName, trigger, ScriptException.ExtractLine(ex.Message)),
                    StripContext(ex.Message));
            }
            catch (Exception ex)
            {
                // Any other exception still marks the script as failed, but no line is known, so 0
                // is used.
                _level1ErroredScripts.Add(ScriptKey(ownerType, ownerName, trigger));
                _result.AddError(ownerType, ownerName, trigger, script, 0,
                    "Unexpected error: " + ex.Message);
            }
        }

        // Nested repeats that can pass this many times in a single turn are worth a note.
        private const long NestedRepeatInfoThreshold = 10_000;

        /// <summary>
        /// The worst cost is the larger of the cost of the top-level statements and the cost of
        /// each function body. Costs are not added across them.
        /// </summary>
        private void CheckNestedRepeats(string ownerType, string ownerName, string trigger, ScriptProgram program)
        {
            long worst = MaxRepeatProduct(program.Statements);
            foreach (FunctionDefinition f in program.Functions.Values)
                worst = Math.Max(worst, MaxRepeatProduct(f.Body));

            // The note appears only above 10,000 passes. For example, a repeat 50 holding a repeat
            // 300 gives 15,000 passes and is reported.
            if (worst > NestedRepeatInfoThreshold)
                _result.AddInfo(ownerType, ownerName,
                    $"{(string.IsNullOrEmpty(trigger) ? "A script" : "'" + trigger + "'")} has nested 'repeat' loops that can run {worst:N0} passes in one turn. " +
                    "If a turn does too much work, FenteZo will stop it and undo the turn.");
        }

        /// <summary>
        /// Product of repeat counts along the most expensive chain of nested repeats.
        /// Sibling statements take the largest, not the sum; foreach and if bodies
        /// are followed without multiplying.
        /// </summary>
        private static long MaxRepeatProduct(IEnumerable<ScriptNode> statements)
        {
            // Starting at 1 means an empty statement list, or one without repeats, costs 1. A
            // repeat with an empty body then costs just its own count.
            long worst = 1;
            foreach (ScriptNode node in statements)
            {
                // A repeat multiplies its count, clamped to 0 to 1,000, by the cost of its body. A
                // count of 5,000 therefore counts as 1,000, and a negative count makes that repeat
                // cost 0.
                long product = node switch
                {
                    RepeatStmt r => Math.Clamp(RepeatCount(r.Count), 0, 1_000) * MaxRepeatProduct(r.Body),
                    ForEachStmt f => MaxRepeatProduct(f.Body),
                    IfStmt iff => Math.Max(MaxRepeatProduct(iff.ThenBranch), MaxRepeatProduct(iff.ElseBranch)),
                    _ => 1,
                };
                // Keeps the running maximum no larger than long.MaxValue / 2.
                worst = Math.Max(worst, Math.Min(product, long.MaxValue / 2));
            }
            return worst;
        }

        /// <summary>
        /// Only a literal count that parses as a whole number is used. For example, a variable
        /// count, or a literal such as 2.5 that fails the long parse, is taken as 1,000, so two
        /// nested repeats with variable counts cost 1,000,000.
        /// </summary>
        private static long RepeatCount(ScriptNode count) =>
            count is LiteralExpr lit && lit.Value != null
                && long.TryParse(Convert.ToString(lit.Value, System.Globalization.CultureInfo.InvariantCulture), out long n)
                ? n : 1_000;

        // ================================================================
        // Level 2 — Semantic
        // ================================================================

        private void RunLevel2_Semantic()
        {
            // One validator is created per Verify call and shared by every script.
            var validator = new ScriptValidator(_adventure, _profile);

            foreach (var (ownerType, ownerName, trigger, script) in
                     EnumerateAllScripts(includeLibrary: true))
            {
                // Blank scripts carry nothing to validate.
                if (string.IsNullOrWhiteSpace(script)) continue;

                // Skip if already errored at Level 1
                if (_level1ErroredScripts.Contains(ScriptKey(ownerType, ownerName, trigger))) continue;

                // Each validator issue keeps its own severity and message, and is tagged with the
                // Semantic level and the owning script.
                ValidationResult results = validator.Validate(script);
                foreach (ValidationIssue issue in results.Issues)
                {
                    // An unhandled severity value throws ArgumentOutOfRangeException, which aborts
                    // the whole Verify call.
                    _result.Add(new VerificationIssue
                    {
                        Severity = issue.Severity switch
                        {
                            ValidationSeverity.Error => VerificationSeverity.Error,
                            ValidationSeverity.Warning => VerificationSeverity.Warning,
                            ValidationSeverity.Info => VerificationSeverity.Info,
                            _ => throw new ArgumentOutOfRangeException(nameof(issue.Severity),
                                issue.Severity, "Unhandled ValidationSeverity value")
                        },
                        Level = VerificationLevel.Semantic,
                        OwnerType = ownerType,
                        OwnerName = ownerName,
                        TriggerName = trigger,
                        ScriptText = script,
                        Line = LibraryLine(ownerType, ownerName, trigger, issue.Line),
                        Message = issue.Message,
                    });
                }
            }
        }

        // ================================================================
        // Level 3 — References
        // ================================================================

        private void RunLevel3_References()
        {
            // Level 3 walks every script, including library scripts, whether or not it parsed at
            // Level 1. It works on tokens, not on the syntax tree.
            foreach (var (ownerType, ownerName, trigger, script) in
                     EnumerateAllScripts(includeLibrary: true))
            {
                if (string.IsNullOrWhiteSpace(script)) continue;
                CheckScriptReferences(ownerType, ownerName, trigger, script);
            }
        }

        private void CheckScriptReferences(string ownerType, string ownerName, string trigger, string script)
        {
            List<Token> tokens;
            // Lexer failures are not reported again here.
            try { tokens = new ScriptLexer(script, _profile).Tokenise(); }
            catch { return; /* Level 1 already reported lexer errors */ }

            // The loop stops two tokens before the end, so tokens[i + 1] and tokens[i + 2] are
            // always in range for the RunScript check. The last two tokens are not visited as
            // start positions.
            for (int i = 0; i < tokens.Count - 2; i++)
            {
                Token tok = tokens[i];

                // NPC("name") or NPC(id) style refs
                if (tok.Type == TokenType.Identifier
                    && string.Equals(tok.Lexeme, "NPC", StringComparison.OrdinalIgnoreCase))
                {
                    // Matching the identifier ignores case, so "npc(" and "NPC(" are both checked.
                    CheckEntityRef(tokens, i, "NPC", ownerType, ownerName, trigger, script);
                }

                // Item("name") or Item(id) style refs
                if (tok.Type == TokenType.Identifier
                    && string.Equals(tok.Lexeme, "Item", StringComparison.OrdinalIgnoreCase))
                {
                    CheckEntityRef(tokens, i, "Item", ownerType, ownerName, trigger, script);
                }

                // call "ScriptKey"
                if (tok.Type == TokenType.Call && i + 1 < tokens.Count
                    && tokens[i + 1].Type == TokenType.String)
                {
                    // A call followed by a string literal is checked as a script name. A call
                    // whose target is not a string token is not checked here.
                    string scriptName = tokens[i + 1].Literal as string ?? string.Empty;
                    CheckNamedScriptRef(scriptName, "call \"" + scriptName + "\"", tok.Line,
                        ownerType, ownerName, trigger, script);
                }

                // RunScript("ScriptKey")
                if (tok.Type == TokenType.Identifier
                    && string.Equals(tok.Lexeme, "RunScript", StringComparison.OrdinalIgnoreCase)
                    && tokens[i + 1].Type == TokenType.LParen
                    && tokens[i + 2].Type == TokenType.String)
                {
                    // Only RunScript( followed directly by a string literal is checked. Computed
                    // names are not.
                    string scriptName = tokens[i + 2].Literal as string ?? string.Empty;
                    CheckNamedScriptRef(scriptName, "RunScript(\"" + scriptName + "\")", tok.Line,
                        ownerType, ownerName, trigger, script);
                }

                // [SCRIPT:key] tags inside string literals.
                if (tok.Type == TokenType.String
                    && tok.Literal is string printLit)
                {
                    // Any string literal may hold [SCRIPT:key] tags. Each tag is trimmed and
                    // checked in the same way as a call.
                    foreach (Match m in _scriptTagRx.Matches(printLit))
                    {
                        string scriptName = m.Groups[1].Value.Trim();
                        CheckNamedScriptRef(scriptName, "[SCRIPT:" + scriptName + "]", tok.Line,
                            ownerType, ownerName, trigger, script);
                    }
                }

                // Daemon lifecycle method references
                if (tok.Type == TokenType.Identifier
                    && string.Equals(tok.Lexeme, "Daemon", StringComparison.OrdinalIgnoreCase))
                {
                    // Checks the shape Daemon.<method>("name"). The method name itself is not
                    // inspected.
                    CheckDaemonRef(tokens, i, ownerType, ownerName, trigger, script);
                }

                // Audio alias references: Audio/Music/Sound with a string argument
                if (tok.Type == TokenType.Identifier &&
                    (string.Equals(tok.Lexeme, "Audio", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tok.Lexeme, "Music", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tok.Lexeme, "Sound", StringComparison.OrdinalIgnoreCase)))
                {
                    // Audio, Music and Sound followed by a string argument are all checked against
                    // the same media alias list.
                    CheckAudioAliasRef(tokens, i, ownerType, ownerName, trigger, script);
                }
            }

            // Inline <AUDIO:alias, ...> directives embedded in print strings
            CheckInlineAudioTags(tokens, ownerType, ownerName, trigger, script);
        }

        /// <summary>
        /// Requires the shape Identifier ( String followed by at least one more token. That token
        /// is not type-checked.
        /// </summary>
        private void CheckEntityRef(List<Token> tokens, int pos, string entityType,
            string ownerType, string ownerName, string trigger, string script)
        {
            // Pattern: Identifier LParen String RParen
            if (pos + 3 >= tokens.Count) return;
            if (tokens[pos + 1].Type != TokenType.LParen) return;
            if (tokens[pos + 2].Type != TokenType.String) return;

            // The argument is lower-cased to match the lower-cased name sets. A numeric id only
            // counts when it is written as a string, such as Item("12").
            string arg = (tokens[pos + 2].Literal as string ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(arg)) return;

            bool resolves;
            // A reference resolves by name or by numeric id. For example, NPC("7") resolves if any
            // NPC has id 7.
            if (entityType == "NPC")
                resolves = _npcNames.Contains(arg) || (int.TryParse(arg, out int nid) && _npcIds.Contains(nid));
            else
                resolves = _itemNames.Contains(arg) || (int.TryParse(arg, out int iid) && _itemIds.Contains(iid));

            // A library script that names a specific entity always gets an informational note,
            // even when the name resolves. A standalone library stops there, because its shell
            // adventure has nothing to resolve against.
            if (ownerType == "Library")
            {
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Info,
                    Level = VerificationLevel.Reference,
                    OwnerType = ownerType, OwnerName = ownerName,
                    TriggerName = trigger, ScriptText = script,
                    Line = LibraryLine(ownerType, ownerName, trigger, tokens[pos].Line),
                    Message = $"{entityType}(\"{arg}\") names a specific {entityType.ToLower()}; " +
                              $"this won't work in other adventures",
                });
                if (_standalone) return;
            }
            // The unresolved-name warning applies to adventure scripts and to libraries checked
            // against a real adventure.
            if (!resolves)
            {
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Warning,
                    Level = VerificationLevel.Reference,
                    OwnerType = ownerType, OwnerName = ownerName,
                    TriggerName = trigger, ScriptText = script,
                    Line = LibraryLine(ownerType, ownerName, trigger, tokens[pos].Line),
                    Message = $"{entityType}(\"{arg}\") — " +
                              $"no {entityType.ToLower()} with this name exists",
                });
            }
        }

        /// <summary>
        /// Unknown names get a "not found" warning. Names that resolve only to a function get a
        /// different warning.
        /// </summary>
        private void CheckNamedScriptRef(string scriptName, string display, int line,
            string ownerType, string ownerName, string trigger, string script)
        {
            // Lower-cased to match the lookup sets, so "OpenGate" and "opengate" resolve the same
            // way.
            string key = scriptName.ToLowerInvariant();
            string problem = null;
            // With the three callers shown, the display text starts with "call", "RunScript(" or
            // "[SCRIPT:", so a function-only name always produces the function warning.
            if (!_globalScriptKeys.Contains(key))
                problem = display + " — script not found in GlobalEvents, GlobalProcedures or a script library";
            else if (_functionOnlyKeys.Contains(key) && !display.StartsWith("function", StringComparison.Ordinal))
                problem = $"{display} — '{scriptName}' is a function, so this runs nothing; " +
                          $"call it as function.{scriptName}(...)";
            if (problem == null) return;

            _result.Add(new VerificationIssue
            {
                Severity = VerificationSeverity.Warning,
                Level = VerificationLevel.Reference,
                OwnerType = ownerType, OwnerName = ownerName,
                TriggerName = trigger, ScriptText = script,
                Line = LibraryLine(ownerType, ownerName, trigger, line), Message = problem,
            });
        }

        /// <summary>
        /// Skipped in standalone mode, because the shell adventure has no daemons.
        /// </summary>
        private void CheckDaemonRef(List<Token> tokens, int pos,
            string ownerType, string ownerName, string trigger, string script)
        {
            if (_standalone) return;
            // Requires Daemon . <name> ( String, so tokens up to pos + 4 must exist.
            if (pos + 4 >= tokens.Count) return;
            if (tokens[pos + 1].Type != TokenType.Dot) return;
            if (tokens[pos + 3].Type != TokenType.LParen) return;
            if (tokens[pos + 4].Type != TokenType.String) return;

            string arg = (tokens[pos + 4].Literal as string ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(arg)) return;

            if (!_daemonNames.Contains(arg))
            {
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Warning,
                    Level = VerificationLevel.Reference,
                    OwnerType = ownerType, OwnerName = ownerName,
                    TriggerName = trigger, ScriptText = script,
                    Line = LibraryLine(ownerType, ownerName, trigger, tokens[pos].Line),
                    Message = "Daemon \"" + arg + "\" — no daemon with this name exists in the adventure",
                });
            }
        }

        /// <summary>
        /// Only the first string argument is checked. It may match any media file's alias, ignoring
        /// case, whatever the media type.
        /// </summary>
        private void CheckAudioAliasRef(List<Token> tokens, int pos,
            string ownerType, string ownerName, string trigger, string script)
        {
            if (pos + 3 >= tokens.Count) return;
            if (tokens[pos + 1].Type != TokenType.LParen) return;
            if (tokens[pos + 2].Type != TokenType.String) return;

            string alias = tokens[pos + 2].Literal as string ?? string.Empty;
            if (string.IsNullOrEmpty(alias)) return;

            // This is a linear scan over the media list for each reference.
            bool found = _adventure.MediaFiles.Any(mf => mf.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (!found)
            {
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Warning,
                    Level = VerificationLevel.Reference,
                    OwnerType = ownerType, OwnerName = ownerName,
                    TriggerName = trigger, ScriptText = script,
                    Line = LibraryLine(ownerType, ownerName, trigger, tokens[pos].Line),
                    Message = "Audio alias \"" + alias + "\" is not registered in the Media Manager",
                });
            }
        }

        /// <summary>
        /// Scans every string token in the script, including the last two, which the main reference
        /// loop does not visit as start positions.
        /// </summary>
        private void CheckInlineAudioTags(List<Token> tokens,
            string ownerType, string ownerName, string trigger, string script)
        {
            foreach (var t in tokens)
            {
                if (t.Type != TokenType.String) continue;
                string s = t.Literal as string ?? string.Empty;
                // A cheap substring test avoids running the regex on strings that contain no audio
                // tag.
                if (!s.Contains("<AUDIO", StringComparison.OrdinalIgnoreCase)) continue;

                foreach (Match m in _inlineAudioRx.Matches(s))
                {
                    // The alias is the text after "<AUDIO:" up to the first comma or '>', trimmed.
                    // For example, "<AUDIO:rain, loop>" yields "rain". An unclosed tag does not
                    // match and is not checked.
                    string alias = m.Groups[1].Value.Trim();
                    bool found = _adventure.MediaFiles.Any(mf => mf.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
                    if (!found)
                    {
                        _result.Add(new VerificationIssue
                        {
                            Severity = VerificationSeverity.Warning,
                            Level = VerificationLevel.Reference,
                            OwnerType = ownerType, OwnerName = ownerName,
                            TriggerName = trigger, ScriptText = script,
                            Line = LibraryLine(ownerType, ownerName, trigger, t.Line),
                            Message = "Inline audio alias \"" + alias + "\" is not registered in the Media Manager",
                        });
                    }
                }
            }
        }

        // ================================================================
        // Level 4 — Structure
        // ================================================================

        private void RunLevel4_Structure()
        {
            // The structure checks are independent of each other. Their order only decides the
            // order of issues in the result.
            CheckStartLocation();
            CheckReachability();
            CheckOrphanedItems();
            CheckOrphanedNPCs();
            CheckDuplicateDisplayNames();
            CheckBrokenLinks();
            CheckMissingScripts();
            CheckDaemonScripts();
            CheckNPCVoiceProfiles();
            CheckNPCAliasCollisions();
            CheckFurniture();
            CheckLocationMedia();
            CheckTimers();
            CheckDuplicateScripts();
            CheckScriptOwnedEvents();
            CheckDirectionVerbCollisions();
            CheckInputRedirectContext();
            CheckCodeBeforeAsk();
            CheckSoundMode();
            CheckEmptyFields();
            CheckCopiedDefaultScripts();
            CheckRoomDescriptionOutput();
        }

        /// <summary>
        /// A global script identical to the engine default overrides it for nothing,
        /// so later changes to the default never reach this adventure.
        /// </summary>
        private void CheckCopiedDefaultScripts()
        {
            // Global events and global procedures are both compared against the default library's
            // procedures with the same exact name.
            if (_standalone) return;
            var copies = new (string OwnerType, string Where, Dictionary<string, string> Scripts)[]
            {
                ("Global", "GlobalEvents", _adventure.GlobalEvents),
                ("Procedure", "GlobalProcedures", _adventure.GlobalProcedures),
            };
            foreach (var (ownerType, where, scripts) in copies)
                foreach (var (key, body) in scripts)
                {
                    // A library that defines this name too makes the override meaningful.
                    LibraryScript? libraryDef = ScriptLibraryService.Default.Procedures.FirstOrDefault(s => s.Name == key);
                    // The check is skipped when the default library has no such procedure, or when
                    // the attached library also defines it, since the adventure's copy then
                    // overrides that library's version.
                    if (libraryDef == null || _library?.FindProcedure(key) != null) continue;
                    // Compared after line-end normalisation, so differences only in CRLF or
                    // trailing spaces still count as identical.
                    if (NormaliseLineEnds(body) != NormaliseLineEnds(libraryDef.Text)) continue;
                    // RedundantDefaultScript carries the key so the issue identifies which
                    // override duplicates the default.
                    _result.Add(new VerificationIssue
                    {
                        Severity = VerificationSeverity.Info,
                        Level = VerificationLevel.Structure,
                        OwnerType = ownerType, OwnerName = _adventure.AdventureName,
                        TriggerName = key, ScriptText = body,
                        RedundantDefaultScript = key,
                        Message = $"{where}[\"{key}\"] is identical to the engine default and overrides it. " +
                                  "You can delete it to follow the engine default.",
                    });
                }
        }

        /// <summary>
        /// Converts CRLF and bare CR to LF and trims trailing whitespace from each line, then
        /// strips blank lines at both ends. For example, "a  \r\nb\r\n" becomes "a\nb".
        /// </summary>
        private static string NormaliseLineEnds(string script) =>
            string.Join("\n", script.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd())).Trim('\n');

        /// <summary>
        /// Notes when entering a location prints no room description.
        /// </summary>
        private void CheckRoomDescriptionOutput()
        {
            // The decision about whether a description is missing is made entirely by
            // RoomDescriptionCheck, using the library and profile. Standalone shells are skipped.
            if (_standalone || !RoomDescriptionCheck.IsMissing(_adventure, _library, _profile)) return;
            _result.AddInfo("Adventure", _adventure.AdventureName,
                "Nothing prints a room description when the player enters a location. On Location Enter prints text, " +
                "so FenteZo doesn't describe the room itself, and players only see the description if they type look. " +
                "To use the standard description, add call \"DescribeRoom\" to On Location Enter.");
        }

        /// <summary>
        /// Reports empty fields: required ones as errors, the rest as notes.
        /// </summary>
        private void CheckEmptyFields()
        {
            // Required fields become errors. All other missing fields become informational notes.
            foreach (MissingField m in FieldRules.Missing(_adventure))
            {
                // An owner with a blank name is shown by type, so an unnamed Item appears as
                // "(unnamed item)".
                string name = string.IsNullOrWhiteSpace(m.OwnerName) ? "(unnamed " + m.OwnerType.ToLowerInvariant() + ")" : m.OwnerName;
                if (m.Need == FieldNeed.Required)
                    _result.Add(new VerificationIssue
                    {
                        Severity = VerificationSeverity.Error, Level = VerificationLevel.Structure,
                        OwnerType = m.OwnerType, OwnerName = name,
                        Message = $"An {m.OwnerType.ToLowerInvariant()} has no {m.Label}.",
                    });
                else
                    _result.AddInfo(m.OwnerType, name, $"{m.OwnerType} '{name}' has no {m.Label}.");
            }
        }

        /// <summary>
        /// An unset mode gets one note and stops there. Needs sound always gets a note, plus a
        /// warning when nothing plays sound. Text only gets a note when something does play sound.
        /// Any other mode gets no message.
        /// </summary>
        private void CheckSoundMode()
        {
            string where = _adventure.AdventureName;
            SoundMode mode = _adventure.SoundMode;
            if (mode == SoundMode.Unspecified)
            {
                _result.AddInfo("Adventure", where, "Sound mode isn't set, so players won't see a sound label. Choose one in Adventure Settings → Audio.");
                return;
            }
            bool usesSound = AdventurePlaysSound();
            if (mode == SoundMode.NeedsSound)
            {
                if (!usesSound)
                    _result.AddWarning("Adventure", where, "This adventure is marked Needs sound, but it has no sound. Players are told to expect sound that isn't there.", VerificationLevel.Structure);
                _result.AddInfo("Adventure", where, "Needs sound tells players there is no text route. If every audio clue also appears in text, choose Better with sound.");
                return;
            }
            if (mode == SoundMode.TextOnly && usesSound)
                _result.AddInfo("Adventure", where, "This adventure plays sound but is marked Text only. If it works without the sound, choose Better with sound.");
        }

        /// <summary>Whether anything in the adventure actually produces sound.</summary>
        private bool AdventurePlaysSound()
        {
            // Any sound media file, or any location audio alias, is enough to count as playing
            // sound, without scanning scripts.
            if (_adventure.MediaFiles.Any(m => m.IsSound)) return true;
            if (_adventure.Locations.Any(l => !string.IsNullOrWhiteSpace(l.AudioAlias))) return true;
            // Only the adventure's own scripts are scanned, and scripts that fail to lex are
            // skipped.
            foreach (var (_, _, _, script) in EnumerateAllScripts(includeLibrary: false))
            {
                if (string.IsNullOrWhiteSpace(script)) continue;
                List<Token> tokens;
                try { tokens = new ScriptLexer(script, _profile).Tokenise(); } catch { continue; }
                for (int i = 0; i < tokens.Count; i++)
                {
                    Token t = tokens[i];
                    // An inline <AUDIO tag in any string counts as sound.
                    if (t.Type == TokenType.String && (t.Literal as string ?? string.Empty).Contains("<AUDIO", StringComparison.OrdinalIgnoreCase)) return true;
                    if (t.Type == TokenType.Identifier && (string.Equals(t.Lexeme, "Audio", StringComparison.OrdinalIgnoreCase) ||
                                                            string.Equals(t.Lexeme, "Music", StringComparison.OrdinalIgnoreCase) ||
                                                            string.Equals(t.Lexeme, "Sound", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (i > 0 && tokens[i - 1].Type == TokenType.Dot) continue; // object.audio
                        // A bare Audio, Music or Sound only counts as sound when it is followed by
                        // a dot or an opening bracket. For example, Sound.Play(...) counts, but
                        // item.Sound does not.
                        if (i + 1 < tokens.Count && (tokens[i + 1].Type == TokenType.Dot || tokens[i + 1].Type == TokenType.LParen)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Words the player can already type as commands.
        /// </summary>
        private static readonly HashSet<string> BuiltInCommandWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "exit", "leave", "enter", "quit",                  // EXIT / LEAVE / ENTER / QUIT
            "look", "wait", "help", "hint", "score", "save", "undo", "inventory", "again",
            "take", "drop", "get", "give", "open", "close", "push", "pull", "climb", "read", "listen",
            "wear", "eat", "drink", "use", "examine", "talk", "ask",
        };

        /// <summary>
        /// Direction words that are also built-in commands. A player typing the bare name is
        /// running the command, not taking the exit.
        /// </summary>
        private void CheckDirectionVerbCollisions()
        {
            // The direction is trimmed and compared without regard to case, so " Exit " matches
            // "exit".
            foreach (Location loc in _adventure.Locations)
                foreach (Link link in loc.Links)
                    if (BuiltInCommandWords.Contains(link.Direction.Trim()))
                        _result.AddWarning("Location", loc.Name,
                            $"Exit direction '{link.Direction}' is also a built-in command word, so typing it may run that command (EXIT quits the game) instead of taking the exit. Rename the direction.",
                            VerificationLevel.Structure);
        }

        /// <summary>
        /// Input.Redirect has an effect only in global, procedure, function and daemon
        /// scripts; anywhere else it does nothing.
        /// </summary>
        private void CheckInputRedirectContext()
        {
            // Library scripts are not included. The search is a plain case-insensitive text match,
            // so the phrase in a comment or a string also triggers the warning.
            foreach (var (ownerType, ownerName, trigger, script) in EnumerateAllScripts(includeLibrary: false))
            {
                // Only these four owner types are exempt. Location, item, NPC, pattern and
                // pattern-outcome scripts are all flagged.
                bool redirectScript = ownerType == "Global" || ownerType == "Procedure" || ownerType == "Function" || ownerType == "Daemon";
                if (!redirectScript && script.Contains("Input.Redirect", StringComparison.OrdinalIgnoreCase))
                    _result.Add(new VerificationIssue
                    {
                        Severity = VerificationSeverity.Warning, Level = VerificationLevel.Structure,
                        OwnerType = ownerType, OwnerName = ownerName, TriggerName = trigger, ScriptText = script,
                        Message = "Input.Redirect only works in an action override (a GlobalProcedure named after the action); here it has no effect.",
                    });
            }
        }

        /// <summary>
        /// Game.Ask restarts the whole script once it is answered, so output or arithmetic
        /// above the last Game.Ask runs twice. Checks the source line by line.
        /// </summary>
        private void CheckCodeBeforeAsk()
        {
            foreach (var (ownerType, ownerName, trigger, script) in EnumerateAllScripts(includeLibrary: false))
            {
                // Works on raw source lines. Any CR left from CRLF endings is removed later by
                // Trim.
                string[] lines = script.Split('\n');
                int last = Array.FindLastIndex(lines, l => l.Contains("Game.Ask", StringComparison.OrdinalIgnoreCase));
                // Skips scripts with no Game.Ask, and scripts whose only Game.Ask is on the first
                // line, since no line is above it.
                if (last <= 0) continue;
                bool effect = lines.Take(last).Any(l =>
                {
                    string t = l.Trim();
                    return !t.StartsWith('#') && !t.Contains("Game.Ask", StringComparison.OrdinalIgnoreCase)
                        && (t.Contains("+=") || t.Contains("-=") || t.StartsWith("OutputText", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Respond", StringComparison.OrdinalIgnoreCase));
                });
                if (effect)
                    _result.Add(new VerificationIssue
                    {
                        Severity = VerificationSeverity.Warning, Level = VerificationLevel.Structure,
                        OwnerType = ownerType, OwnerName = ownerName, TriggerName = trigger, ScriptText = script,
                        Message = "Game.Ask runs this script again from the top once it is answered, " +
                                  "so the output or arithmetic above the question happens twice. Move it below the last Game.Ask.",
                    });
            }
        }

        /// <summary>
        /// An OnX handler on an item or NPC replaces the default action; one that never
        /// mentions the matching Default call can only refuse the action.
        /// </summary>
        private void CheckScriptOwnedEvents()
        {
            // Each item trigger is paired with the Default call that performs the action. NPCs are
            // checked only for OnGive.
            var itemPairs = new[]
            {
                ("OnPickUp", "DefaultPickUp"), ("OnDrop", "DefaultDrop"),
                ("OnWear", "DefaultWear"),     ("OnRemove", "DefaultRemove"),
                ("OnPutIn", "DefaultPutIn"),
            };
            foreach (var item in _adventure.Items)
                foreach (var (trigger, call) in itemPairs)
                    WarnIfNeverCalls("Item", item.Name, item.Events, trigger, call);
            foreach (var npc in _adventure.NPCs)
                WarnIfNeverCalls("NPC", npc.Name, npc.Events, "OnGive", "DefaultGive");
        }

        private void WarnIfNeverCalls(string ownerType, string ownerName, Dictionary<string, string> events, string trigger, string call)
        {
            // A missing or blank handler leaves the default action in place, so there is nothing
            // to warn about.
            if (!events.TryGetValue(trigger, out string script) || string.IsNullOrWhiteSpace(script)) return;
            // This is a case-insensitive text search, so mentioning the Default call anywhere,
            // even in a comment, avoids the warning.
            if (script.Contains(call, StringComparison.OrdinalIgnoreCase)) return;
            _result.Add(new VerificationIssue
            {
                Severity = VerificationSeverity.Warning, Level = VerificationLevel.Structure,
                OwnerType = ownerType, OwnerName = ownerName, TriggerName = trigger, ScriptText = script,
                Message = $"{trigger} never calls {call}(), so it can only refuse. Call {call}() to allow the action.",
            });
        }

        /// <summary>
        /// Timers wrap silently, so a cycle length that is not a multiple of the
        /// step leaves the wrapping value held longer than the others.
        /// </summary>
        private void CheckTimers()
        {
            foreach (AdventureTimer timer in _adventure.Timers)
            {
                // A step of zero or less is skipped, which also keeps the modulo below from
                // dividing by zero.
                if (timer.TurnsPerStep <= 0) continue;
                // For example, a cycle of 12 with a step of 3 passes, while a cycle of 10 with a
                // step of 3 leaves a remainder of 1 and gets a warning.
                if (timer.CycleLength % timer.TurnsPerStep == 0) continue;
                _result.AddWarning("Timer", timer.Name,
                    $"Timer '{timer.Name}': CycleLength ({timer.CycleLength}) does not " +
                    $"divide evenly by TurnsPerStep ({timer.TurnsPerStep}) — the " +
                    $"wrapping value will be held slightly longer than the others.",
                    VerificationLevel.Structure);
            }
        }

        /// <summary>
        /// Location image and audio are shown by name, so a misspelled alias leaves
        /// the player with nothing and no hint of why.
        /// </summary>
        private void CheckLocationMedia()
        {
            foreach (Location loc in _adventure.Locations)
            {
                // An image alias must match an image media file, ignoring case.
                if (!string.IsNullOrWhiteSpace(loc.ImageAlias) &&
                    !_adventure.MediaFiles.Any(m => m.IsImage && m.Alias.Equals(loc.ImageAlias, StringComparison.OrdinalIgnoreCase)))
                    _result.AddWarning("Location", loc.Name,
                        $"Location '{loc.Name}': image alias '{loc.ImageAlias}' is not in the " +
                        $"adventure's media list.", VerificationLevel.Structure);
                // An audio alias must match a media file that is not an image, so an image with
                // the same alias does not satisfy it.
                if (!string.IsNullOrWhiteSpace(loc.AudioAlias) &&
                    !_adventure.MediaFiles.Any(m => !m.IsImage && m.Alias.Equals(loc.AudioAlias, StringComparison.OrdinalIgnoreCase)))
                    _result.AddWarning("Location", loc.Name,
                        $"Location '{loc.Name}': audio alias '{loc.AudioAlias}' is not in the " +
                        $"adventure's media list.", VerificationLevel.Structure);
            }
        }

        private void CheckFurniture()
        {
            foreach (Location loc in _adventure.Locations)
            {
                foreach (FurnitureItem furn in loc.Furniture)
                {
                    // The two checks are independent, so a nameless piece of furniture with no
                    // description gets both an error and a warning.
                    if (string.IsNullOrWhiteSpace(furn.Name))
                        _result.AddError("Location", loc.Name, "Furniture", string.Empty, 0,
                            $"Location '{loc.Name}': A Furniture item has no name.");
                    if (string.IsNullOrWhiteSpace(furn.Description))
                        _result.AddWarning("Location", loc.Name,
                            $"Location '{loc.Name}': Furniture '{furn.Name}' has no description. " +
                            $"EXAMINE will show nothing.", VerificationLevel.Structure);
                }
            }
        }

        private void CheckStartLocation()
        {
            // A missing start location is only a warning. It returns early so that the existence
            // check does not also report id 0.
            if (_adventure.StartLocationId <= 0)
            {
                _result.AddWarning("Adventure", _adventure.AdventureName,
                    "No start location set. Set one in Adventure Settings.", VerificationLevel.Structure);
                return;
            }
            // A set but unknown start id is an error. CheckReachability then finds no valid start
            // and reports nothing.
            if (!_locationIds.Contains(_adventure.StartLocationId))
            {
                _result.AddError("Adventure", _adventure.AdventureName, string.Empty,
                    string.Empty, 0,
                    $"Start location ID {_adventure.StartLocationId} does not exist.");
            }
        }

        private void CheckReachability()
        {
            // Without a valid start there is no graph root, so no location is reported as
            // unreachable.
            if (!_locationIds.Contains(_adventure.StartLocationId)) return;

            var visited = new HashSet<int>();
            var queue = new Queue<int>();
            queue.Enqueue(_adventure.StartLocationId);
            // The first pass visits everything reachable by following exits from the start
            // location.
            RunBfs(queue, visited);

            // Script-accessible escape hatch: seed in any non-start location that
            // is flagged as script-reachable, then continue BFS. Whatever those
            // places connect to is now reachable even though the static link graph
            // doesn't show it.
            foreach (Location loc in _adventure.Locations)
            {
                // Each flagged location not yet visited becomes an extra root for the second pass.
                // Locations reached only through it then count as reachable.
                if (!loc.SkipReachabilityWarning) continue;
                if (visited.Contains(loc.Id)) continue;
                queue.Enqueue(loc.Id);
            }
            // Both passes share the visited set, so locations reached in the first pass are not
            // walked again.
            RunBfs(queue, visited);

            foreach (Location loc in _adventure.Locations)
            {
                if (!visited.Contains(loc.Id))
                {
                    if (loc.SkipReachabilityWarning)
                    {
                        _result.AddInfo("Location", loc.Name,
                            $"Location '{loc.Name}' (ID {loc.Id}) is not reachable from the " +
                            $"start location (marked script-accessible).");
                    }
                    else
                    {
                        // An unreached location without the flag is a warning.
                        _result.AddWarning("Location", loc.Name,
                            $"Location '{loc.Name}' (ID {loc.Id}) is not reachable " +
                            $"from the start location.", VerificationLevel.Structure);
                    }
                }
            }
        }

        /// <summary>
        /// A breadth-first walk over exit destinations. It adds to the caller's visited set as it
        /// goes.
        /// </summary>
        private void RunBfs(Queue<int> queue, HashSet<int> visited)
        {
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                // Ids can be queued more than once. Add returns false on repeats, so each location
                // is expanded only once.
                if (!visited.Add(current)) continue;
                Location loc = _adventure.GetLocation(current);
                // An id with no matching location is marked visited but has no exits to follow.
                if (loc == null) continue;
                foreach (Link link in loc.Links)
                    foreach (LinkDestination dest in link.Destinations)
                        if (dest.LocationId > 0 && !visited.Contains(dest.LocationId))
                            queue.Enqueue(dest.LocationId);
            }
        }

        private void CheckOrphanedItems()
        {
            var placedIds = new HashSet<int>();
            // An item counts as placed if any location, any NPC inventory or any container item
            // lists it. The container itself does not need to be placed.
            foreach (Location loc in _adventure.Locations) placedIds.UnionWith(loc.ItemIds);
            foreach (NPC npc in _adventure.NPCs) placedIds.UnionWith(npc.CarriedItemIds);
            foreach (Item item in _adventure.Items) placedIds.UnionWith(item.ContainedItemIds);

            foreach (Item item in _adventure.Items)
            {
                if (!placedIds.Contains(item.Id))
                {
                    // Items marked as placed by script get an informational note instead of a
                    // warning.
                    if (item.SkipOrphanWarning)
                    {
                        _result.AddInfo("Item", item.Name,
                            $"Item '{item.Name}' is not placed in any location, NPC inventory, or container (marked script-placed).");
                    }
                    else
                    {
                        _result.AddWarning("Item", item.Name,
                            $"Item '{item.Name}' is not placed in any location, NPC inventory, or container.",
                            VerificationLevel.Structure);
                    }
                }
            }
        }

        private void CheckOrphanedNPCs()
        {
            // NPCs count as placed only through location NPC lists. There is no opt-out flag for
            // NPCs.
            var placedIds = _adventure.Locations.SelectMany(l => l.NpcIds).ToHashSet();
            foreach (NPC npc in _adventure.NPCs)
            {
                if (!placedIds.Contains(npc.Id))
                    _result.AddWarning("NPC", npc.Name,
                        $"NPC '{npc.Name}' is not placed in any location.", VerificationLevel.Structure);
            }
        }

        /// <summary>
        /// NPC aliases are how a player addresses a character, so one that matches another NPC's
        /// name is ambiguous. Items are excluded on purpose: "key" for "door key" and "lamp"
        /// for "brass lamp" are ordinary word sharing, not a collision worth warning about.
        /// </summary>
        private void CheckNPCAliasCollisions()
        {
            foreach (NPC npc in _adventure.NPCs)
            {
                foreach (string alias in npc.Aliases)
                {
                    // Compares each alias with the other NPCs' names, ignoring case. The NPC's own
                    // name is excluded by id, and only the first matching NPC is named.
                    NPC other = _adventure.NPCs.FirstOrDefault(o =>
                        o.Id != npc.Id && o.Name.Equals(alias, StringComparison.OrdinalIgnoreCase));
                    if (other != null)
                        _result.AddWarning("NPC", npc.Name, $"NPC '{npc.Name}' has the alias '{alias}', which is also the name of NPC '{other.Name}'.",
                            VerificationLevel.Structure);
                }
            }
        }

        private void CheckDuplicateDisplayNames()
        {
            // Labels are trimmed and compared without regard to case. The warning is filed under
            // the first NPC in each group.
            var npcGroups = _adventure.NPCs.GroupBy(n => n.Label.Trim(), StringComparer.OrdinalIgnoreCase)
                                           .Where(g => g.Count() > 1);
            foreach (var g in npcGroups)
            {
                _result.AddWarning("NPC", g.First().Name,
                    $"{g.Count()} NPCs share the player-facing name '{g.Key}' " +
                    $"({string.Join(", ", g.Select(n => n.Name))}); " +
                    $"give each a distinct DisplayName.", VerificationLevel.Structure);
            }
            // Items with the same internal name count once, so count distinct internal names.
            var itemGroups = _adventure.Items.Where(i => i.IsVisible)
                                             .GroupBy(i => i.Label.Trim(), StringComparer.OrdinalIgnoreCase)
                                             .Where(g => g.Select(i => i.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1);
            // Only visible items are grouped. For example, two items both named "coin" and
            // labelled "Coin" give no warning, while "coin" and "token" both labelled "Coin" do.
            foreach (var g in itemGroups)
            {
                _result.AddWarning("Item", g.First().Name,
                    $"Items {string.Join(", ", g.Select(i => i.Name).Distinct().Select(n => "'" + n + "'"))} " +
                    $"share the player-facing name '{g.Key}'; give each a distinct DisplayName.",
                    VerificationLevel.Structure);
            }
        }

        private void CheckNPCVoiceProfiles()
        {
            foreach (NPC npc in _adventure.NPCs)
            {
                // An NPC with no voice profile uses the default narrator and is not checked.
                if (string.IsNullOrEmpty(npc.VoiceProfile)) continue;
                // The lookup follows the comparer of the VoiceProfiles dictionary.
                if (!_adventure.VoiceProfiles.ContainsKey(npc.VoiceProfile))
                {
                    _result.AddWarning("NPC", npc.Name,
                        $"NPC '{npc.Name}' has VoiceProfile '{npc.VoiceProfile}' " +
                        $"but no such profile exists in Adventure.VoiceProfiles. " +
                        $"The NPC will be narrated using the default narrator voice.",
                        VerificationLevel.Structure);
                }
            }
        }

        private void CheckBrokenLinks()
        {
            foreach (Location loc in _adventure.Locations)
            {
                foreach (Link link in loc.Links)
                {
                    foreach (LinkDestination dest in link.Destinations)
                    {
                        // A positive id that does not exist is an error. An id of zero with no
                        // destination script is a warning.
                        if (dest.LocationId > 0 && !_locationIds.Contains(dest.LocationId))
                        {
                            _result.AddError("Location", loc.Name, "Links", string.Empty, 0,
                                $"Exit '{link.Direction}' points to location " +
                                $"ID {dest.LocationId} which does not exist.");
                        }
                        else if (dest.LocationId == 0 &&
                                 string.IsNullOrWhiteSpace(dest.DestinationScript))
                        {
                            _result.AddWarning("Location", loc.Name,
                                $"Exit '{link.Direction}' has a destination with neither " +
                                $"a LocationId nor a DestinationScript.", VerificationLevel.Structure);
                        }
                    }
                }
            }
        }

        private void CheckMissingScripts()
        {
            // Only the presence of OnGameStart and OnGameEnd is checked, so an empty script
            // satisfies them.
            if (!_adventure.GlobalEvents.ContainsKey("OnGameStart"))
                _result.AddInfo("Adventure", _adventure.AdventureName,
                    "No OnGameStart event. Players will see no introduction.");
            if (!_adventure.GlobalEvents.ContainsKey("OnGameEnd"))
                _result.AddInfo("Adventure", _adventure.AdventureName,
                    "No OnGameEnd event. No score or farewell shown at end.");
            // OnLocationEnter must also be non-blank, and its absence is a warning rather than a
            // note.
            if (!_adventure.GlobalEvents.ContainsKey("OnLocationEnter")
                || string.IsNullOrWhiteSpace(_adventure.GlobalEvents["OnLocationEnter"]))
                _result.AddWarning("Adventure", _adventure.AdventureName,
                    "No OnLocationEnter event. Location descriptions will use built-in fallback only.",
                    VerificationLevel.Structure);
        }

        private void CheckDaemonScripts()
        {
            foreach (Daemon daemon in _adventure.Daemons)
            {
                // A blank daemon script gets a warning, and the key-name test below is skipped.
                if (string.IsNullOrWhiteSpace(daemon.Script))
                {
                    _result.AddWarning("Daemon", daemon.Name,
                        $"Daemon '{daemon.Name}' has no script — it will fire every turn but do nothing.",
                        VerificationLevel.Structure);
                }
                else if (!_adventure.GlobalEvents.ContainsKey(daemon.Script) &&
                         !_adventure.GlobalProcedures.ContainsKey(daemon.Script) &&
                         !daemon.Script.Contains(' ') && !daemon.Script.Contains('(') &&
                         !daemon.Script.Contains('='))
                {
                    _result.AddWarning("Daemon", daemon.Name,
                        $"Daemon script '{daemon.Script}' looks like a " +
                        $"GlobalEvents or GlobalProcedures key name but no such key exists. " +
                        $"If this is meant to be inline script, it may " +
                        $"not execute as expected.", VerificationLevel.Structure);
                }
            }
        }

        // ================================================================
        // Duplicate detection
        // ================================================================

        /// <summary>
        /// Normalises a pattern for duplicate comparison: lower case, collapsed whitespace,
        /// and the alternatives inside each bracket group sorted, so [north|south] equals
        /// [south|north]. The brackets themselves stay.
        /// </summary>
        public static string NormalisePatternText(string pattern)
        {
            // Lower-cases and trims the pattern, then collapses each whitespace run to one space
            // before sorting the bracket groups.
            string p = Regex.Replace(pattern.ToLowerInvariant().Trim(), @"\s+", " ");
            // For example, "Go  [South|north]" becomes "go [north|south]". Each group runs from
            // '[' or '{' to the next ']' or '}'. Alternatives are trimmed and sorted ordinally,
            // which is consistent because the text is already lower case.
            return PatternGroupRegex.Replace(p, m =>
                m.Groups[1].Value
                + string.Join("|", m.Groups[2].Value.Split('|').Select(a => a.Trim()).OrderBy(a => a, StringComparer.Ordinal))
                + m.Groups[3].Value);
        }

        /// <summary>
        /// Reduces a script body to its effective code: comments, blank lines and
        /// indentation carry no meaning.
        /// </summary>
        public static string NormaliseScriptBody(string script)
        {
            // Each line is trimmed and its internal whitespace is collapsed. Empty lines and lines
            // starting with ', # or // are dropped. Comments after code on the same line are kept.
            return string.Join("\n", script.Split('\n')
                .Select(l => Regex.Replace(l.Trim(), @"\s+", " "))
                .Where(l => l.Length > 0 && !l.StartsWith("'") && !l.StartsWith("#") && !l.StartsWith("//")));
        }

        private void CheckDuplicateScripts()
        {
            // Pattern phrasings repeated across locations
            var inlineByPattern = new HashSet<(string Owner, string Pattern)>();
            // Occurrences are keyed by normalised phrasing and keep the original pattern text for
            // display.
            var patternOccurrences = new Dictionary<string, List<(string OwnerName, string Pattern)>>();
            foreach (Location loc in _adventure.Locations)
                foreach (CommandPattern p in loc.Patterns)
                {
                    if (string.IsNullOrWhiteSpace(p.Pattern)) continue;
                    string key = NormalisePatternText(p.Pattern);
                    if (!patternOccurrences.TryGetValue(key, out var occ))
                        patternOccurrences[key] = occ = new List<(string, string)>();
                    occ.Add((loc.Name, p.Pattern));
                }
            foreach (var (key, occ) in patternOccurrences)
            {
                List<string> names = occ.Select(x => x.OwnerName).Distinct().ToList();
                // Counts distinct location names, so a phrasing repeated twice on the same
                // location counts once.
                if (names.Count < DuplicatePatternLocationThreshold) continue;
                // The inline scripts of reported patterns are recorded with the same "Pattern:"
                // trigger text that EnumerateAllScripts produces, so they are not reported again
                // as duplicate bodies.
                foreach (var (ownerName, pattern) in occ)
                    inlineByPattern.Add((ownerName, "Pattern:" + pattern));
                // The hint names the first NPC and first item sharing a word with the phrasing,
                // when there are any.
                string hint = FindOwnersForPattern(key) is { } owners
                    ? "It names " + owners + ", so move it to that character's or item's Commands, or use one adventure command."
                    : "If it is about a character, move it to that character's Commands. Otherwise consider one adventure command with location-specific overrides.";
                // One issue per phrasing is filed under the first location. RelatedScripts lists
                // every occurrence.
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Info,
                    Level = VerificationLevel.Structure,
                    OwnerType = "Location", OwnerName = names[0],
                    TriggerName = "Pattern:" + occ[0].Pattern,
                    IsDuplicate = true,
                    RelatedScripts = occ.Select(x => (x.OwnerName, "Pattern:" + x.Pattern)).ToList(),
                    Message = $"The phrasing `{occ[0].Pattern}` is repeated on {names.Count} locations " +
                              $"({string.Join(", ", names)}). {hint}",
                });
            }

            // Inline script bodies duplicated across owners
            var byBody = new Dictionary<string, List<(string OwnerType, string OwnerName, string Trigger)>>();
            foreach (var (ownerType, ownerName, trigger, script) in
                     EnumerateAllScripts(includeLibrary: false))
            {
                // Pattern scripts already covered by a phrasing report are skipped.
                if (inlineByPattern.Contains((ownerName, trigger))) continue;
                if (string.IsNullOrWhiteSpace(script)) continue;
                string body = NormaliseScriptBody(script);
                // A body that normalises to a single line is ignored, so only multi-line bodies
                // are grouped.
                if (body.Split('\n').Length <= 1) continue; // one-liners aren't worth flagging
                // Bodies are grouped by their normalised text, so copies that differ only in
                // indentation, spacing or whole-line comments fall into the same group.
                if (!byBody.TryGetValue(body, out var occ))
                    byBody[body] = occ = new List<(string, string, string)>();
                occ.Add((ownerType, ownerName, trigger));
            }
            foreach (var (_, occ) in byBody)
            {
                // This counts enumerated scripts, so one owner using the same body under two
                // triggers reaches the threshold.
                if (occ.Count < DuplicateBodyOwnerThreshold) continue;
                _result.Add(new VerificationIssue
                {
                    Severity = VerificationSeverity.Info,
                    Level = VerificationLevel.Structure,
                    OwnerType = occ[0].OwnerType, OwnerName = occ[0].OwnerName,
                    TriggerName = occ[0].Trigger,
                    IsDuplicate = true,
                    RelatedScripts = occ.Select(x => (x.OwnerName, x.Trigger)).ToList(),
                    Message = $"The same script body is used by {occ.Count} owners: " +
                              string.Join("; ", occ.Select(x => $"{x.OwnerType} '{x.OwnerName}' — {x.Trigger}")) +
                              ". Consider moving it into a GlobalProcedure and calling it.",
                });
            }
        }

        // ================================================================
        // Helpers
        // ================================================================

        /// <summary>
        /// The words of a name that identify it: longer than two letters, without
        /// articles and titles.
        /// </summary>
        internal static IEnumerable<string> NameWords(string name) => Regex.Split(name.ToLowerInvariant(), @"[^a-z0-9']+")
            .Where(w => w.Length > 2 && w != "the" && w != "mr" && w != "mrs" && w != "dr" && w != "some");

        /// <summary>
        /// The first NPC and the first item whose names share a word with the pattern,
        /// in bold, or null when there are none.
        /// </summary>
        private string FindOwnersForPattern(string normalisedPattern)
        {
            // Pattern words longer than two characters are matched against NameWords of each name.
            // For example, "talk to [guard|sentry]" gives {talk, guard, sentry}, and an NPC named
            // "Old Guard" yields "**Old Guard**".
            HashSet<string> words = Regex.Split(normalisedPattern, "[^a-z0-9']+").Where(w => w.Length > 2).ToHashSet();
            // At most one NPC and one item are added, because each loop stops at its first match.
            var owners = new List<string>();
            foreach (NPC npc in _adventure.NPCs)
                if (npc.AllNames().Any(n => NameWords(n).Any(words.Contains))) { owners.Add("**" + npc.Name + "**"); break; }
            foreach (Item item in _adventure.Items)
                if (item.AllNames().Any(n => NameWords(n).Any(words.Contains))) { owners.Add("**" + item.Name + "**"); break; }
            return owners.Count > 0 ? string.Join(" and ", owners) : null;
        }

        /// <summary>
        /// A lazy iterator, so each caller's loop runs in step with it. Library offsets are stored
        /// just before each library script is yielded. Blank events are still yielded, and callers
        /// skip them.
        /// </summary>
        private IEnumerable<(string OwnerType, string OwnerName, string ScriptKey, string Script)>
            EnumerateAllScripts(bool includeLibrary = false)
        {
            if (includeLibrary && _library != null)
            {
                // The same fallback as in RunLibraryLint keeps owner names and offset keys
                // consistent.
                string libName = _library.Name.Length > 0 ? _library.Name : _library.SourceName;
                foreach (LibraryScript ls in _library.Scripts)
                {
                    // Where the script starts within the library's text.
                    _lineOffsets[ScriptKey("Library", libName, ls.Name)] = ls.StartLine - 1;
                    yield return ("Library", libName, ls.Name, ls.Text);
                }
            }

            foreach (var (key, script) in _adventure.GlobalEvents)
                yield return ("Global", _adventure.AdventureName, key, script);
            foreach (var (key, script) in _adventure.GlobalProcedures)
                yield return ("Procedure", _adventure.AdventureName, key, script);
            foreach (var (key, script) in _adventure.GlobalFunctions)
                yield return ("Function", _adventure.AdventureName, key, script);

            foreach (Location loc in _adventure.Locations)
                foreach (var (trigger, script) in loc.Events)
                    yield return ("Location", loc.Name, trigger, script);

            foreach (Location loc in _adventure.Locations)
                foreach (CommandPattern p in loc.Patterns)
                    if (!string.IsNullOrWhiteSpace(p.InlineScript))
                        yield return ("Location", loc.Name, "Pattern:" + p.Pattern, p.InlineScript);

            foreach (Item item in _adventure.Items)
                foreach (var (trigger, script) in item.Events)
                    yield return ("Item", item.Name, trigger, script);

            foreach (NPC npc in _adventure.NPCs)
                foreach (var (trigger, script) in npc.Events)
                    yield return ("NPC", npc.Name, trigger, script);

            foreach (NPC npc in _adventure.NPCs)
                foreach (CommandPattern p in npc.Patterns)
                    if (!string.IsNullOrWhiteSpace(p.InlineScript))
                        yield return ("NPC", npc.Name, "Pattern:" + p.Pattern, p.InlineScript);

            // Outcome scripts of overridden default patterns.
            foreach (var (defaultName, ov) in _adventure.PatternOverrides)
                foreach (PatternOutcome o in ov.OutcomeScripts)
                    if (!string.IsNullOrWhiteSpace(o.Script))
                        yield return ("Pattern", "Default:" + defaultName,
                            defaultName + ":" + o.Name, o.Script);

            // Daemons whose Script names an event or a procedure key are skipped, since that
            // script is already yielded under its own key.
            foreach (Daemon daemon in _adventure.Daemons)
                if (!string.IsNullOrWhiteSpace(daemon.Script) &&
                    !_adventure.GlobalEvents.ContainsKey(daemon.Script) &&
                    !_adventure.GlobalProcedures.ContainsKey(daemon.Script))
                    yield return ("Daemon", daemon.Name, "Script", daemon.Script);
        }

        private static string StripContext(string message)
        {
            // Null or empty messages are returned unchanged.
            if (string.IsNullOrEmpty(message)) return message;
            // Strip "at line N" (may appear mid-message)
            string without = Regex.Replace(message, @"\s*at\s+line\s+\d+",
                string.Empty, RegexOptions.IgnoreCase).Trim();
            // Also strip compiler's own context prefix (e.g. "Unknown command 'x': location:" )
            int colon = without.IndexOf(':');
            if (colon > 0 && colon < 60)
            {
                string before = without.Substring(0, colon);
                if (before.Contains('\'') || before.Contains('—'))
                    without = without.Substring(colon + 1).Trim();
            }
            return without;
        }

        /// <summary>
        /// Captures everything between "[SCRIPT:" and the next ']'. For example,
        /// "[SCRIPT:OpenGate]" yields "OpenGate", and the caller trims it.
        /// </summary>
        private static readonly Regex _scriptTagRx = new Regex(@"\[SCRIPT:([^\]]+)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the alias after "&lt;AUDIO:" up to the first comma or '&gt;'. A tag without
        /// either character does not match.
        /// </summary>
        private static readonly Regex _inlineAudioRx = new Regex(@"<AUDIO:([^,>]+)[,>]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures an opening '[' or '{', the text up to the first ']' or '}', and that closer, so
        /// mixed pairs such as "[a}" also match.
        /// </summary>
        private static readonly Regex PatternGroupRegex = new Regex(
            @"([\[{])([^\]}]*)([\]}])", RegexOptions.Compiled);
    }
}
