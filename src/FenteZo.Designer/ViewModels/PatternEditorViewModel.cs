/*
 * Gathers every command pattern an adventure can answer into one flat list of editor rows and
 * writes the edited rows back to the adventure. The rows come from four sources: language-file
 * defaults with the adventure's overrides laid over them, adventure-wide patterns parsed from the
 * adventure's pattern text, and the patterns held by each location, item and NPC. LoadEntries
 * fills the master list once, from the constructor. SearchText, TypeFilter and OwnerFilter narrow
 * that list into FilteredEntries, and SelectedEntry drives SelectedOutcomes. SaveEntries replaces
 * PatternOverrides, updates GlobalProcedures, regenerates the adventure pattern text and rebuilds
 * each owner's pattern list, all from the master list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;

namespace FenteZo.Designer.ViewModels
{
    /// <summary>
    /// Keeps _allEntries as the master list that saving reads, while the bound collections below
    /// are rebuilt from it whenever a filter or the selection changes.
    /// </summary>
    public class PatternEditorViewModel : ViewModelBase
    {
        // Extract the bracketed verb alternations of each pattern's grammar (the action verb set).
        private static readonly Regex VerbGroup = new Regex(@"(?:VERB=|^)\[([^\]]*)\]", RegexOptions.Compiled);

        /// <summary>Unique comma-separated verb words from the action's patterns (empty words filtered out).</summary>
        private static string VerbWords(IEnumerable<string> patterns)
        {
            // Patterns "[get|take] ITEM" and "VERB=[Take|grab] ITEM" give "get, take, grab": the
            // first spelling seen is kept, in order, and "Take" is dropped as a case-insensitive
            // duplicate.
            List<string> words = new List<string>();
            foreach (string pattern in patterns)
            {
                // The pattern is trimmed so that leading spaces do not stop the ^ branch of the
                // expression from matching.
                foreach (System.Text.RegularExpressions.Match m in VerbGroup.Matches(pattern.Trim()))
                {
                    foreach (string raw in m.Groups[1].Value.Split('|'))
                    {
                        string w = raw.Trim();
                        // A linear case-insensitive search of the list keeps the words in
                        // first-seen order, which a hash set would not preserve.
                        if (w.Length > 0 && !words.Contains(w, StringComparer.OrdinalIgnoreCase))
                        {
                            words.Add(w);
                        }
                    }
                }
            }
            // With no bracket groups found, the result is an empty string.
            return string.Join(", ", words);
        }

        private readonly Adventure _adventure;
        /// <summary>
        /// Every row ever loaded or added, whatever the filters are; SaveEntries writes from this
        /// list, so a row removed from it is gone on save.
        /// </summary>
        private List<PatternEntryViewModel> _allEntries = new List<PatternEntryViewModel>();
        private string _searchText = string.Empty;
        private PatternEntryViewModel _selectedEntry;
        /// <summary>
        /// Holds a PatternType name as text; null, or a name that does not parse, means rows of all
        /// types are shown.
        /// </summary>
        private string _typeFilter;
        /// <summary>
        /// Compared exactly against row owners; null, empty and "(All)" all mean no owner filter.
        /// </summary>
        private string _ownerFilter;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // The filter is re-run on every assignment, so each change to the search box
                // refreshes FilteredEntries at once.
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplyFilter();
            }
        }

        public string TypeFilter
        {
            get => _typeFilter;
            set
            {
                _typeFilter = value;
                // Owner names belong to one type, so the old owner choice is dropped before the
                // owner list is rebuilt for the new type.
                _ownerFilter = null;
                OnPropertyChanged(nameof(TypeFilter));
                // The owner list is rebuilt before the filter runs; the filter then runs with no
                // owner choice.
                RebuildOwnerFilter();
                ApplyFilter();
            }
        }

        public string OwnerFilter
        {
            get => _ownerFilter;
            set
            {
                _ownerFilter = value;
                OnPropertyChanged(nameof(OwnerFilter));
                ApplyFilter();
            }
        }

        public ObservableCollection<PatternEntryViewModel> FilteredEntries { get; } = new ObservableCollection<PatternEntryViewModel>();
        public ObservableCollection<PatternOutcomeViewModel> SelectedOutcomes { get; } = new ObservableCollection<PatternOutcomeViewModel>();
        public ObservableCollection<string> AvailableOwners { get; } = new ObservableCollection<string>();

        public PatternEntryViewModel SelectedEntry
        {
            get => _selectedEntry;
            set
            {
                _selectedEntry = value;
                OnPropertyChanged(nameof(SelectedEntry));
                // The outcome list follows the selection, and a null selection leaves it empty.
                RebuildSelectedOutcomes();
            }
        }

        public PatternEditorViewModel(Adventure adventure)
        {
            _adventure = adventure;
            // Rows are read from the adventure only here, so changes made to the adventure
            // elsewhere are not seen until a new view model is built.
            LoadEntries();
        }

        private void LoadEntries()
        {
            _allEntries.Clear();
            // An adventure with no language set is treated as en-GB; the label built below is
            // shown on every default row.
            string language = _adventure.Language ?? "en-GB";
            Dictionary<string, ActionDefinition> defaults = LanguageLoader.Load(language);
            string languageInfo = language.Equals("en-GB", StringComparison.OrdinalIgnoreCase)
                ? "Language: en-GB (base)"
                : $"Language: {language} (overrides en-GB base)";

            // Ordering by key lists the default actions alphabetically; each action yields one row
            // per compiled pattern.
            foreach (var kvp in defaults.OrderBy(a => a.Key))
            {
                string actionKey = kvp.Key;
                ActionDefinition def = kvp.Value;
                // The verb list is worked out once per action from all its patterns and shown on
                // each of its rows.
                string verbWords = VerbWords(def.Patterns.Select(p => p.Raw));
                PatternEntryViewModel primaryVm = null;

                foreach (CompiledPattern cp in def.Patterns)
                {
                    // IsDefault and Type Default mark the row as a language-file row; SaveEntries
                    // keys its override and procedure handling on IsDefault.
                    var entry = new PatternEditorEntry
                    {
                        Type = PatternType.Default,
                        IsDefault = true,
                        Owner = "(engine)",
                        OwnerId = 0,
                        Action = actionKey,
                        Pattern = cp.Raw
                    };

                    // Populate default outcome responses from language file
                    foreach (var respKvp in def.Responses)
                    {
                        // Only the first response variant is shown on the row; an outcome with no
                        // variants gets an empty string.
                        entry.Outcomes.Add(new PatternOutcome
                        {
                            Name = respKvp.Key,
                            ResponseText = respKvp.Value.Count > 0 ? respKvp.Value[0].Raw : string.Empty
                        });
                    }

                    // Apply adventure overrides
                    if (_adventure.PatternOverrides.TryGetValue(actionKey, out PatternOverride ov))
                    {
                        // The override is stored per action, so every row of the action gets the
                        // same status and failure text.
                        entry.Status = ov.Status;
                        entry.CustomFailureText = ov.CustomFailureText;
                        // An override that keeps Active status, has no failure text and no outcome
                        // scripts leaves the row unmarked, the same test SaveEntries uses to
                        // decide whether to store an override at all.
                        entry.IsModified = ov.Status != PatternStatus.Active ||
                                           !string.IsNullOrEmpty(ov.CustomFailureText) ||
                                           ov.OutcomeScripts.Count > 0;

                        // Overlay outcome scripts
                        foreach (PatternOutcome os in ov.OutcomeScripts)
                        {
                            // Names match ignoring case; a matched outcome keeps its language
                            // response text and takes the script.
                            var existing = entry.Outcomes.FirstOrDefault(o => o.Name.Equals(os.Name, StringComparison.OrdinalIgnoreCase));
                            if (existing != null)
                            {
                                existing.Script = os.Script;
                            }
                            else
                            {
                                // An outcome the language file does not define is added with only
                                // its script.
                                entry.Outcomes.Add(new PatternOutcome { Name = os.Name, Script = os.Script });
                            }
                        }
                    }

                    var vm = new PatternEntryViewModel(entry, primaryVm)
                    {
                        LanguageInfo = languageInfo,
                        VerbVocabulary = verbWords
                    };

                    // Load existing verb gproc override on the primary row (GlobalProcedures keyed on the action verb)
                    if (primaryVm == null && _adventure.GlobalProcedures.TryGetValue(actionKey.ToLowerInvariant(), out string gproc))
                    {
                        // Only the first row of the action receives the procedure text, and the
                        // procedure is looked up with the action key in lower case.
                        vm.OverrideScript = gproc;
                    }

                    // Merge built-in outcomes with the ones from the language responses
                    ActionDefinitionInfo actionInfo = ActionOutcomeDefinitions.All.TryGetValue(actionKey.ToLowerInvariant(), out ActionDefinitionInfo inf) ? inf : null;
                    // When the action has a built-in outcome list, that list is used as it stands;
                    // the language-file response names are added only when it has none.
                    List<OutcomeDefinition> definitions = BuiltInOutcomes.ByAction.TryGetValue(actionKey, out BuiltInOutcome[] builtIn)
                        ? builtIn.Select(o => new OutcomeDefinition(o.Name, o.Description)).ToList()
                        : null;
                    // A fresh list is made from the built-in outcomes, so adding to it below
                    // leaves the built-in table untouched.
                    List<OutcomeDefinition> outcomeDefinitions = definitions ?? new List<OutcomeDefinition>();
                    if (definitions == null)
                    {
                        foreach (string responseOutcome in def.Responses.Keys)
                        {
                            if (!string.IsNullOrEmpty(responseOutcome) && !outcomeDefinitions.Any(o => o.Name.Equals(responseOutcome, StringComparison.OrdinalIgnoreCase)))
                            {
                                outcomeDefinitions.Add(new OutcomeDefinition(responseOutcome, "(from language file)"));
                            }
                        }
                    }

                    // Outcome names that exist only in the adventure's override are appended, so
                    // their saved scripts still get an editor.
                    if (_adventure.PatternOverrides.TryGetValue(actionKey, out PatternOverride outcomeOverride))
                    {
                        foreach (PatternOutcome outcome in outcomeOverride.OutcomeScripts)
                        {
                            if (!outcomeDefinitions.Any(o => o.Name.Equals(outcome.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                outcomeDefinitions.Add(new OutcomeDefinition(outcome.Name, "(adventure override)"));
                            }
                        }
                    }

                    // An action with no descriptive info and no outcomes gets no display name,
                    // description or outcome editors.
                    if (actionInfo != null || outcomeDefinitions.Count > 0)
                    {
                        vm.ActionDisplayName = actionInfo?.DisplayName ?? actionKey;
                        vm.ActionDescription = actionInfo?.Description ?? string.Empty;
                        vm.AvailableInputProperties = actionInfo?.AvailableInputProperties ?? Array.Empty<string>();
                        vm.BuiltInBehaviour = actionInfo?.BuiltInBehaviour ?? Array.Empty<string>();
                        // Later rows loop over an empty list, so only the first row of an action
                        // holds OutcomeOverrides; SaveEntries reads them from that same first row.
                        foreach (OutcomeDefinition outcomeInfo in primaryVm == null ? outcomeDefinitions : new List<OutcomeDefinition>())
                        {
                            // When no response matches, FirstOrDefault returns a default pair
                            // whose Value is null, and the ?. operator below then gives an empty
                            // template list.
                            KeyValuePair<string, List<ResponseTemplate>> responseEntry =
                                def.Responses.FirstOrDefault(r => r.Key.Equals(outcomeInfo.Name, StringComparison.OrdinalIgnoreCase));
                            List<string> defaultTemplate = responseEntry.Value?
                                .Select(t => t.Raw.Trim())
                                .ToList() ?? new List<string>();

                            // The default template keeps every response variant, trimmed, not only
                            // the first one shown on the row.
                            var outcomeOverrideViewModel = new OutcomeOverrideViewModel(outcomeInfo.Name, outcomeInfo.Description, defaultTemplate);
                            if (_adventure.PatternOverrides.TryGetValue(actionKey, out PatternOverride currentOverride))
                            {
                                PatternOutcome persistedOutcome = currentOverride.OutcomeScripts.FirstOrDefault(o => o.Name.Equals(outcomeInfo.Name, StringComparison.OrdinalIgnoreCase));
                                if (persistedOutcome != null)
                                {
                                    // If the saved outcome has both text and a script, the Mode
                                    // set last wins: a response "You dance." with script "score 1"
                                    // opens in Script mode, with both texts filled in.
                                    if (!string.IsNullOrWhiteSpace(persistedOutcome.ResponseText))
                                    {
                                        outcomeOverrideViewModel.TemplateText = persistedOutcome.ResponseText;
                                        outcomeOverrideViewModel.Mode = OutcomeOverrideViewModel.ResponseMode.Template;
                                    }
                                    if (!string.IsNullOrWhiteSpace(persistedOutcome.Script))
                                    {
                                        outcomeOverrideViewModel.ScriptText = persistedOutcome.Script;
                                        outcomeOverrideViewModel.Mode = OutcomeOverrideViewModel.ResponseMode.Script;
                                    }
                                }
                            }
                            vm.OutcomeOverrides.Add(outcomeOverrideViewModel);
                        }
                    }

                    // Rows are added in action order, so the first default row of each action in
                    // _allEntries is the one stored in primaryVm.
                    _allEntries.Add(vm);
                    if (primaryVm == null) primaryVm = vm;
                }
            }

            // Load adventure patterns [adventure]
            if (!string.IsNullOrWhiteSpace(_adventure.AdventurePatterns))
            {
                // Any exception here ends the loading of adventure rows; rows already added stay,
                // and loading goes on with location patterns.
                try
                {
                    var parsed = PatternFileParser.Parse(_adventure.AdventurePatterns);
                    // The parser drops a phrasing that does not compile, so the rows take each
                    // phrasing line ("verb - phrasing") from the text, and a bad one stays to be fixed.
                    ILookup<string, string> phrasingLines = _adventure.AdventurePatterns.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith('#'))
                        .Select(l => l.Split(" - ", 2)).Where(p => p.Length == 2 && !p[0].Trim().Contains(' '))
                        .ToLookup(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    // phrasingLines keeps only text lines of the form "word - phrasing" whose left
                    // side is one word, which leaves out response lines such as "dance succeed -
                    // You dance." and script headers such as "dance succeed.script - score 1".
                    // Rows are made only for actions the parser returned, in key order.
                    foreach (var kvp in parsed.OrderBy(a => a.Key))
                    {
                        string actionKey = kvp.Key;
                        ActionDefinition cmdDef = kvp.Value;
                        // The outcomes belong to the action, so all its rows share the same
                        // outcome objects: a script edited on any row is saved once for the
                        // action. Every response variant is kept, one per line.
                        List<PatternOutcome> outcomes = new List<PatternOutcome>();
                        foreach (var respKvp in cmdDef.Responses)
                        {
                            // The response variants are joined with '\n', and SaveEntries splits
                            // on '\n' again to write one line per variant.
                            outcomes.Add(new PatternOutcome
                            {
                                Name = respKvp.Key,
                                ResponseText = string.Join("\n", respKvp.Value.Select(t => t.Raw))
                            });
                        }
                        // A script for an outcome that already has responses is merged into that
                        // outcome, matching names without regard to case.
                        foreach (var scriptKvp in cmdDef.OutcomeScripts)
                        {
                            string outcomeName = scriptKvp.Key;
                            string script = scriptKvp.Value;
                            var existing = outcomes.FirstOrDefault(o => o.Name.Equals(outcomeName, StringComparison.OrdinalIgnoreCase));
                            if (existing != null)
                            {
                                existing.Script = script;
                            }
                            else
                            {
                                outcomes.Add(new PatternOutcome { Name = outcomeName, Script = script });
                            }
                        }
                        // An action with responses or scripts but no phrasing of its own (e.g.
                        // rewording a built-in action) gets one row with an empty phrasing, so it
                        // is kept on save.
                        foreach (string phrasing in phrasingLines[actionKey].DefaultIfEmpty(string.Empty))
                        {
                            // Adventure rows have Type Global and IsDefault false, so the save
                            // skips the override pass for them and regenerates the pattern text
                            // from them.
                            var entry = new PatternEditorEntry
                            {
                                Type = PatternType.Global,
                                Owner = "(adventure)",
                                OwnerId = 0,
                                Action = actionKey,
                                Pattern = phrasing
                            };
                            // AddRange puts the same outcome objects into every row of the action;
                            // it does not copy them.
                            entry.Outcomes.AddRange(outcomes);
                            _allEntries.Add(new PatternEntryViewModel(entry, null));
                        }
                    }
                }
                catch
                {
                    // Ignore parse errors
                }
            }

            // Load location patterns
            foreach (Location loc in _adventure.Locations.OrderBy(l => l.Name))
            {
                foreach (CommandPattern cp in loc.Patterns)
                {
                    // OriginalId carries the stored pattern's Id so the save can keep that Id and
                    // copy back the priority and event that this editor does not show.
                    var entry = new PatternEditorEntry
                    {
                        Type = PatternType.Location,
                        Owner = loc.Name,
                        OwnerId = loc.Id,
                        OriginalId = cp.Id,
                        Action = cp.Label ?? string.Empty,
                        Pattern = cp.Pattern,
                        Status = cp.IsEnabled ? PatternStatus.Active : PatternStatus.Removed
                    };
                    // The inline script becomes a single outcome named "succeed", the exact name
                    // the save looks up to write it back.
                    entry.Outcomes.Add(new PatternOutcome
                    {
                        Name = "succeed",
                        Script = cp.InlineScript ?? string.Empty
                    });
                    _allEntries.Add(new PatternEntryViewModel(entry, null));
                }
            }

            // Load item patterns
            foreach (Item item in _adventure.Items.OrderBy(i => i.Name))
            {
                foreach (CommandPattern cp in item.Patterns)
                {
                    // Item rows are built the same way as location rows, with the item as owner.
                    var entry = new PatternEditorEntry
                    {
                        Type = PatternType.Item,
                        Owner = item.Name,
                        OwnerId = item.Id,
                        OriginalId = cp.Id,
                        Action = cp.Label ?? string.Empty,
                        Pattern = cp.Pattern,
                        Status = cp.IsEnabled ? PatternStatus.Active : PatternStatus.Removed
                    };
                    entry.Outcomes.Add(new PatternOutcome
                    {
                        Name = "succeed",
                        Script = cp.InlineScript ?? string.Empty
                    });
                    _allEntries.Add(new PatternEntryViewModel(entry, null));
                }
            }

            // Load NPC patterns
            foreach (NPC npc in _adventure.NPCs.OrderBy(n => n.Name))
            {
                foreach (CommandPattern cp in npc.Patterns)
                {
                    // NPC rows are built the same way as location rows, with the NPC as owner.
                    var entry = new PatternEditorEntry
                    {
                        Type = PatternType.NPC,
                        Owner = npc.Name,
                        OwnerId = npc.Id,
                        OriginalId = cp.Id,
                        Action = cp.Label ?? string.Empty,
                        Pattern = cp.Pattern,
                        Status = cp.IsEnabled ? PatternStatus.Active : PatternStatus.Removed
                    };
                    entry.Outcomes.Add(new PatternOutcome
                    {
                        Name = "succeed",
                        Script = cp.InlineScript ?? string.Empty
                    });
                    _allEntries.Add(new PatternEntryViewModel(entry, null));
                }
            }

            // The filter runs once here so that FilteredEntries is filled when the editor opens.
            ApplyFilter();
        }

        /// <summary>Save all entries back to the adventure model.</summary>
        public void SaveEntries()
        {
            // Clear overrides before saving
            _adventure.PatternOverrides.Clear();

            // Ignores case, so rows whose action differs only in case are saved as one action.
            HashSet<string> savedActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Save file-scope entries (language-file defaults)
            foreach (PatternEntryViewModel vm in _allEntries.Where(e => e.Entry.IsDefault))
            {
                // Because the loop walks _allEntries in order, the first row seen for an action is
                // its first loaded row, the one holding the outcome editors.
                string actionKey = vm.Entry.Action;
                // All rows for one global share state — save the group once, taking the status from the first row that changed it
                if (!savedActions.Add(actionKey))
                {
                    continue;
                }

                // The group gathers every default row of the action, in list order, to choose the
                // status and failure text.
                List<PatternEntryViewModel> group = _allEntries
                    .Where(r => r.Entry.IsDefault && r.Entry.Action.Equals(actionKey, StringComparison.OrdinalIgnoreCase)).ToList();

                // The status comes from the first row set to something other than Active, else from
                // the first row. The failure text likewise comes from the first row that has one.
                PatternEditorEntry src = group.FirstOrDefault(r => r.Entry.Status != PatternStatus.Active)?.Entry ?? vm.Entry;
                // When no row has failure text, the override stores an empty string rather than
                // null.
                string failure = group.Select(r => r.Entry.CustomFailureText).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? string.Empty;
                var ov = new PatternOverride
                {
                    Status = src.Status,
                    CustomFailureText = failure
                };
                // Only outcomes marked as overridden are stored, and only the text for the chosen
                // mode is kept: in Template mode the script is saved empty, and in Script mode the
                // response text is saved empty.
                foreach (OutcomeOverrideViewModel outcomeOverride in vm.OutcomeOverrides.Where(o => o.HasOverride))
                {
                    ov.OutcomeScripts.Add(new PatternOutcome
                    {
                        Name = outcomeOverride.OutcomeName,
                        ResponseText = outcomeOverride.Mode == OutcomeOverrideViewModel.ResponseMode.Template ? outcomeOverride.TemplateText : string.Empty,
                        Script = outcomeOverride.Mode == OutcomeOverrideViewModel.ResponseMode.Script ? outcomeOverride.ScriptText : string.Empty
                    });
                }
                // An action left at its defaults gets no entry, and since the dictionary was
                // cleared at the start, any override it had before is dropped.
                if (ov.Status != PatternStatus.Active || !string.IsNullOrEmpty(ov.CustomFailureText) || ov.OutcomeScripts.Count > 0)
                {
                    _adventure.PatternOverrides[actionKey] = ov;
                }
            }

            // Save verb gproc overrides (GlobalProcedures keyed on the action verb)
            foreach (PatternEntryViewModel vm in _allEntries.Where(e =>
                e.Entry.IsDefault &&
                ReferenceEquals(e.Primary, e))) // only primary rows carry the editor gproc text
            {
                // Only rows that are their own primary reach here, so each action's procedure is
                // written or removed once.
                string key = vm.ActionKey;
                if (vm.HasOverride)
                {
                    // An existing procedure under the same key is replaced.
                    _adventure.GlobalProcedures[key] = vm.OverrideScript;
                }
                else
                {
                    // A row with no override removes the key, so a procedure cleared in the editor
                    // does not survive the save.
                    _adventure.GlobalProcedures.Remove(key);
                }
            }

            // Rebuild adventure_patterns text
            List<IGrouping<string, PatternEditorEntry>> groups = _allEntries
                .Where(e => e.Entry.Type == PatternType.Global)
                .Select(e => e.Entry)
                .GroupBy(e => e.Action, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key)
                .ToList();

            // Each group is written as all pattern lines, then response lines, then script blocks.
            // Action "dance" with pattern "dance", response "You dance." and script "score 1"
            // gives "dance - dance", then "dance succeed - You dance.", then "dance succeed.script
            // - score 1" with any further script lines below it.
            if (groups.Count > 0)
            {
                // The header line and one blank line before each group are only layout; the lines
                // the parser reads are the ones built below.
                var sb = new StringBuilder();
                sb.AppendLine("# Adventure patterns");
                foreach (IGrouping<string, PatternEditorEntry> group in groups)
                {
                    sb.AppendLine();
                    // A row with an empty phrasing only carries the action's outcomes.
                    foreach (PatternEditorEntry entry in group.Where(e => !string.IsNullOrWhiteSpace(e.Pattern)))
                    {
                        // Rows with an empty phrasing are skipped here, so an action holding only
                        // responses or scripts writes no phrasing line.
                        sb.AppendLine($"{entry.Action} - {entry.Pattern}");
                    }
                    // Rows of one action share their outcome objects, so Distinct writes each
                    // outcome once per action rather than once per row.
                    List<PatternOutcome> outcomes = group.SelectMany(e => e.Outcomes).Distinct().ToList();
                    // Outcomes with blank response text write no response lines but may still
                    // write a script block below.
                    foreach (PatternOutcome outcome in outcomes.Where(o => !string.IsNullOrWhiteSpace(o.ResponseText)))
                    {
                        // Each response variant is its own line.
                        foreach (string variant in outcome.ResponseText.Split('\n').Where(v => !string.IsNullOrWhiteSpace(v)))
                        {
                            // Response text "You dance.\nYou twirl." for outcome "succeed" of
                            // action "dance" gives two lines, "dance succeed - You dance." and
                            // "dance succeed - You twirl."; blank variants are left out.
                            sb.AppendLine($"{group.Key} {outcome.Name} - {variant.Trim()}");
                        }
                    }
                    foreach (PatternOutcome outcome in outcomes.Where(o => !string.IsNullOrWhiteSpace(o.Script)))
                    {
                        // The parser reads the script's first line after " - " and the lines below
                        // it up to a blank line, so the first line goes on the header and blank
                        // lines are left out. Lines are split on '\n', and TrimEnd also drops a
                        // trailing '\r' from CRLF text; the parser keeps each line's indentation.
                        List<string> lines = outcome.Script.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToList();
                        // lines is never empty here: the filter above lets through only scripts
                        // with a non-whitespace character, and the line holding it is still
                        // non-empty after TrimEnd. Script "score 1\n\n  say hi" gives the header
                        // ending in "score 1", then "  say hi".
                        sb.AppendLine($"{group.Key} {outcome.Name}.script - {lines[0].Trim()}");
                        foreach (string line in lines.Skip(1))
                        {
                            sb.AppendLine(line);
                        }
                    }
                }
                // The whole text is replaced, so any hand-written comments or layout in the old
                // text are not kept.
                _adventure.AdventurePatterns = sb.ToString();
            }
            else
            {
                // With no adventure rows left, the stored pattern text is emptied.
                _adventure.AdventurePatterns = string.Empty;
            }

            // Rebuild location patterns
            foreach (Location loc in _adventure.Locations)
            {
                // The list is rebuilt from the rows whose OwnerId matches this location. Rows
                // whose owner no longer exists are not written anywhere.
                // Priority and event are not edited here, so they are taken from the pattern the
                // row was loaded from (OriginalId 0 is a new row).
                List<CommandPattern> originals = loc.Patterns.ToList();
                // The copy taken just before the list is cleared is what lets the original
                // priority and event be found after clearing.
                loc.Patterns.Clear();
                foreach (PatternEditorEntry entry in _allEntries
                    .Where(e => e.Entry.Type == PatternType.Location && e.Entry.OwnerId == loc.Id)
                    .Select(e => e.Entry))
                {
                    // The "succeed" name is matched exactly, with case, and a row without that
                    // outcome saves an empty inline script.
                    PatternOutcome succeedOutcome = entry.Outcomes.FirstOrDefault(o => o.Name == "succeed");
                    // A new row, with OriginalId 0, matches nothing here, so it gets priority 0
                    // and an empty event.
                    CommandPattern original = originals.FirstOrDefault(p => entry.OriginalId != 0 && p.Id == entry.OriginalId);
                    // A new row gets a fresh Id from the adventure; a loaded row keeps its Id, and
                    // a Removed row is saved disabled rather than deleted.
                    loc.Patterns.Add(new CommandPattern
                    {
                        Id = entry.OriginalId != 0 ? entry.OriginalId : _adventure.AllocatePatternId(),
                        Label = entry.Action,
                        Pattern = entry.Pattern,
                        InlineScript = succeedOutcome?.Script ?? string.Empty,
                        IsEnabled = entry.Status == PatternStatus.Active,
                        Priority = original?.Priority ?? 0,
                        EventName = original?.EventName ?? string.Empty
                    });
                }
            }

            // Rebuild item patterns
            foreach (Item item in _adventure.Items)
            {
                List<CommandPattern> originals = item.Patterns.ToList();
                // Items are rebuilt in the same way as locations: clear the list, then add one
                // pattern per item row with this item's Id.
                item.Patterns.Clear();
                foreach (PatternEditorEntry entry in _allEntries
                    .Where(e => e.Entry.Type == PatternType.Item && e.Entry.OwnerId == item.Id)
                    .Select(e => e.Entry))
                {
                    PatternOutcome succeedOutcome = entry.Outcomes.FirstOrDefault(o => o.Name == "succeed");
                    CommandPattern original = originals.FirstOrDefault(p => entry.OriginalId != 0 && p.Id == entry.OriginalId);
                    // As for locations, the stored Id is kept for loaded rows and a new one is
                    // allocated for new rows.
                    item.Patterns.Add(new CommandPattern
                    {
                        Id = entry.OriginalId != 0 ? entry.OriginalId : _adventure.AllocatePatternId(),
                        Label = entry.Action,
                        Pattern = entry.Pattern,
                        InlineScript = succeedOutcome?.Script ?? string.Empty,
                        IsEnabled = entry.Status == PatternStatus.Active,
                        Priority = original?.Priority ?? 0,
                        EventName = original?.EventName ?? string.Empty
                    });
                }
            }

            // Rebuild NPC patterns
            foreach (NPC npc in _adventure.NPCs)
            {
                List<CommandPattern> originals = npc.Patterns.ToList();
                // NPCs are rebuilt in the same way as locations and items.
                npc.Patterns.Clear();
                foreach (PatternEditorEntry entry in _allEntries
                    .Where(e => e.Entry.Type == PatternType.NPC && e.Entry.OwnerId == npc.Id)
                    .Select(e => e.Entry))
                {
                    PatternOutcome succeedOutcome = entry.Outcomes.FirstOrDefault(o => o.Name == "succeed");
                    CommandPattern original = originals.FirstOrDefault(p => entry.OriginalId != 0 && p.Id == entry.OriginalId);
                    // As for locations, the stored Id is kept for loaded rows and a new one is
                    // allocated for new rows.
                    npc.Patterns.Add(new CommandPattern
                    {
                        Id = entry.OriginalId != 0 ? entry.OriginalId : _adventure.AllocatePatternId(),
                        Label = entry.Action,
                        Pattern = entry.Pattern,
                        InlineScript = succeedOutcome?.Script ?? string.Empty,
                        IsEnabled = entry.Status == PatternStatus.Active,
                        Priority = original?.Priority ?? 0,
                        EventName = original?.EventName ?? string.Empty
                    });
                }
            }
        }

        /// <summary>Apply the current search text and filter to the filtered collection.</summary>
        public void ApplyFilter()
        {
            // Leading and trailing spaces in the search are ignored, so a search of only spaces
            // matches every row.
            string search = _searchText.Trim();
            IEnumerable<PatternEntryViewModel> q = _allEntries.AsEnumerable();

            // A type name that does not parse applies no type filter rather than hiding every row.
            if (_typeFilter != null && Enum.TryParse<PatternType>(_typeFilter, out PatternType typeEnum))
            {
                q = q.Where(e => e.Entry.Type == typeEnum);
            }

            // "(All)" is the first entry RebuildOwnerFilter puts in the owner list, so picking it
            // clears the owner filter; other owners must match exactly, including case.
            if (!string.IsNullOrEmpty(_ownerFilter) && _ownerFilter != "(All)")
            {
                q = q.Where(e => e.Entry.Owner == _ownerFilter);
            }

            if (!string.IsNullOrEmpty(search))
            {
                // A row is kept when the search appears, ignoring case, in its pattern, owner or
                // action; "lamp" keeps every row owned by "Brass lamp".
                q = q.Where(e =>
                    e.Entry.Pattern.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.Entry.Owner.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.Entry.Action.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // The bound collection is emptied and refilled in place rather than replaced, so views
            // bound to it keep the same object.
            FilteredEntries.Clear();
            foreach (PatternEntryViewModel vm in q)
            {
                FilteredEntries.Add(vm);
            }
        }

        private void RebuildOwnerFilter()
        {
            AvailableOwners.Clear();
            // "(All)" is always the first choice, even when no type is selected.
            AvailableOwners.Add("(All)");

            if (_typeFilter == null)
            {
                return;
            }

            if (!Enum.TryParse<PatternType>(_typeFilter, out PatternType typeEnum))
            {
                return;
            }

            // Only owners of the selected type are listed, each once and sorted.
            IEnumerable<string> owners = _allEntries
                .Where(e => e.Entry.Type == typeEnum)
                .Select(e => e.Entry.Owner)
                .Distinct()
                .OrderBy(o => o);

            foreach (string o in owners)
            {
                AvailableOwners.Add(o);
            }
        }

        /// <summary>
        /// Lets callers rebuild the outcome list after changing the selected row's outcomes without
        /// reselecting it.
        /// </summary>
        public void RefreshSelectedOutcomes()
        {
            RebuildSelectedOutcomes();
        }

        private void RebuildSelectedOutcomes()
        {
            SelectedOutcomes.Clear();
            if (_selectedEntry == null)
            {
                return;
            }

            // Each outcome is copied into a new view model, so editing the copy does not change
            // the row's outcome; UpdateOutcomeScript writes edits back.
            foreach (PatternOutcome outcome in _selectedEntry.Entry.Outcomes)
            {
                SelectedOutcomes.Add(new PatternOutcomeViewModel
                {
                    Name = outcome.Name,
                    ResponseText = outcome.ResponseText,
                    IsDefaultResponse = _selectedEntry.Entry.IsDefault && string.IsNullOrEmpty(outcome.Script),
                    Script = outcome.Script
                });
            }
        }

        /// <summary>
        /// The new row goes at the end of the master list with no primary row, and the filter is
        /// re-run so it shows up if it matches.
        /// </summary>
        public PatternEntryViewModel AddEntry(PatternEditorEntry entry)
        {
            var vm = new PatternEntryViewModel(entry, null);
            _allEntries.Add(vm);
            ApplyFilter();
            return vm;
        }

        /// <summary>True when a global entry already exists for the given action.</summary>
        public bool HasGlobalEntriesFor(string action)
        {
            // Used to tell whether the action already has adventure rows; the match ignores case.
            return _allEntries.Any(e => e.Entry.Type == PatternType.Global
                                        && e.Entry.Action.Equals(action, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The language-file default patterns for an action (for the Add Global Pattern dialog).</summary>
        public List<string> DefaultPatternsFor(string action)
        {
            // Returns one pattern per default row of the action, in load order; an unknown action
            // gives an empty list.
            return _allEntries.Where(e => e.Entry.IsDefault
                                          && e.Entry.Action.Equals(action, StringComparison.OrdinalIgnoreCase))
                              .Select(e => e.Entry.Pattern)
                              .ToList();
        }

        public void RemoveEntry(PatternEntryViewModel vm)
        {
            // The row also disappears from the save: an owner's pattern list is rebuilt without
            // it, and an adventure row no longer writes its phrasing.
            _allEntries.Remove(vm);
            ApplyFilter();
        }

        public void UpdateOutcomeScript(PatternEntryViewModel entryVm, PatternOutcomeViewModel outcomeVm, string newScript)
        {
            // The script is written to the row's outcome object, which adventure rows of one
            // action share, so every row of that action sees the new script.
            PatternOutcome existing = entryVm.Entry.Outcomes.FirstOrDefault(o =>
                o.Name.Equals(outcomeVm.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Script = newScript;
            }
            // The view model is updated even when no outcome of that name exists on the row, in
            // which case only the display changes.
            outcomeVm.Script = newScript;
            entryVm.NotifyModified();
        }
    }
}
