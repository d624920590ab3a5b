using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FenteZo.Core.Models;

namespace FenteZo.Designer.ViewModels
{
    /// <summary>
    /// View model for a single pattern entry in the Unified Pattern Editor tree
    /// </summary>
    public class PatternEntryViewModel : ViewModelBase
    {
        /// <summary>
        /// Underlying pattern editor entry
        /// </summary>
        public PatternEditorEntry Entry { get; }

        /// <summary>
        /// Display name of the action as resolved by the runtime language pack
        /// (empty when unresolved)
        /// </summary>
        public string ActionDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Description of the action as resolved by the runtime language pack
        /// (empty when unresolved)
        /// </summary>
        public string ActionDescription { get; set; } = string.Empty;

        /// <summary>
        /// Input properties of the action's script hook (for context SCRIPT* variables)
        /// </summary>
        public string[] AvailableInputProperties { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// Built-in behaviour of a default entry in plain prose, so the user can
        /// judge whether the built-in matches the edit
        /// </summary>
        public string[] BuiltInBehaviour { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// Versioned runtime contract reminder: pattern and response body formats
        /// </summary>
        public string LanguageInfo { get; set; } = string.Empty;

        /// <summary>
        /// The action's resolved free-form verb vocabulary (compact)
        /// </summary>
        public string VerbVocabulary { get; set; } = string.Empty;

        /// <summary>
        /// Kept per instance but synchronised across the group by the Status setter, so each twin
        /// can raise its own change notification.
        /// </summary>
        private FenteZo.Core.Models.PatternStatus _status;
        /// <summary>
        /// Only meaningful on the primary; twins read and write through Primary.OverrideScript.
        /// </summary>
        private string _overrideScript = string.Empty;
        private readonly PatternEntryViewModel _primary;
        private readonly ObservableCollection<OutcomeOverrideViewModel> _outcomeOverrides = new ObservableCollection<OutcomeOverrideViewModel>();

        /// <summary>
        /// Every instance resolves to the primary's list, so the primary and all its twins see the
        /// same group.
        /// </summary>
        private IReadOnlyList<PatternEntryViewModel> Group => Primary._group;
        /// <summary>
        /// Filled only on a primary; a twin's own list stays empty.
        /// </summary>
        private readonly List<PatternEntryViewModel> _group = new List<PatternEntryViewModel>();

        /// <summary>
        /// Primary entry with which the state is shared (the entry itself for a primary)
        /// </summary>
        public PatternEntryViewModel Primary => _primary ?? this;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entry">Pattern editor entry</param>
        /// <param name="primary">For a tree twin, the primary with which the state is shared (null for a primary)</param>
        public PatternEntryViewModel(PatternEditorEntry entry, PatternEntryViewModel primary = null)
        {
            Entry = entry;
            _status = entry.Status;
            // Resolving primary.Primary flattens chains, so a twin created from another twin still
            // points at the root and the group stays one level deep.
            _primary = primary?.Primary;
            // Runs after _primary is set so the entry joins the right list; a primary adds itself,
            // so Group always contains it.
            Primary._group.Add(this);
        }

        /// <summary>
        /// Sets the editable custom failure text of the whole pattern group
        /// </summary>
        /// <param name="text">Custom failure text (empty removes the entry from the file)</param>
        public void SetCustomFailureText(string text)
        {
            // Each twin wraps its own PatternEditorEntry, so the text is written to every one and
            // each raises its own notifications.
            foreach(PatternEntryViewModel entry in Group)
            {
                entry.Entry.CustomFailureText = text;
                if(entry.Entry.IsDefault)
                {
                    entry.Entry.IsModified = true;
                }
                entry.OnPropertyChanged(nameof(TypeDisplay));
                entry.OnPropertyChanged(nameof(IsModifiedIndicator));
            }
        }

        /// <summary>
        /// Lower cased action id used for the free-form verb vocabulary
        /// </summary>
        public string ActionKey => Entry.Action.ToLowerInvariant();

        /// <summary>
        /// Editable script overriding the original one (empty means no override)
        /// </summary>
        public string OverrideScript
        {
            get => Primary == this ? _overrideScript : Primary.OverrideScript;
            set 
            {
                // Twins hold no script of their own; the primary stores it and raises its
                // notifications in its own setter call.
                if(Primary != this)
                {
                    Primary.OverrideScript = value;
                }
                else
                {
                    // Null is stored as empty so the getter and HasOverride never see null.
                    _overrideScript = value ?? string.Empty;
                }

                // Marks this entry; when forwarded, the primary's setter has already marked the
                // primary.
                if(Entry.IsDefault)
                {
                    Entry.IsModified = true;
                }
                OnPropertyChanged(nameof(OverrideScript));
                OnPropertyChanged(nameof(HasOverride));
                OnPropertyChanged(nameof(TypeDisplay));
                OnPropertyChanged(nameof(IsModifiedIndicator));
            }
        }

        /// <summary>
        /// True when a script override is set
        /// </summary>
        public bool HasOverride => !string.IsNullOrWhiteSpace(OverrideScript);

        /// <summary>
        /// Type display, overrides on built-in entries are marked explicitly
        /// </summary>
        public string TypeDisplay
        {
            get
            {
                // Only Default entries show the override note; HasOverride does not change the
                // other types.
                string base_ = Entry.Type switch
                {
                    PatternType.Default => HasOverride ? "Default (override)" : "Default",
                    PatternType.Global => "Global",
                    PatternType.Location => "Location",
                    PatternType.Item => "Item",
                    PatternType.NPC => "NPC",
                    _ => "?"
                };
                // For example a changed built-in Default with a script override shows "●Default
                // (override) 🔒".
                return (IsModifiedIndicator ? "●" : string.Empty) + base_ + (Entry.IsDefault ? " 🔒" : string.Empty);
            }
        }

        /// <summary>
        /// Owner of the entry
        /// </summary>
        public string OwnerDisplay => Entry.Owner;

        /// <summary>
        /// Trigger pattern display
        /// </summary>
        public string PatternDisplay
        {
            get
            {
                string text = string.IsNullOrWhiteSpace(Entry.Action) ? Entry.Pattern : Entry.Action + " — " + Entry.Pattern;
                // Text longer than 70 characters is cut to 67 plus an ellipsis, so an 80 character
                // text shows as 68.
                return text.Length > 70 ? text.Substring(0, 67) + "…" : text;
            }
        }

        /// <summary>
        /// Status of the entry
        /// </summary>
        public FenteZo.Core.Models.PatternStatus Status
        {
            get => _status;
            set
            {
                // All twins hold the same status, so comparing this entry's copy is enough to skip
                // a no-op change.
                if(_status != value)
                {
                    foreach(PatternEntryViewModel entry in Group)
                    {
                        // Writes the field directly rather than through the setter, which would
                        // walk the group again.
                        entry._status = value;
                        entry.Entry.Status = value;
                        if(entry.Entry.IsDefault)
                        {
                            entry.Entry.IsModified = true;
                        }
                        entry.OnPropertyChanged(nameof(Status));
                        entry.OnPropertyChanged(nameof(TypeDisplay));
                        entry.OnPropertyChanged(nameof(IsModifiedIndicator));
                    }
                }
            }
        }

        /// <summary>
        /// True when the entry is a changed built-in that will be stored as override
        /// </summary>
        public bool IsModifiedIndicator => Entry.IsDefault && Entry.IsModified;

        /// <summary>
        /// Editable outcome overrides, shared between the tree twins
        /// </summary>
        public ObservableCollection<OutcomeOverrideViewModel> OutcomeOverrides => Primary?._outcomeOverrides ?? _outcomeOverrides;

        /// <summary>
        /// True when the entry has any script, an override or an outcome script
        /// </summary>
        public bool HasScripts => System.Linq.Enumerable.Any(Entry.Outcomes, (FenteZo.Core.Models.PatternOutcome o) => !string.IsNullOrWhiteSpace(o.Script)) || System.Linq.Enumerable.Any(OutcomeOverrides, (OutcomeOverrideViewModel o) => o.HasOverride) || HasOverride;

        /// <summary>
        /// Number of attached scripts
        /// </summary>
        public int ScriptCount => System.Linq.Enumerable.Count(Entry.Outcomes, (FenteZo.Core.Models.PatternOutcome o) => !string.IsNullOrWhiteSpace(o.Script)) + System.Linq.Enumerable.Count(OutcomeOverrides, (OutcomeOverrideViewModel o) => o.HasOverride) + (HasOverride ? 1 : 0);

        /// <summary>
        /// True when the entry can be deleted (only new and overriding entries)
        /// </summary>
        public bool CanDelete => !Entry.IsDefault;

        /// <summary>
        /// Tooltip text of the script indicator
        /// </summary>
        public string ScriptTooltip => ScriptCount == 1 ? "1 outcome script attached" : $"{ScriptCount} outcome scripts attached";

        /// <summary>
        /// Called when the entry was modified, hooks up the modified indicator
        /// </summary>
        public void NotifyModified()
        {
            // Applies to this entry only, not to the rest of the group.
            if(Entry.IsDefault)
            {
                Entry.IsModified = true;
            }
            // These are computed properties without setters, so bindings refresh only through
            // these explicit notifications.
            OnPropertyChanged(nameof(HasScripts));
            OnPropertyChanged(nameof(ScriptCount));
            OnPropertyChanged(nameof(ScriptTooltip));
            OnPropertyChanged(nameof(TypeDisplay));
            OnPropertyChanged(nameof(IsModifiedIndicator));
            OnPropertyChanged(nameof(HasOverride));
        }
    }
}
