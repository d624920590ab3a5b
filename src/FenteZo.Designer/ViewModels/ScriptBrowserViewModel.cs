using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace FenteZo.Designer.ViewModels
{
	/// <summary>
	/// One row of the browser. The identity fields are fixed at creation; only the verification
	/// fields change, and they are reset and reapplied by each verify run.
	/// </summary>
	public class ScriptBrowserItemViewModel : ViewModelBase
	{
		public string OwnerName { get; init; } = string.Empty;
		public string Category { get; init; } = string.Empty;
		/// <summary>
		/// Command patterns are stored under the category "Pattern" but shown to users as
		/// "Command".
		/// </summary>
		public string CategoryLabel => Category == "Pattern" ? "Command" : Category;
		public string TriggerName { get; init; } = string.Empty;
		public string ScriptType { get; init; } = string.Empty;
		public string ScriptText { get; init; } = string.Empty;
		public int LineCount { get; init; }

		private VerificationSeverity _status = VerificationSeverity.Info;
		public VerificationSeverity Status
		{
			get => _status;
			set
			{
				// Dependent display properties are raised only when Set reports that the value
				// actually changed.
				if (Set(ref _status, value))
				{
					OnPropertyChanged(nameof(HasError));
					OnPropertyChanged(nameof(HasWarning));
					OnPropertyChanged(nameof(StatusIcon));
					OnPropertyChanged(nameof(StatusDisplay));
				}
			}
		}

		private string _statusMessage = string.Empty;
		public string StatusMessage
		{
			get => _statusMessage;
			set => Set(ref _statusMessage, value);
		}

		/// <summary>Line of the issue; 0 when the issue has no line.</summary>
		private int _errorLine;
		public int ErrorLine { get => _errorLine; set { if (Set(ref _errorLine, value)) OnPropertyChanged(nameof(StatusDisplay)); } }

		/// <summary>Override note for the style marker, e.g. overriding a named procedure.</summary>
		public string OverrideNote { get; init; } = string.Empty;

		/// <summary>
		/// The library row behind a library script. Null for project-defined scripts.
		/// </summary>
		public LibraryListRow LibraryRow { get; init; }

		/// <summary>True for engine default scripts.</summary>
		public bool IsEngineDefault => LibraryRow?.IsEngineDefault ?? false;

		/// <summary>Tooltip with the library's Details text.</summary>
		public string RowToolTip => LibraryRow?.Details;

		private bool _isDuplicate;
		public bool IsDuplicate
		{
			get => _isDuplicate;
			set
			{
				if (Set(ref _isDuplicate, value))
				{
					OnPropertyChanged(nameof(HasInfo));
					OnPropertyChanged(nameof(TypeBadge));
				}
			}
		}

		private string _duplicateMessage = string.Empty;
		public string DuplicateMessage
		{
			get => _duplicateMessage;
			set => Set(ref _duplicateMessage, value);
		}

		public bool HasError => Status == VerificationSeverity.Error;
		public bool HasWarning => Status == VerificationSeverity.Warning;
		public bool HasInfo => IsDuplicate;
		public bool IsEmpty => string.IsNullOrWhiteSpace(ScriptText);

		/// <summary>First few meaningful lines for compact display.</summary>
		public string Preview => string.Join("\n",
			ScriptText.Split('\n').Select(l => l.Trim())
				.Where(l => !string.IsNullOrEmpty(l) && !l.StartsWith("#")).Take(3));

		/// <summary>
		/// Info is the reset value, so a script with no issue shows the check mark.
		/// </summary>
		public string StatusIcon => Status switch
		{
			VerificationSeverity.Error => "✕",
			VerificationSeverity.Warning => "⚠",
			_ => "✔"
		};

		/// <summary>Status marker plus line number when known, e.g. "⚠  line 5".</summary>
		public string StatusDisplay => ErrorLine > 0 ? $"{StatusIcon}  line {ErrorLine}" : StatusIcon;

		/// <summary>Compact type badge shown next to the owner/trigger, e.g. "function · overrides".</summary>
		public string TypeBadge => string.Join(" · ", new[]
			{ ScriptType, OverrideNote, IsDuplicate ? "duplicate" : string.Empty }
			.Where(p => !string.IsNullOrEmpty(p)));

		/// <summary>True for command patterns.</summary>
		public bool IsPatternScript => Category == "Pattern";
	}

	/// <summary>
	/// ViewModel for the script browser window showing all scripts of an adventure,
	/// with a preview of the selected script and an edit handoff.
	/// </summary>
	public class ScriptBrowserViewModel : ViewModelBase
	{
		public string Title => "Script Browser — " + _adventure.AdventureName;

		private string _searchText = string.Empty;
		public string SearchText
		{
			get => _searchText;
			set
			{
				// There is no equality check, so every assignment rebuilds the filtered list.
				_searchText = value;
				OnPropertyChanged(nameof(SearchText));
				ApplyFilter();
			}
		}

		/// <summary>
		/// These flags raise no change notification and do not refilter; ApplyFilter must be called
		/// after toggling them.
		/// </summary>
		public bool ShowGlobal { get; set; } = true;
		public bool ShowProcedures { get; set; } = true;
		public bool ShowLocations { get; set; } = true;
		public bool ShowItems { get; set; } = true;
		public bool ShowNPCs { get; set; } = true;
		public bool ShowPatterns { get; set; } = true;
		public bool ShowFunctions { get; set; } = true;
		public bool ShowClean { get; set; } = true;
		public bool ShowErrors { get; set; } = true;
		public bool ShowWarnings { get; set; } = true;
		public bool ShowInfo { get; set; } = true;

		/// <summary>Whether empty scripts are shown.</summary>
		public bool ShowEmpty { get; set; } = true;
		public bool ShowEngineDefaults { get; set; }

		private string? _hiddenMatchHint;

		/// <summary>
		/// Hint shown above the list when the search has hidden matches.
		/// </summary>
		public string? HiddenMatchHint
		{
			get => _hiddenMatchHint;
			private set
			{
				_hiddenMatchHint = value;
				OnPropertyChanged(nameof(HiddenMatchHint));
				OnPropertyChanged(nameof(HasHiddenMatchHint));
			}
		}

		/// <inheritdoc cref="HiddenMatchHint" />
		public bool HasHiddenMatchHint => _hiddenMatchHint is not null;

		/// <summary>Same predicate as Script Library v2's Scripts grid (IsShown): engine default +
		/// Show engine defaults off is hidden, overridden is shown.</summary>
		private bool IsShown(ScriptBrowserItemViewModel item) =>
			LibraryScriptListing.IsShown(item.IsEngineDefault, item.LibraryRow?.IsOverridden ?? false, ShowEngineDefaults);

		public ObservableCollection<ScriptBrowserItemViewModel> FilteredItems { get; } = new();

		public ScriptBrowserItemViewModel? SelectedItem
		{
			get => _selectedItem;
			set
			{
				_selectedItem = value;
				OnPropertyChanged(nameof(SelectedItem));
				OnPropertyChanged(nameof(PreviewText));
			}
		}

		/// <summary>Preview text of the selected script; empty string when nothing is selected or the script has no text.</summary>
		public string PreviewText => _selectedItem?.ScriptText ?? string.Empty;

		public string StatusSummary
		{
			get
			{
				// The shown count honours only the engine-default rule, not the category, status
				// or search filters. The error and warning counts include hidden scripts.
				int shown = _allItems.Count(IsShown);
				int errors = _allItems.Count(i => i.HasError);
				int warnings = _allItems.Count(i => i.HasWarning);
				return $"{shown} scripts  ·  {errors} errors  ·  {warnings} warnings";
			}
		}

		public ICommand EditScriptCommand { get; private set; } = null!;
		public ICommand CopyScriptCommand { get; private set; } = null!;
		public AsyncRelayCommand VerifyAllCommand { get; private set; } = null!;
		/// <summary>Command for the search box's Search binding.</summary>
		public ICommand SearchCommand { get; private set; } = null!;

		/// <summary>
		/// Async — the verifier runs off the UI thread; the status markers update when the run finishes.
		/// </summary>
		private async System.Threading.Tasks.Task RunVerifyAsync()
		{
			try
			{
				var verifier = new AdventureVerifier(_adventure, _adventure.LanguageProfile, _library, false);
				// Verify runs on the thread pool. After the await, execution resumes on the
				// captured UI context, so the item updates below stay on the UI thread.
				var result = await System.Threading.Tasks.Task.Run(() => verifier.Verify(VerificationLevel.Structure));

				// Reset
				foreach (var s in _allItems)
				{
					// Clears the marks from the previous run before any are applied. If Verify
					// throws, this reset is skipped and the old marks remain.
					s.Status = VerificationSeverity.Info;
					s.StatusMessage = string.Empty;
					s.ErrorLine = 0;
					s.IsDuplicate = false;
					s.DuplicateMessage = string.Empty;
				}

				foreach (var issue in result.Issues)
				{
					if (issue.IsDuplicate)
					{
						// Mark all related scripts as duplicates.
						// RelatedScripts OwnerName may differ from ScriptInfo.OwnerName (e.g. "Decision:Quest:...")
						// but TriggerName is kept in the form "Event:X" / "Function:X" / "Condition:X" / "Script:X",
						// which matches the info-type strings produced by the verifier for the same script.
						foreach (var (relOwner, relTrigger) in issue.RelatedScripts)
						{
							// Pattern triggers can be reported with a "Pattern:" prefix, so both
							// forms are accepted. Only the first matching item is marked.
							var item = _allItems.FirstOrDefault(i =>
								string.Equals(i.OwnerName, relOwner, StringComparison.OrdinalIgnoreCase) &&
								(string.Equals(i.TriggerName, relTrigger, StringComparison.OrdinalIgnoreCase)
									|| string.Equals("Pattern:" + i.TriggerName, relTrigger, StringComparison.OrdinalIgnoreCase)));
							if (item is not null)
							{
								item.IsDuplicate = true;
								item.DuplicateMessage = issue.Message;
							}
						}
						// Duplicate issues never change Status, so a duplicate can still show the
						// check mark.
						continue;
					}

					// Library issues are matched on the library name and skip engine defaults. All
					// other issues are matched on the owner name. Both comparisons ignore case.
					var script = _allItems.FirstOrDefault(i =>
						(issue.OwnerType == "Library"
							? i.LibraryRow is { } row && !row.IsEngineDefault
								&& string.Equals(row.LibraryName, issue.OwnerName, StringComparison.OrdinalIgnoreCase)
							: string.Equals(i.OwnerName, issue.OwnerName, StringComparison.OrdinalIgnoreCase))
						&& (string.Equals(i.TriggerName, issue.TriggerName, StringComparison.OrdinalIgnoreCase)
							|| i.IsPatternScript && string.Equals("Pattern:" + i.TriggerName, issue.TriggerName, StringComparison.OrdinalIgnoreCase)));
					// Keeps the lowest severity value per script. Because every script starts at
					// Info, an issue at Info or above never marks it, and a later issue replaces
					// an earlier one only when its value is lower.
					if (script is not null && issue.Severity < script.Status)
					{
						script.Status = issue.Severity;
						script.StatusMessage = issue.Message;
						script.ErrorLine = issue.Line;
					}
				}

				// FilteredItems is not rebuilt here, so the status filters apply to the new marks
				// only on the next ApplyFilter.
				OnPropertyChanged(nameof(StatusSummary));
			}
			catch (Exception ex)
			{
				VerifyError = ex.Message;
				OnPropertyChanged(nameof(VerifyError));
			}
		}

		/// <summary>Last verification failure message, or null if verification succeeded.</summary>
		public string? VerifyError { get; private set; }

		public event EventHandler<ScriptBrowserItemViewModel>? EditRequested;

		private readonly Adventure _adventure;
		private List<ScriptBrowserItemViewModel> _allItems = new();
		private ScriptBrowserItemViewModel? _selectedItem;
		/// <summary>Shared library state of the project.</summary>
		private FenteZo.Core.Scripting.ScriptLibrary? _library;

		public List<GnfLibrary> LoadedLibraries { get; } = new();

		public void LoadLibraries(string folder)
		{
			LoadedLibraries.Clear();
			// The list has already been cleared, so a missing folder leaves it empty.
			if (!Directory.Exists(folder))
				return;
			foreach (var path in Directory.GetFiles(folder, "*.gnf"))
			{
				// Files that fail to load are skipped without notice, and the out value is
				// discarded.
				try { LoadedLibraries.Add(GnfLibrary.Load(path, out _)); } catch { }
			}
		}

		public ScriptBrowserViewModel(Adventure adventure, FenteZo.Core.Scripting.ScriptLibrary? library = null, bool showEngineDefaults = false)
		{
			_adventure = adventure;
			_library = library;
			// Must be set before Refresh, because the first filter pass reads it through IsShown.
			ShowEngineDefaults = showEngineDefaults;
			InitCommands();
			Refresh();
		}

		/// <summary>Replaces the library state and rebuilds the script list.</summary>
		public void SetLibrary(FenteZo.Core.Scripting.ScriptLibrary? library)
		{
			_library = library;
			Refresh();
		}

		// ─── Data loading ────────────────────────────────────────────────────

		private static readonly JsonSerializerOptions GnfJsonOptions = new() { PropertyNameCaseInsensitive = true };

		/// <summary>
		/// Rebuilds the script list and applies the filter.
		/// </summary>
		public void Refresh()
		{
			// Creates new items, so verification marks are lost until the next verify run.
			_allItems = EnumerateScripts().ToList();
			ApplyFilter();
			OnPropertyChanged(nameof(StatusSummary));
		}

		/// <summary>
		/// Adds an empty global procedure, or a global function as its definition
		/// (<c>function.Name()</c> … <c>endfunction</c>, which the engine looks up by name), rebuilds
		/// the list and returns the row to open. An existing name is kept as it is, and
		/// <paramref name="added"/> is false.
		/// </summary>
		public ScriptBrowserItemViewModel AddGlobalScript(string name, bool isProcedure, out bool added)
		{
			var scripts = isProcedure ? _adventure.GlobalProcedures : _adventure.GlobalFunctions;
			added = scripts.TryAdd(name, isProcedure ? string.Empty : $"function.{name}()\n\n    return \nendfunction");
			Refresh();
			return Make(isProcedure ? "Procedure" : "Function", _adventure.AdventureName, name, scripts[name],
				type: isProcedure ? "named" : "function");
		}

		private IEnumerable<ScriptBrowserItemViewModel> EnumerateScripts()
		{
			var adv = _adventure;
			// Global events
			foreach (var (name, src) in adv.GlobalEvents)
				yield return Make("Global", adv.AdventureName, name, src, overrideNote: Overrides(name));
			// Global procedures — tagged daemon when a daemon with this name exists.
			foreach (var (name, src) in adv.GlobalProcedures)
			{
				// Exact, case-sensitive name match against the daemons.
				var isDaemon = adv.Daemons.Any(d2 => d2.Name == name);
				yield return Make("Procedure", adv.AdventureName, name, src, type: isDaemon ? "daemon" : "named", overrideNote: Overrides(name));
			}
			// Global functions — ones without a value return sit under Procedures,
			// mirroring the AutoComplete
			foreach (var (name, src) in adv.GlobalFunctions.OrderBy(k => k.Key))
			{
				// A function counts as a procedure unless some "return" is followed by spaces or
				// tabs and a non-space character. For example, "return x" is a function, while a
				// bare "return" is a procedure.
				var isProcedure = IsFunctionProcedure(src);
				yield return Make(isProcedure ? "Procedure" : "Function", adv.AdventureName, name, src,
					type: isProcedure ? "procedure" : "function", overrideNote: Overrides(name, true));
			}
			// Location scripts
			foreach (var loc in adv.Locations)
			{
				foreach (var (name, src) in loc.Events)
					yield return Make("Location", loc.Name, name, src);
				// Command patterns with inline scripts
				foreach (var cp in loc.Patterns)
				{
					if (!string.IsNullOrWhiteSpace(cp.InlineScript))
						yield return Make("Pattern", loc.Name, cp.Pattern, cp.InlineScript, type: "inline");
				}
			}
			// Item scripts
			foreach (var item in adv.Items)
			{
				foreach (var (name, src) in item.Events)
					yield return Make("Item", item.Name, name, src);
				foreach (var cp in item.Patterns)
				{
					if (!string.IsNullOrWhiteSpace(cp.InlineScript))
						yield return Make("Pattern", item.Name, cp.Pattern, cp.InlineScript, type: "inline");
				}
			}
			// NPC scripts
			foreach (var npc in adv.NPCs)
			{
				foreach (var (name, src) in npc.Events)
					yield return Make("NPC", npc.Name, name, src);
				foreach (var cp in npc.Patterns)
				{
					if (!string.IsNullOrWhiteSpace(cp.InlineScript))
						yield return Make("Pattern", npc.Name, cp.Pattern, cp.InlineScript, type: "inline");
				}
			}
			// Overridden outcome scripts of the default commands
			foreach (var (actionName, over) in adv.PatternOverrides)
			{
				foreach (var outcome in over.OutcomeScripts)
				{
					if (!string.IsNullOrWhiteSpace(outcome.Script))
						yield return Make("Pattern", "Default:" + actionName, actionName + ":" + outcome.Name, outcome.Script, type: "override");
				}
			}
			// Library scripts. Which of them are shown
			// is decided by the same predicate as Script Library v2's Scripts grid.
			foreach (var libRow in LibraryScriptListing.Build(adv, _library))
			{
				yield return Make("Library", libRow.Owner, libRow.Name, libRow.Text,
					type: libRow.IsFunction ? "function" : "script",
					overrideNote: libRow.IsOverridden ? "overridden" : string.Empty,
					libraryRow: libRow);
			}
		}

		/// <summary>"overrides" when a project script overrides a named library script.</summary>
		private string Overrides(string name, bool isFunction = false) =>
			LibraryScriptListing.OverridesLibrary(name, _library, isFunction) ? "overrides" : string.Empty;

		private static ScriptBrowserItemViewModel Make(
			string category, string owner, string trigger, string script, string type = "",
			string overrideNote = "", LibraryListRow? libraryRow = null)
		{
			// Blank lines and lines starting with "#" are not counted. For example, "a\n\n# c\nb"
			// counts 2.
			int lines = script.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l) && !l.TrimStart().StartsWith("#"));
			return new ScriptBrowserItemViewModel
			{
				Category = category,
				OwnerName = owner,
				TriggerName = trigger,
				ScriptType = type,
				ScriptText = script,
				LineCount = lines,
				OverrideNote = overrideNote,
				LibraryRow = libraryRow
			};
		}

		/// <summary>Mirrors the AutoComplete heuristic: a global function with no value return is a procedure.</summary>
		private static bool IsFunctionProcedure(string src) =>
			!Regex.IsMatch(src, @"\breturn[ \t]+\S", RegexOptions.Multiline);

		// ─── Filtering ───────────────────────────────────────────────────────

		public void ApplyFilter()
		{
			// Search ignores case and matches the owner, the trigger or anywhere in the script
			// text.
			string search = SearchText.Trim().ToLowerInvariant();
			var keep = _selectedItem;
			// Every category and status flag must pass. "Clean" means no error, warning or
			// duplicate and a non-empty script.
			var matching = _allItems.Where(item =>
				(ShowGlobal || item.Category != "Global")
				&& (ShowProcedures || item.Category != "Procedure")
				&& (ShowLocations || item.Category != "Location")
				&& (ShowItems || item.Category != "Item")
				&& (ShowNPCs || item.Category != "NPC")
				&& (ShowPatterns || item.Category != "Pattern")
				&& (ShowFunctions || item.Category != "Function")
				&& (ShowErrors || !item.HasError)
				&& (ShowWarnings || !item.HasWarning)
				&& (ShowInfo || !item.HasInfo)
				&& (ShowEmpty || !item.IsEmpty)
				&& (ShowClean || item.HasError || item.HasWarning || item.HasInfo || item.IsEmpty)
				&& (string.IsNullOrEmpty(search)
					|| item.OwnerName.ToLowerInvariant().Contains(search)
					|| item.TriggerName.ToLowerInvariant().Contains(search)
					|| item.ScriptText.ToLowerInvariant().Contains(search))).ToList();

			// Engine defaults are hidden like in Script Library v2's Scripts grid;
			// the hint reports matches hidden that way.
			var filtered = matching.Where(IsShown).ToList();
			// The hidden count covers only matches dropped by the engine-default rule. For
			// example, 7 matches with 5 shown gives 2.
			HiddenMatchHint = LibraryScriptListing.HiddenMatchHint(search, filtered.Count, matching.Count - filtered.Count);

			FilteredItems.Clear();
			foreach (var item in filtered)
				FilteredItems.Add(item);
			OnPropertyChanged(nameof(StatusSummary));
			// The previous selection is restored only if it survives the filter.
			if (keep is not null && FilteredItems.Contains(keep))
				SelectedItem = keep;
		}

		private void InitCommands()
		{
			// Empty scripts can still be opened when they are functions or procedures. Empty
			// "named" or "daemon" procedures cannot.
			EditScriptCommand = new RelayCommand(_ => EditSelected(),
				_ => SelectedItem is { } s
					 && (!s.IsEmpty || s.ScriptType is "function" or "procedure"));
			CopyScriptCommand = new RelayCommand(_ => { if (SelectedItem is { } s) Clipboard.SetText(s.ScriptText); },
				_ => SelectedItem is { IsEmpty: false });
			// Has no predicate of its own; AsyncRelayCommand already blocks a second run while one
			// is active.
			VerifyAllCommand = new AsyncRelayCommand(_ => RunVerifyAsync());
			SearchCommand = new RelayCommand(_ => ApplyFilter());
		}

		private void EditSelected()
		{
			if (SelectedItem is not null)
				EditRequested?.Invoke(this, SelectedItem);
		}
	}
}
