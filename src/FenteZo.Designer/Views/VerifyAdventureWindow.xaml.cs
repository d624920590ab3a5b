/*
 * Runs a structure-level check of an adventure on a background task and lists the issues it finds,
 * filtered by severity checkboxes. When a run finishes, its result is kept in _lastResult and
 * wrapped into _allItems, and the visible list is rebuilt from that. Double-clicking an issue
 * handles it one of four ways: library scripts get a message box; `Pattern:X` triggers edit the
 * owning command pattern's inline script; known owners get their whole live events dictionary
 * edited; everything else gets a single script written back through ApplyScriptEdit. Every
 * accepted edit or deletion marks the main view model dirty and starts a fresh verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Core.Scripting;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views
{
    public partial class VerifyAdventureWindow : Window
    {
        /// <summary>
        /// Every issue from the latest completed run, whether or not it is shown. It is replaced as
        /// a whole by PopulateResults, and ApplyFilter reads from it.
        /// </summary>
        private List<VerificationIssueViewModel> _allItems = new List<VerificationIssueViewModel>();
        private readonly Adventure _adventure;
        /// <summary>
        /// Null until the first run succeeds, so CopyReport does nothing before then. A faulted run
        /// leaves the previous result in place.
        /// </summary>
        private AdventureVerificationResult? _lastResult;
        private readonly ScriptLibrary? _library;
        /// <summary>
        /// Trigger names beginning with this prefix identify a command pattern's script, as in
        /// `Pattern:take *`.
        /// </summary>
        private const string PatternTriggerPrefix = "Pattern:";
        /// <summary>
        /// The only key in the one-entry dictionary handed to the editor for a pattern's inline
        /// script. The same key is used to read the edited text back.
        /// </summary>
        private const string InlineScriptKey = "InlineScript";

        public VerifyAdventureWindow(Adventure adventure, ScriptLibrary? library = null)
        {
            InitializeComponent();
            _adventure = adventure;
            _library = library;

            AdventureNameLabel.Text = adventure.AdventureName;

            // Both Checked and Unchecked are wired, so every toggle of a checkbox re-filters the
            // list.
            ChkErrors.Checked += Filter_Changed;
            ChkErrors.Unchecked += Filter_Changed;
            ChkWarnings.Checked += Filter_Changed;
            ChkWarnings.Unchecked += Filter_Changed;
            ChkInfo.Checked += Filter_Changed;
            ChkInfo.Unchecked += Filter_Changed;

            // Verification starts at construction, and the results fill in later on the UI thread.
            RunVerification();
        }

        private void RunVerification()
        {
            // This text stays until the continuation replaces it with the summary or a failure
            // message.
            StatusLabel.Text = "Verifying…";

            // The background lambda captures these locals rather than reading the fields.
            var adventure = _adventure;
            var library = _library;
            // An adventure without a language profile is checked against a default-constructed
            // one.
            var profile = adventure.LanguageProfile ?? new LanguageProfile();
            System.Threading.Tasks.Task.Run(() =>
            {
                var verifier = new AdventureVerifier(adventure, profile, library, false);
                return verifier.Verify(VerificationLevel.Structure);
            }).ContinueWith(t =>
            {
                // The continuation is scheduled on the synchronization context that was current
                // when RunVerification was called. Called from the UI thread, it therefore runs
                // there, so it can set labels and the list.
                if (t.IsFaulted)
                {
                    // t.Exception is an AggregateException, so the first inner exception's message
                    // is shown. The old list and _lastResult are left as they were.
                    StatusLabel.Text = "Verification failed: " + t.Exception?.InnerException?.Message;
                    return;
                }
                _lastResult = t.Result;
                PopulateResults(_lastResult);
            }, System.Threading.CancellationToken.None,
            System.Threading.Tasks.TaskContinuationOptions.None,
            System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void PopulateResults(AdventureVerificationResult result)
        {
            // Issues are wrapped in order, and the summary is updated before the filter rebuilds
            // the list.
            _allItems = result.Issues.Select(i => new VerificationIssueViewModel(i)).ToList();
            UpdateSummary(result);
            ApplyFilter();
        }

        private void UpdateSummary(AdventureVerificationResult result)
        {
            if (ErrorCountLabel == null) return;

            ErrorCountLabel.Text = result.ErrorCount.ToString();
            WarningCountLabel.Text = result.WarningCount.ToString();
            CleanCountLabel.Text = result.ScriptCount.ToString();

            ScriptCountLabel.Text = $"{result.ScriptCount} scripts checked — {result.ErrorCount} error(s), {result.WarningCount} warning(s)";

            // A badge is drawn fully opaque only when its count is above zero; a zero count dims
            // it to 0.4.
            ErrorBadge.Opacity = result.ErrorCount > 0 ? 1.0 : 0.4;
            WarningBadge.Opacity = result.WarningCount > 0 ? 1.0 : 0.4;

            // The status line depends on IsValid, while the message it shows quotes ErrorCount.
            StatusLabel.Text = result.IsValid
                ? "✔  No errors found."
                : $"✕  {result.ErrorCount} error(s) require attention.";
        }

        private bool MatchesFilter(VerificationIssueViewModel i)
        {
            // An issue is shown if the checkbox for its severity is checked. A null checkbox
            // counts as unchecked, and a severity outside these three never passes.
            if (ChkErrors?.IsChecked == true && i.Severity == VerificationSeverity.Error) return true;
            if (ChkWarnings?.IsChecked == true && i.Severity == VerificationSeverity.Warning) return true;
            if (ChkInfo?.IsChecked == true && i.Severity == VerificationSeverity.Info) return true;
            return false;
        }

        private void ApplyFilter()
        {
            if (ResultsList == null) return;
            // Assigning a new list to ItemsSource replaces the displayed rows completely.
            var filtered = _allItems.Where(i => MatchesFilter(i)).ToList();
            ResultsList.ItemsSource = filtered;
        }

        /// <summary>
        /// Returns the owner's live events dictionary, so edits write straight into the adventure.
        /// Global and Adventure both map to GlobalEvents. A location is matched by exact Name,
        /// taking the first match. Any other owner type, or an owner that isn't found, gives null.
        /// </summary>
        private Dictionary<string, string>? GetOwningEventsDict(VerificationIssueViewModel vm)
        {
            switch (vm.OwnerType)
            {
                case "Global":
                case "Adventure":
                    return _adventure.GlobalEvents;
                case "Location":
                    var location = _adventure.Locations.FirstOrDefault(l => l.Name == vm.OwnerName);
                    return location?.Events;
                case "Item":
                    var item = _adventure.GetItemByName(vm.OwnerName);
                    return item?.Events;
                case "NPC":
                    var npc = _adventure.GetNPCByName(vm.OwnerName);
                    return npc?.Events;
                default:
                    return null;
            }
        }

        private void ResultsList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var selected = ResultsList.SelectedItem as VerificationIssueViewModel;
            if (selected == null) return;
            // Issues with no script text have nothing to open, so the double-click is ignored.
            if (string.IsNullOrWhiteSpace(selected.ScriptText)) return;

            if (selected.OwnerType == "Library")
            {
                MessageBox.Show(
                    this,
                    $"'{selected.TriggerName}' is in the script library '{selected.OwnerName}'" +
                    (selected.Line > 0 ? $" (line {selected.Line})" : "") +
                    ".\n\nOpen Adventure → Adventure Script Library… to edit it.",
                    "Script Library",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The pattern lookup has to come first: a `Pattern:X` trigger on a location or NPC
            // would otherwise open that owner's events dictionary.
            var owningPattern = FindOwningPattern(selected);
            if (owningPattern != null)
            {
                EditPatternScript(selected, owningPattern);
                return;
            }

            var eventsDict = GetOwningEventsDict(selected);
            var scripts = eventsDict;
            if (eventsDict == null)
            {
                // With no owning dictionary, the editor gets only this script. For example, a
                // Procedure issue with trigger Foo gives the dictionary {Foo: its text}.
                scripts = new Dictionary<string, string> { [selected.TriggerName] = selected.ScriptText };
            }

            var editorWindow = new ScriptEditorWindow(
                selected.OwnerName,
                selected.OwnerType,
                scripts,
                _adventure,
                _adventure.LanguageProfile,
                scriptToSelect: selected.TriggerName)
            {
                Owner = this,
                InitialErrorLine = selected.Line
            };

            if (editorWindow.ShowDialog() == true)
            {
                var result = editorWindow.GetScripts();
                if (eventsDict != null)
                {
                    // Clearing and refilling keeps the same dictionary object the owner holds,
                    // while dropping keys that were removed or renamed in the editor.
                    eventsDict.Clear();
                    foreach (var kvp in result)
                        eventsDict[kvp.Key] = kvp.Value;
                }
                else if (result.TryGetValue(selected.TriggerName, out var newScript))
                {
                    // Only the entry under the original trigger name is written back; any other
                    // keys the editor returns are ignored.
                    ApplyScriptEdit(selected, newScript);
                }
                (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
                RunVerification();
            }
        }

        /// <summary>
        /// Resolve a verification issue back to the command pattern it came from, if its script key
        /// is `Pattern:X`. Looks up patterns named X on the owning location or NPC and prefers the
        /// one whose inline script matches the issue's script text.
        /// </summary>
        private CommandPattern? FindOwningPattern(VerificationIssueViewModel vm)
        {
            // The comparison is ordinal, so only the exact, case-sensitive prefix counts.
            if (!vm.TriggerName.StartsWith(PatternTriggerPrefix, StringComparison.Ordinal)) return null;

            var patternName = vm.TriggerName.Substring(PatternTriggerPrefix.Length);
            System.Collections.Generic.List<CommandPattern>? patterns;
            switch (vm.OwnerType)
            {
                case "Location":
                    var location = _adventure.Locations.FirstOrDefault(l => l.Name == vm.OwnerName);
                    patterns = location?.Patterns;
                    break;
                case "NPC":
                    var npc = _adventure.GetNPCByName(vm.OwnerName);
                    patterns = npc?.Patterns;
                    break;
                default:
                    patterns = null;
                    break;
            }
            if (patterns == null) return null;

            // Several patterns can share a name, so narrow by name first.
            var candidates = patterns.Where(p => p.Pattern == patternName).ToList();
            // Prefers the candidate whose inline script equals the issue's text and otherwise
            // falls back to the first candidate with that name. No candidates gives null.
            return candidates.FirstOrDefault(p => p.InlineScript == vm.ScriptText)
                ?? candidates.FirstOrDefault();
        }

        private void EditPatternScript(VerificationIssueViewModel vm, CommandPattern pattern)
        {
            var scripts = new Dictionary<string, string> { [InlineScriptKey] = pattern.InlineScript };
            var editorWindow = new ScriptEditorWindow(
                string.IsNullOrEmpty(pattern.Label) ? pattern.Pattern : pattern.Label,
                "Pattern",
                scripts,
                _adventure,
                _adventure.LanguageProfile,
                scriptToSelect: InlineScriptKey)
            {
                Owner = this,
                InitialErrorLine = vm.Line
            };

            if (editorWindow.ShowDialog() != true) return;

            // If the editor no longer returns the key, newScript is null and the pattern's script
            // becomes empty.
            editorWindow.GetScripts().TryGetValue(InlineScriptKey, out var newScript);
            pattern.InlineScript = newScript ?? string.Empty;
            (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
            RunVerification();
        }

        private void ApplyScriptEdit(VerificationIssueViewModel vm, string newScript)
        {
            switch (vm.OwnerType)
            {
                // Indexer assignment replaces the stored script, or adds it if the key is missing.
                case "Procedure":
                    _adventure.GlobalProcedures[vm.TriggerName] = newScript;
                    break;
                case "Function":
                    _adventure.GlobalFunctions[vm.TriggerName] = newScript;
                    break;
                case "Pattern":
                    // The split happens at the first colon only, into an override key and an
                    // outcome name. For example, `open:Fail` gives ["open","Fail"] and `a:b:c`
                    // gives ["a","b:c"]. With no colon the length is 1 and nothing is written, and
                    // a missing override or outcome is skipped silently.
                    var parts = vm.TriggerName.Split(':', 2);
                    if (parts.Length == 2 && _adventure.PatternOverrides.TryGetValue(parts[0], out var po))
                    {
                        var outcome = po.OutcomeScripts.FirstOrDefault(o => o.Name == parts[1]);
                        if (outcome != null) outcome.Script = newScript;
                    }
                    break;
                case "Daemon":
                    // The first daemon with this name receives the edit.
                    var daemon = _adventure.Daemons.FirstOrDefault(d => d.Name == vm.OwnerName);
                    if (daemon != null) daemon.Script = newScript;
                    break;
            }
        }

        private void DeleteCopy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked button's DataContext is the issue row it belongs to. The handler returns
            // early unless that issue names a redundant script.
            var vm = (sender as System.Windows.FrameworkElement)?.DataContext as VerificationIssueViewModel;
            if (vm == null || vm.Source.RedundantDefaultScript == null) return;

            var name = vm.Source.RedundantDefaultScript;
            // Global issues remove from GlobalEvents; every other owner type removes from
            // GlobalProcedures.
            var scripts = vm.OwnerType == "Global"
                ? _adventure.GlobalEvents
                : _adventure.GlobalProcedures;

            var choice = MessageBox.Show(
                this,
                $"Delete the adventure's '{name}' script? The engine default is used instead.\n\n" +
                "This can't be undone here. To get it back, close the adventure without saving.",
                "Delete script",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes) return;

            // The adventure is marked dirty only if a key was actually removed, but verification
            // reruns either way.
            if (scripts.Remove(name)) (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
            RunVerification();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void Reverify_Click(object sender, RoutedEventArgs e)
        {
            RunVerification();
        }

        private void CopyReport_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResult == null) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Adventure Verification — {_adventure.AdventureName}");
            sb.AppendLine($"{_lastResult.ScriptCount} scripts checked · {_lastResult.ErrorCount} errors · {_lastResult.WarningCount} warnings");
            sb.AppendLine();

            // The report lists every issue from the last run, ignoring the severity filter.
            foreach (var issue in _lastResult.Issues)
            {
                sb.AppendLine(issue.ToString());
            }

            Clipboard.SetText(sb.ToString());
            StatusLabel.Text = "Report copied to clipboard.";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
