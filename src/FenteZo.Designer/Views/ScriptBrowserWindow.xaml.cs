using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Designer.Models;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views;

/// <summary>
/// The view of <see cref="ScriptBrowserViewModel"/>: every script of the adventure and its
/// library, filtered and searched, with a preview. Edit opens the script in the
/// <see cref="ScriptEditorWindow"/> and writes the result back to its owner; library scripts are
/// shown read-only, as they are edited in the script library. New… adds a global procedure or
/// function and opens it the same way.
/// </summary>
public partial class ScriptBrowserWindow : Window
{
    private readonly Adventure _adventure;
    private readonly AppSettings _settings;
    private readonly ScriptBrowserViewModel _vm;

    public ScriptBrowserWindow(Adventure adventure, AppSettings settings, ScriptLibrary? library)
    {
        InitializeComponent();
        _adventure = adventure;
        _settings = settings;
        _vm = new ScriptBrowserViewModel(adventure, library, settings.ScriptBrowserShowEngineDefaults);
        _vm.EditRequested += OnEditRequested;
        DataContext = _vm;
    }

    private void Filter_Click(object sender, RoutedEventArgs e) => _vm.ApplyFilter();

    private void EngineDefaults_Click(object sender, RoutedEventArgs e)
    {
        _vm.ApplyFilter();
        // The choice is remembered for the next browser.
        _settings.ScriptBrowserShowEngineDefaults = _vm.ShowEngineDefaults;
        _settings.Save();
    }

    private void ScriptList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.EditScriptCommand.CanExecute(null)) _vm.EditScriptCommand.Execute(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Adds a global procedure or function under the name asked for and opens it in the editor
    /// like Edit does; cancelling the editor keeps the new entry.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NewFunctionNameDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var item = _vm.AddGlobalScript(dlg.FunctionName.Trim(), dlg.IsProcedure, out bool added);
        if (added) (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
        OnEditRequested(this, item);
    }

    /// <summary>Opens the row's script and stores the edited text where the row came from.</summary>
    private void OnEditRequested(object? sender, ScriptBrowserItemViewModel item)
    {
        bool changed;
        switch (item.Category)
        {
            case "Library":
                var viewer = new ScriptEditorWindow(item.TriggerName, "Library", item.ScriptText, _adventure)
                {
                    Owner = this,
                    Title = $"Library script (read-only) — {item.OwnerName}: {item.TriggerName}",
                };
                viewer.Editor.IsReadOnly = true;
                viewer.ShowDialog();
                return;
            case "Global":
                changed = EditEvents(item, _adventure.GlobalEvents);
                break;
            case "Location":
                changed = EditEvents(item, _adventure.Locations
                    .FirstOrDefault(l => l.Name == item.OwnerName && l.Events.ContainsKey(item.TriggerName))?.Events);
                break;
            case "Item":
                changed = EditEvents(item, _adventure.Items
                    .FirstOrDefault(i => i.Name == item.OwnerName && i.Events.ContainsKey(item.TriggerName))?.Events);
                break;
            case "NPC":
                changed = EditEvents(item, _adventure.NPCs
                    .FirstOrDefault(n => n.Name == item.OwnerName && n.Events.ContainsKey(item.TriggerName))?.Events);
                break;
            case "Procedure":
            case "Function":
                // Functions without a value return are listed as procedures but live with the
                // functions.
                var scripts = item.Category == "Function" || item.ScriptType == "procedure"
                    ? _adventure.GlobalFunctions
                    : _adventure.GlobalProcedures;
                changed = EditSingle(item, item.Category, text => scripts[item.TriggerName] = text);
                break;
            case "Pattern":
                changed = EditPattern(item);
                break;
            default:
                return;
        }
        if (!changed) return;
        (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
        // The rows hold copies of the script text, so the list is rebuilt.
        _vm.Refresh();
    }

    /// <summary>Edits the owner's events with the row's event selected; the owner keeps its dictionary.</summary>
    private bool EditEvents(ScriptBrowserItemViewModel item, Dictionary<string, string>? events)
    {
        if (events == null) return false;
        var editor = new ScriptEditorWindow(item.OwnerName, item.Category, events, _adventure,
            _adventure.LanguageProfile, item.TriggerName) { Owner = this };
        if (editor.ShowDialog() != true) return false;
        var updated = editor.GetScripts();
        events.Clear();
        foreach (var kv in updated) events[kv.Key] = kv.Value;
        return true;
    }

    private bool EditSingle(ScriptBrowserItemViewModel item, string ownerType, Action<string> store)
    {
        var editor = new ScriptEditorWindow(item.TriggerName, ownerType, item.ScriptText, _adventure) { Owner = this };
        if (editor.ShowDialog() != true) return false;
        store(editor.GetScript());
        return true;
    }

    /// <summary>
    /// Command rows are either an inline script of a location, item or NPC command, or an
    /// outcome script of an engine default command (owner "Default:action", trigger
    /// "action:outcome").
    /// </summary>
    private bool EditPattern(ScriptBrowserItemViewModel item)
    {
        const string DefaultPrefix = "Default:";
        if (item.OwnerName.StartsWith(DefaultPrefix, StringComparison.Ordinal))
        {
            string action = item.OwnerName.Substring(DefaultPrefix.Length);
            string outcomeName = item.TriggerName.Length > action.Length ? item.TriggerName.Substring(action.Length + 1) : string.Empty;
            if (!_adventure.PatternOverrides.TryGetValue(action, out var over)) return false;
            var outcome = over.OutcomeScripts.FirstOrDefault(o => o.Name == outcomeName);
            if (outcome == null) return false;
            return EditSingle(item, "Procedure", text => outcome.Script = text);
        }

        // Several commands may share a phrasing, so the one whose script is the listed text wins.
        var pattern = _adventure.Locations.Where(l => l.Name == item.OwnerName).SelectMany(l => l.Patterns)
            .Concat(_adventure.Items.Where(i => i.Name == item.OwnerName).SelectMany(i => i.Patterns))
            .Concat(_adventure.NPCs.Where(n => n.Name == item.OwnerName).SelectMany(n => n.Patterns))
            .FirstOrDefault(p => p.Pattern == item.TriggerName && p.InlineScript == item.ScriptText);
        if (pattern == null) return false;
        return EditSingle(item, "Command", text => pattern.InlineScript = text);
    }
}
