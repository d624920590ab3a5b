/*
 * Code-behind for a modal window where an adventure's command phrasings are filtered, inspected,
 * validated and overridden. The constructor builds a PatternEditorViewModel over the adventure,
 * fills the filter combos and binds the grid and outcome list to the view model's collections.
 * Grid selection drives every detail panel: engine-default rows show read-only info plus override
 * editors, and adventure rows show an editable phrasing. Edits are written straight into the
 * selected entry and its override view models. Close calls SaveEntries and Cancel does not; both
 * set _closeHandled so OnClosing asks about saving only when the window is closed some other way.
 */
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Designer.ViewModels;

using FenteZo.Core.Services;
using FenteZo.Designer.Services;

namespace FenteZo.Designer.Views;

public partial class PatternEditorWindow : Window
{
    /// <summary>
    /// Passed to every child dialog (script editors and the new-command dialog) so they can work
    /// against the same adventure.
    /// </summary>
    private readonly Adventure                     _adventure;
    private readonly FenteZo.Designer.Models.AppSettings _settings;
    private readonly PatternEditorViewModel        _vm;
    /// <summary>
    /// Re-entrancy guard for PatternGrid_SelectionChanged, so a second selection change raised
    /// while the detail panels are being rebuilt returns at once instead of nesting.
    /// </summary>
    private bool _handlingSelection;
    /// <summary>
    /// Set by the Close and Cancel buttons before they assign DialogResult, which closes the
    /// window; OnClosing then skips its save prompt.
    /// </summary>
    private bool _closeHandled;

    public PatternEditorWindow(Adventure adventure, FenteZo.Designer.Models.AppSettings? settings = null)
    {
        _adventure = adventure;
        // When the caller passes no settings, they are loaded through AppSettings.Load().
        _settings  = settings ?? FenteZo.Designer.Models.AppSettings.Load();
        _vm        = new PatternEditorViewModel(adventure);

        // The named controls used below exist only after this call, so the view model is built
        // first and all control setup follows.
        InitializeComponent();

        // Populate filter combos
        TypeFilterBox.Items.Add("(All)");
        // One combo item per PatternType name, stored as a string; TypeFilterBox_SelectionChanged
        // passes the selected name on and maps "(All)" to null.
        foreach (var t in Enum.GetNames<PatternType>())
        {
            TypeFilterBox.Items.Add(t);
        }
        // Selected before the handlers are wired further down, so no filter handler runs during
        // construction and the view model keeps its own starting filters.
        TypeFilterBox.SelectedIndex = 0;

        OwnerFilterBox.Items.Add("(All)");
        // The owner combo holds only "(All)" until the first type-filter change refills it from
        // the view model.
        OwnerFilterBox.SelectedIndex = 0;

        // The grid shows the view model's filtered collection, so the search, type and owner
        // filters take effect through the view model rather than through the grid.
        PatternGrid.ItemsSource = _vm.FilteredEntries;
        OutcomesList.ItemsSource = _vm.SelectedOutcomes;

        // Wire events
        SearchBox.TextChanged          += SearchBox_TextChanged;
        TypeFilterBox.SelectionChanged += TypeFilterBox_SelectionChanged;
        OwnerFilterBox.SelectionChanged += OwnerFilterBox_SelectionChanged;
        PatternGrid.SelectionChanged   += PatternGrid_SelectionChanged;
        // Phrasing and failure text are committed when the box loses focus, not on each keystroke.
        PatternTextBox.LostFocus       += PatternTextBox_LostFocus;
        CustomFailBox.LostFocus        += CustomFailBox_LostFocus;
        ValidateBtn.Click              += ValidateBtn_Click;
        RestoreDefaultsBtn.Click       += RestoreDefaultsBtn_Click;
        NewPatternBtn.Click            += NewPatternBtn_Click;
        DeletePatternBtn.Click         += DeletePatternBtn_Click;
        ValidateAllBtn.Click           += ValidateAllBtn_Click;
        CloseBtn.Click                 += CloseBtn_Click;
        CancelBtn.Click                += CancelBtn_Click;
        EditFullOverrideBtn.Click         += OnEditFullOverride_Click;
        InsertBoilerplateBtn.Click        += OnInsertBoilerplate_Click;
        ClearFullOverrideBtn.Click        += OnClearFullOverride_Click;
        ViewDefaultScriptBtn.Click        += OnViewDefaultScript_Click;
        ExtendPatternBtn.Click            += OnExtendPattern_Click;
    }

    /// <summary>
    /// Per-row status combo: Loaded can fire again for the same control, and the empty-items check
    /// keeps the three statuses from being added twice.
    /// </summary>
    private void StatusCombo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox combo && combo.Items.Count == 0)
        {
            combo.Items.Add(PatternStatus.Active);
            combo.Items.Add(PatternStatus.Suppressed);
            combo.Items.Add(PatternStatus.Removed);
        }
    }

    // Default (engine-owned) rows hide the user-editable panel and show the
    // info panel instead.

    private void PatternGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A nested call returns at once; RestoreDefaultsBtn_Click calls this handler directly to
        // redraw the panels.
        if (_handlingSelection) return;
        _handlingSelection = true;
        try
        {
            // Null when nothing is selected, which collapses the detail panels and shows
            // NoSelectionHint below.
            _vm.SelectedEntry = PatternGrid.SelectedItem as PatternEntryViewModel;

            var entry    = _vm.SelectedEntry?.Entry;
            var hasSelec = entry is not null;
            var isDefault = entry?.IsDefault == true;
            NoSelectionHint.Visibility      = hasSelec ? Visibility.Collapsed : Visibility.Visible;
            ValidateBtn.IsEnabled           = hasSelec;
            PatternTextBox.IsEnabled        = hasSelec;
            // With no selection both text boxes are blanked rather than left showing the previous
            // row.
            PatternTextBox.Text             = entry?.Pattern ?? string.Empty;
            CustomFailBox.Text              = entry?.CustomFailureText ?? string.Empty;
            // A validation message from the previously selected row is hidden.
            ValidateResult.Visibility       = Visibility.Collapsed;
            DeletePatternBtn.IsEnabled      = _vm.SelectedEntry?.CanDelete ?? false;
            // Restore Defaults is offered only for engine-default rows that have been modified.
            RestoreDefaultsBtn.Visibility   = entry?.IsDefault == true && entry.IsModified ? Visibility.Visible : Visibility.Collapsed;
            ExtendPatternBtn.Visibility     = isDefault ? Visibility.Visible : Visibility.Collapsed;
            // The custom failure text applies only to suppressed phrasings, so its panel is
            // visible just for that status.
            CustomFailPanel.Visibility      = entry is not null && entry.Status == PatternStatus.Suppressed
                                              ? Visibility.Visible : Visibility.Collapsed;

            // Exactly one of the two detail panels is visible: default rows get the info and
            // override panel, and all other rows get the editable one.
            NonDefaultPanel.Visibility      = isDefault ? Visibility.Collapsed : Visibility.Visible;
            DefaultPanel.Visibility         = isDefault ? Visibility.Visible   : Visibility.Collapsed;
            if (isDefault && _vm.SelectedEntry is { } sel)
            {
                ActionDisplayNameLabel.Text = sel.ActionDisplayName;
                ActionDescriptionLabel.Text = sel.ActionDescription;
                LanguageInfoLabel.Text      = sel.LanguageInfo;
                VerbVocabularyLabel.Text    = string.IsNullOrEmpty(sel.VerbVocabulary)
                    ? string.Empty : $"Verb words: {sel.VerbVocabulary}";
                BuiltInStepsList.ItemsSource = sel.BuiltInBehaviour;
                BuiltInExpander.Visibility   = sel.BuiltInBehaviour.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;
                // View Default Script is enabled only when the library holds a script for this
                // row's action key.
                ViewDefaultScriptBtn.IsEnabled = DefaultScriptLibrary.Get(sel.ActionKey) is not null;
                OutcomeOverridesList.ItemsSource = sel.OutcomeOverrides;
                InputPropertiesList.ItemsSource  = sel.AvailableInputProperties;
                RefreshFullOverrideLabels();
            }
            else
            {
                // Non-default rows refresh the outcome list bound to OutcomesList; default rows
                // use OutcomeOverrides instead.
                _vm.RefreshSelectedOutcomes();
            }
        }
        finally
        {
            // The guard is released even if a panel update throws, so later selections are not
            // ignored.
            _handlingSelection = false;
        }
    }

    /// <summary>
    /// Keeps the full-override labels and buttons in step with HasOverride: Clear is enabled only
    /// with an override, and Insert Boilerplate only without one, so boilerplate cannot replace an
    /// existing script.
    /// </summary>
    private void RefreshFullOverrideLabels()
    {
        var hasOverride = _vm.SelectedEntry?.HasOverride ?? false;
        FullOverrideActiveLabel.Visibility   = hasOverride ? Visibility.Visible : Visibility.Collapsed;
        FullOverrideInactiveLabel.Visibility = hasOverride ? Visibility.Collapsed : Visibility.Visible;
        ClearFullOverrideBtn.IsEnabled       = hasOverride;
        InsertBoilerplateBtn.IsEnabled       = !hasOverride;
    }

    // ── Filter handlers ───────────────────────────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke updates the view model's search text and so refilters the grid.
        _vm.SearchText = SearchBox.Text;
    }

    private void TypeFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var sel = TypeFilterBox.SelectedItem as string;
        // The "(All)" item means no type filter and is passed as null.
        _vm.TypeFilter = sel == "(All)" ? null : sel;

        // Refresh owner filter combo
        OwnerFilterBox.Items.Clear();
        OwnerFilterBox.Items.Add("(All)");
        // The first element of AvailableOwners is skipped; the combo's own "(All)" entry takes its
        // place at index 0.
        foreach (var owner in _vm.AvailableOwners.Skip(1))
        {
            OwnerFilterBox.Items.Add(owner);
        }
        // Each type change resets the owner filter to "(All)".
        OwnerFilterBox.SelectedIndex = 0;
    }

    private void OwnerFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var sel = OwnerFilterBox.SelectedItem as string;
        _vm.OwnerFilter = sel == "(All)" ? null : sel;
    }

    // ── Detail panel handlers ─────────────────────────────────────────────────

    private void PatternTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedEntry is null) return;
        // Stored trimmed, and IsValidated is cleared on every blur, so the phrasing must be
        // validated again after any edit.
        _vm.SelectedEntry.Entry.Pattern        = PatternTextBox.Text.Trim();
        _vm.SelectedEntry.Entry.IsValidated    = false;
    }

    private void CustomFailBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedEntry is null) return;
        // Identical text returns early, so only an actual change reaches SetCustomFailureText.
        if (_vm.SelectedEntry.Entry.CustomFailureText == CustomFailBox.Text) return;
        _vm.SelectedEntry.SetCustomFailureText(CustomFailBox.Text);
    }

    private void ValidateBtn_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry?.Entry;
        if (entry is null) return;

        // Shown before the try block so that both the success and the failure branch display their
        // text.
        ValidateResult.Visibility = Visibility.Visible;
        try
        {
            // The phrasing is compiled as the engine compiles it; the file parser would only log a
            // bad one. The result is discarded; only a thrown exception marks the entry invalid,
            // and its Message becomes ValidationError.
            PatternCompiler.Compile(entry.Pattern);
            entry.IsValidated       = true;
            entry.ValidationError   = string.Empty;
            ValidateResult.Text     = "✓ Phrasing is valid";
            ValidateResult.Foreground = FindResource("BrushAccentSuccess") as System.Windows.Media.Brush;
        }
        catch (Exception ex)
        {
            entry.IsValidated       = false;
            entry.ValidationError   = ex.Message;
            ValidateResult.Text     = $"✗ {ex.Message}";
            ValidateResult.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
        }
    }

    private void RestoreDefaultsBtn_Click(object sender, RoutedEventArgs e)
    {
        var row   = _vm.SelectedEntry;
        var entry = row?.Entry;
        // Restore applies only to engine-default rows.
        if (entry is null || !entry.IsDefault) return;
        var answer = MessageBox.Show(
            "Restore this command's overrides to engine defaults?",
            "Restore Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        if (row is not null) row.Status = PatternStatus.Active;
        if (row is not null) row.SetCustomFailureText(string.Empty);
        // The row is taken back to its defaults: Active status, no failure text, empty outcome
        // scripts, no full override, and every outcome override cleared and set to Default mode.
        entry.IsModified = false;
        foreach (var o in entry.Outcomes)
        {
            o.Script = string.Empty;
        }
        if (row is not null)
        {
            row.OverrideScript = string.Empty;
            foreach (var oo in row.OutcomeOverrides)
            {
                oo.TemplateText = string.Empty;
                oo.ScriptText = string.Empty;
                oo.Mode = OutcomeOverrideViewModel.ResponseMode.Default;
            }
        }
        // Raised once, after all the fields have been reset.
        row?.NotifyModified();

        // Re-select to refresh outcomes
        PatternGrid_SelectionChanged(this, null!);
        // Needed because the selection handler refreshes outcomes only for non-default rows, and
        // this path always has a default row.
        _vm.RefreshSelectedOutcomes();
    }

    private void OutcomeEditScript_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not PatternOutcomeViewModel outcomeVm) return;

        var entry = _vm.SelectedEntry;
        if (entry is null) return;

        // The action name heads the title, or the owner when the action is blank; for example
        // action "open", outcome "Locked" and owner "Door" give "open : Locked [Door]".
        var title = $"{(string.IsNullOrWhiteSpace(entry.Entry.Action) ? entry.Entry.Owner : entry.Entry.Action)} : {outcomeVm.Name} [{entry.Entry.Owner}]";
        // The editor gets a single script keyed by the outcome name, and the same key is read back
        // from GetScripts.
        var scripts = new Dictionary<string, string> { [outcomeVm.Name] = outcomeVm.Script };
        var editor = new ScriptEditorWindow(title, "Pattern", scripts, _adventure, _adventure.LanguageProfile) { Owner = this };

        if (editor.ShowDialog() == true)
        {
            var returnedScripts = editor.GetScripts();
            // If the editor returns no script under that key, the outcome script is set to empty.
            var newScript = returnedScripts.TryGetValue(outcomeVm.Name, out var s) ? s : string.Empty;
            _vm.UpdateOutcomeScript(entry, outcomeVm, newScript);
            // Recomputed after the update, because UpdateOutcomeScript may change the entry's
            // IsModified flag.
            RestoreDefaultsBtn.Visibility = entry.Entry.IsDefault && entry.Entry.IsModified
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // Routed clicks from the per-row edit buttons in OutcomesList.

    private void OutcomesList_ButtonClick(object sender, RoutedEventArgs e)
    {
        // Clicks from every button in the row template bubble up here, so only the button named
        // EditScriptBtn is acted on.
        if (e.OriginalSource is Button b && b.Name == "EditScriptBtn")
        {
            OutcomeEditScript_Click(b, e);
        }
    }

    private void OutcomeOverridesList_ButtonClick(object sender, RoutedEventArgs e)
    {
        // Dispatched by the template button's Name; clicks from any other element are ignored.
        if (e.OriginalSource is not Button btn) return;
        switch (btn.Name)
        {
            case "EditTemplateBtn":     OnEditTemplate_Click(btn, e);      break;
            case "EditOutcomeScriptBtn":OnEditOutcomeScript_Click(btn, e); break;
            case "ClearOutcomeBtn":     OnClearOutcome_Click(btn, e);      break;
        }
    }

    private void OnEditTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the outcome override for its row.
        if ((sender as Button)?.Tag is not OutcomeOverrideViewModel oo) return;
        var entry = _vm.SelectedEntry;
        if (entry is null) return;

        // Overridable outcome starts with its default text for editing; saving
        // identical text keeps the row in Default mode.
        var hasDefault = string.IsNullOrWhiteSpace(oo.TemplateText) && oo.HasDefaultTemplates;
        var initial    = hasDefault ? oo.DefaultTemplates[0] : oo.TemplateText;
        var dlg = new TemplateEditorDialog(initial) { Owner = this, Title = $"Template — {entry.ActionKey} {oo.OutcomeName}" };

        if (dlg.ShowDialog() == true)
        {
            // Saving the default back unchanged (ignoring surrounding whitespace) returns early,
            // so the row stays in Default mode and is not marked modified.
            if (hasDefault && dlg.ResultText.Trim() == initial.Trim()) return;
            oo.TemplateText = dlg.ResultText;
            // Empty or whitespace text puts the outcome back into Default mode; any other text
            // makes it a Template override.
            oo.Mode = string.IsNullOrWhiteSpace(dlg.ResultText)
                ? OutcomeOverrideViewModel.ResponseMode.Default
                : OutcomeOverrideViewModel.ResponseMode.Template;
            entry.NotifyModified();
            // Shown after every accepted template edit, including one that clears the text.
            RestoreDefaultsBtn.Visibility = Visibility.Visible;
        }
    }

    private void OnEditOutcomeScript_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OutcomeOverrideViewModel oo) return;
        var entry = _vm.SelectedEntry;
        if (entry is null) return;

        // Start from generated boilerplate when no script exists yet.
        var script = !string.IsNullOrWhiteSpace(oo.ScriptText)
            ? oo.ScriptText
            : PatternBoilerplateGenerator.GenerateOutcomeBoilerplate(entry.ActionKey, oo.OutcomeName);

        var editor = new ScriptEditorWindow(entry.ActionKey, "Procedure", script, _adventure)
        {
            Owner = this,
            Title = $"Outcome Script — {entry.ActionKey} / {oo.OutcomeName}",
        };
        if (editor.ShowDialog() == true)
        {
            oo.ScriptText = editor.GetScript();
            // A blank returned script puts the outcome back into Default mode; any other script
            // makes it a Script override.
            oo.Mode = string.IsNullOrWhiteSpace(oo.ScriptText)
                ? OutcomeOverrideViewModel.ResponseMode.Default
                : OutcomeOverrideViewModel.ResponseMode.Script;
            entry.NotifyModified();
            RestoreDefaultsBtn.Visibility = Visibility.Visible;
        }
    }

    private void OnClearOutcome_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OutcomeOverrideViewModel oo) return;
        var entry = _vm.SelectedEntry;
        if (entry is null) return;
        oo.TemplateText = string.Empty;
        oo.ScriptText = string.Empty;
        oo.Mode = OutcomeOverrideViewModel.ResponseMode.Default;
        entry.NotifyModified();
        // Recomputed from IsModified here, whereas the two edit handlers always show the button.
        RestoreDefaultsBtn.Visibility = entry.Entry.IsDefault && entry.Entry.IsModified
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnEditFullOverride_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry;
        // Full override scripts exist only for rows of type Default.
        if (entry is null || entry.Entry.Type != PatternType.Default) return;
        var editor = new ScriptEditorWindow(entry.ActionKey, "Procedure", entry.OverrideScript, _adventure)
        {
            Owner = this,
            Title = $"Full Override Script — {entry.ActionKey}",
        };
        if (editor.ShowDialog() == true)
        {
            // Whatever the editor returns, empty included, becomes the override; HasOverride then
            // drives the labels.
            entry.OverrideScript = editor.GetScript();
            RefreshFullOverrideLabels();
            RestoreDefaultsBtn.Visibility = entry.Entry.IsDefault && entry.Entry.IsModified
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnInsertBoilerplate_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry;
        if (entry is null || entry.Entry.Type != PatternType.Default) return;
        // An existing override is never replaced by boilerplate.
        if (entry.HasOverride) return;

        // The boilerplate is assigned before the editor opens, so it remains the override even if
        // the editor is then cancelled.
        entry.OverrideScript = PatternBoilerplateGenerator.GenerateFullBoilerplate(entry.ActionKey);
        RefreshFullOverrideLabels();
        OnEditFullOverride_Click(sender, e);
    }

    private void OnViewDefaultScript_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry;
        if (entry is null || entry.Entry.Type != PatternType.Default) return;
        var script = FenteZo.Core.Services.DefaultScriptLibrary.Get(entry.ActionKey);
        if (script is null) return;
        var viewer = new ScriptEditorWindow(entry.ActionKey, "Procedure", script, _adventure)
        {
            Owner = this,
            Title = $"Default Script (reference, read-only) — {entry.ActionKey}",
        };
        // The same editor window is reused as a viewer by making its editor read-only; nothing is
        // written back.
        viewer.Editor.IsReadOnly = true;
        viewer.ShowDialog();
    }

    private void OnExtendPattern_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry?.Entry;
        if (entry is null || !entry.IsDefault) return;

        // When the adventure already has Global commands for this action, nothing is copied and
        // the user is pointed to those commands.
        if (_vm.HasGlobalEntriesFor(entry.Action))
        {
            MessageBox.Show(
                $"This adventure already has its own commands for '{entry.Action}'. Filter by Type = Global and edit those instead.",
                "Extend as adventure command",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The count of the engine's phrasings for the action appears in the confirmation text.
        var builtIn = _vm.DefaultPatternsFor(entry.Action);
        var answer = MessageBox.Show(
            $"Copy the {builtIn.Count} built-in '{entry.Action}' phrasing(s) into this adventure "
            + "so you can add your own words?\n\nOnce an adventure has its own commands for an action, "
            + "they replace the engine's defaults for that action, so all of them are copied.",
            "Extend as adventure command",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        FenteZo.Designer.ViewModels.PatternEntryViewModel? selected = null;
        // Every built-in phrasing becomes an active Global adventure entry with owner
        // "(adventure)" and OwnerId 0.
        foreach (var pattern in builtIn)
        {
            var added = _vm.AddEntry(new PatternEditorEntry
            {
                Type    = PatternType.Global,
                IsDefault = false,
                Owner   = "(adventure)",
                OwnerId = 0,
                Action  = entry.Action,
                Pattern = pattern,
                Status  = PatternStatus.Active,
            });
            // Remembers the copy whose phrasing matches the row the user started from; if no copy
            // matches, selected stays null and nothing is selected afterwards.
            if (pattern == entry.Pattern) selected = added;
        }

        // Resetting the type and search filters makes the new Global rows visible; the type change
        // also resets the owner filter through its handler.
        TypeFilterBox.SelectedIndex = 0;
        SearchBox.Text = string.Empty;
        if (selected is null) return;
        // Selecting the copy runs the grid selection handler, which loads its phrasing into
        // PatternTextBox; the caret is then placed at the end for typing.
        PatternGrid.SelectedItem = selected;
        PatternGrid.ScrollIntoView(selected);
        PatternTextBox.Focus();
        PatternTextBox.CaretIndex = PatternTextBox.Text.Length;
    }

    private void OnClearFullOverride_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry;
        if (entry is null || entry.Entry.Type != PatternType.Default) return;
        // Clearing sets the override to empty, and HasOverride then re-enables Insert Boilerplate.
        entry.OverrideScript = string.Empty;
        RefreshFullOverrideLabels();
        RestoreDefaultsBtn.Visibility = entry.Entry.IsDefault && entry.Entry.IsModified
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Button handlers ───────────────────────────────────────────────────────

    private void NewPatternBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NewPatternDialog(_adventure) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var newEntry = dlg.CreatedEntry;
        // The dialog's entry is added to the view model, then selected and scrolled into view so
        // its details load.
        var vm       = _vm.AddEntry(newEntry);
        PatternGrid.SelectedItem = vm;
        PatternGrid.ScrollIntoView(vm);
    }

    private void DeletePatternBtn_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm.SelectedEntry;
        // Checked again here because the Delete key also reaches this handler through
        // OnPreviewKeyDown.
        if (entry is null || !entry.CanDelete) return;

        var confirm = MessageBox.Show(
            "Delete this command? This cannot be undone.",
            "Delete Command",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        _vm.RemoveEntry(entry);
    }

    private void ValidateAllBtn_Click(object sender, RoutedEventArgs e)
    {
        int errorCount = 0;
        int checkedCount = 0;

        // Only adventure-authored commands are user-editable phrasings; the
        // read-only engine defaults in the grid are skipped.
        foreach (var entryVm in _vm.FilteredEntries.Where(v => !v.Entry.IsDefault))
        {
            checkedCount++;
            try
            {
                // Same check as ValidateBtn_Click, so single and bulk validation agree.
                PatternCompiler.Compile(entryVm.Entry.Pattern);
                entryVm.Entry.IsValidated    = true;
                entryVm.Entry.ValidationError = string.Empty;
            }
            catch (Exception ex)
            {
                entryVm.Entry.IsValidated    = false;
                entryVm.Entry.ValidationError = ex.Message;
                errorCount++;
            }
        }

        // The summary reports how many commands were checked; failures are recorded on each
        // entry's ValidationError.
        MessageBox.Show(
            errorCount == 0
                ? $"{checkedCount} commands validated. No errors."
                : $"{checkedCount} commands validated. {errorCount} error(s) found.",
            "Validate All",
            MessageBoxButton.OK,
            errorCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    // ── Keyboard ──────────────────────────────────────────────────────────────

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Delete acts only while the grid has keyboard focus, so the key still works normally in
        // the text boxes.
        if (e.Key == System.Windows.Input.Key.Delete && PatternGrid.IsKeyboardFocusWithin)
        {
            if (_vm.SelectedEntry?.CanDelete == true)
            {
                DeletePatternBtn_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }

    // ── Close / Cancel ────────────────────────────────────────────────────────

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before DialogResult because assigning DialogResult closes the window and
        // raises OnClosing.
        _closeHandled = true;
        _vm.SaveEntries();
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        _closeHandled = true;
        // Closes without calling SaveEntries.
        DialogResult  = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Close and Cancel have already decided the outcome, so no prompt is shown.
        if (_closeHandled) return;

        var result = MessageBox.Show(
            "Save changes to the Commands before closing?",
            "Commands",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        switch (result)
        {
            // Yes saves and closes with a true result, No closes with false, and Cancel (or
            // dismissing the box) keeps the window open.
            case MessageBoxResult.Yes:
                _vm.SaveEntries();
                DialogResult = true;
                break;
            case MessageBoxResult.No:
                DialogResult = false;
                break;
            default:
                e.Cancel = true;
                break;
        }
    }
}
