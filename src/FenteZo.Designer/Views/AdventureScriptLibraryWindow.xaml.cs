/*
 * Lets the user attach, create, copy, edit, verify or remove the optional script library held on
 * the main view model; having no library means the engine default is used. Each change goes
 * through MainViewModel.SetScriptLibrary with a file name and text, passing both as null to remove
 * the library. After a change, Refresh parses ScriptLibraryText again to update the labels, enable
 * the Edit, Verify and Remove buttons, and show an error count. Replacing an existing library
 * first asks the user through ConfirmReplace. Libraries are parsed with ScriptLibraryParser under
 * the adventure's ScriptLibrary file name and are checked against the adventure by
 * AdventureVerifier.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using FenteZo.Designer.ViewModels;
using Microsoft.Win32;

namespace FenteZo.Designer.Views;

/// <summary>
/// Manages an adventure's script library — an OPTIONAL swap-out for the
/// engine's default library. Has no library → FenteZo's bundled default
/// applies, so upgrades carry improvements automatically. Adopting one is a
/// conscious handover of a file this editor would otherwise keep up to date,
/// so it is always shown by its file and made easy to undo.
/// </summary>
public partial class AdventureScriptLibraryWindow : Window
{
    /// <summary>
    /// Holds the adventure and its library text; this window never stores a copy of either and
    /// reads both back on every refresh.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Supplies the folder that the open-file dialog starts in.
    /// </summary>
    private readonly AppSettings _settings;

    public AdventureScriptLibraryWindow(MainViewModel vm, AppSettings settings)
    {
        InitializeComponent();
        _vm = vm;
        _settings = settings;
        // Runs once before the window is shown, so the buttons and labels match the current state
        // from the start.
        Refresh();
    }

    private void Refresh()
    {
        FenteZo.Core.Models.Adventure? adventure = _vm.Adventure;
        string? text = _vm.ScriptLibraryText;
        bool hasAdventure = adventure != null;
        // A library exists when an adventure is loaded and the text is non-null; an empty string
        // still counts as a library.
        bool hasLibrary = hasAdventure && text != null;

        BtnEdit.IsEnabled = hasLibrary;
        BtnVerify.IsEnabled = hasLibrary;
        BtnRemove.IsEnabled = hasLibrary;

        if (!hasLibrary)
        {
            TxtLibrary.Text = "Library: Engine default";
            TxtDetail.Text  = "This adventure follows FenteZo's default library "
                + "(improvements to it apply automatically).";
            TxtVerify.Text  = string.Empty;
            return;
        }

        // Both text and adventure are known to be non-null here, because hasLibrary checked them.
        var parsed = ScriptLibraryParser.Parse(text!, adventure!.ScriptLibrary);
        ScriptLibrary? library = parsed.Library;

        // Uses the library's declared Name when it is non-empty; otherwise it falls back to the
        // file name, which also covers a parse that produced no library.
        TxtLibrary.Text = "Library: " + (library?.Name is { Length: > 0 } n ? n : adventure.ScriptLibrary);
        TxtDetail.Text  = "File: " + adventure.ScriptLibrary
            + (library != null && library.Language.Length > 0 ? "    Language: " + library.Language : "")
            + (library != null ? $"    Scripts: {library.Scripts.Count}" : "");

        // Parse errors take priority, so the verifier only runs on a library that parsed cleanly.
        if (library == null || parsed.HasErrors)
        {
            TxtVerify.Text = $"✖ {parsed.Errors.Count()} error(s) — use Edit or Verify to see them. "
                + "The adventure still plays; the engine default is used while the library has errors.";
        }
        else
        {
            // Counts only Error-severity issues, so warnings alone still show the verified tick.
            int issues = AdventureVerifier.VerifyLibrary(_vm.Adventure, library)
                                          .Count(i => i.Severity == VerificationSeverity.Error);
            TxtVerify.Text = issues == 0 ? "✔ verified" : $"✖ {issues} error(s) — click Verify";
        }
    }

    private string LibrariesFolder()
    {
        string? folder = _settings.FunctionLibraryFolder;
        // A failure to create the folder is swallowed so the dialog still opens, possibly starting
        // from a folder that does not exist.
        try { Directory.CreateDirectory(folder); } catch { }
        return folder;
    }

    private bool ConfirmReplace()
    {
        // With nothing to replace, the caller goes ahead without asking.
        if (_vm.ScriptLibraryText == null)
            return true;
        return MessageBox.Show(this,
            "This adventure already has a script library. Replace it?",
            "Script Library", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose a script library",
            Filter = "FenteZo script library (*.gnl)|*.gnl|All files (*.*)|*.*",
            InitialDirectory = LibrariesFolder(),
        };
        // Cancelling either the file dialog or the replace prompt leaves the current library
        // untouched.
        if (dlg.ShowDialog(this) != true || !ConfirmReplace())
            return;
        try
        {
            string text = File.ReadAllText(dlg.FileName);
            // Parsed under the bare file name, which is the same name later stored through
            // SetScriptLibrary.
            var parsed = ScriptLibraryParser.Parse(text, Path.GetFileName(dlg.FileName));
            if (parsed.HasErrors)
            {
                // Lists at most the first six errors; answering Yes still stores the text even
                // though it has errors.
                if (MessageBox.Show(this,
                    "This library has errors:\n\n" + string.Join("\n", parsed.Errors.Take(6).Select(d => d.ToString())) +
                    "\n\nAdd it anyway? (The adventure will use the engine default until they are fixed.)",
                    "Script Library", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            _vm.SetScriptLibrary(Path.GetFileName(dlg.FileName), text);
        }
        catch (Exception ex)
        {
            // Read failures are reported here, and Refresh still runs afterwards.
            MessageBox.Show(this, "Couldn't read that file:\n" + ex.Message, "Script Library",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Refresh();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmReplace())
            return;
        // With no adventure loaded, the template and file name are based on "Library".
        string name = _vm.Adventure?.AdventureName ?? "Library";
        ScriptLibrary library = FenteZo.Core.Scripting.ScriptLibraryParser.CreateTemplate(name + " library");
        string text  = FenteZo.Core.Scripting.ScriptLibraryParser.ToText(library);
        // The file name is stripped by SafeFileName, so an adventure named "The Cave!" gets
        // "TheCave.gnl".
        _vm.SetScriptLibrary(SafeFileName(name) + ".gnl", text);
        Refresh();
        // Opens the editor on the new template straight away; Edit_Click reads the text back from
        // the view model.
        Edit_Click(sender, e);
    }

    private void CopyDefault_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmReplace())
            return;
        // Round-trip the default through our own serializer, so a copy's
        // names/comments/order are exactly right and editable afterwards.
        string defaultText = FenteZo.Core.Scripting.ScriptLibraryParser.ToText(ScriptLibraryService.Default);
        // Parses the serializer's own output; the null-forgiving operator relies on that parse
        // producing a library.
        var parsed  = ScriptLibraryParser.Parse(defaultText, "Default.gnl");
        ScriptLibrary library = parsed.Library!;
        // Renamed before serializing again, and stored as "Library.gnl" whatever the adventure is
        // called.
        library.Name = (_vm.Adventure?.AdventureName ?? "Adventure") + " library";
        string text = ScriptLibraryParser.ToText(library);
        _vm.SetScriptLibrary("Library.gnl", text);
        Refresh();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        FenteZo.Core.Models.Adventure? adventure = _vm.Adventure;
        string? text = _vm.ScriptLibraryText;
        if (adventure == null || text == null)
            return;
        var parsed = ScriptLibraryParser.Parse(text, adventure.ScriptLibrary);
        if (parsed.Library == null)
        {
            MessageBox.Show(this, "This library can't be opened:\n\n" +
                string.Join("\n", parsed.Errors.Take(6).Select(d => d.ToString())),
                "Script Library");
            return;
        }
        var dlg = new ScriptLibraryEditorWindow(parsed.Library, adventure.ScriptLibrary,
            adventure, null, adventure.LanguageProfile) { Owner = this };
        // Only an OK result with non-null text is saved, and it keeps the adventure's existing
        // file name.
        if (dlg.ShowDialog() == true && dlg.ResultText != null)
            _vm.SetScriptLibrary(adventure.ScriptLibrary, dlg.ResultText);
        Refresh();
    }

    private void Verify_Click(object sender, RoutedEventArgs e)
    {
        FenteZo.Core.Models.Adventure? adventure = _vm.Adventure;
        string? text = _vm.ScriptLibraryText;
        if (adventure == null || text == null)
            return;
        var parsed = ScriptLibraryParser.Parse(text, adventure.ScriptLibrary);
        // Parse diagnostics of every severity come first, each prefixed with its severity;
        // verifier issues are added only when a library was produced.
        var issues = parsed.Diagnostics.Select(d => $"{d.Severity}: {d}").ToList();
        if (parsed.Library != null)
            issues.AddRange(AdventureVerifier.VerifyLibrary(adventure, parsed.Library).Select(i => i.ToString()!));
        // Shows at most 30 lines, so 42 issues display 30 followed by "…and 12 more".
        MessageBox.Show(this, issues.Count == 0 ? "No problems found."
            : string.Join("\n", issues.Take(30)) + (issues.Count > 30 ? $"\n…and {issues.Count - 30} more" : ""),
            "Verify library", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "Remove this adventure's script library? The adventure goes back to " +
            "following FenteZo's default library.",
            "Script Library", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Passing null for both the name and the text clears the library, so the engine default
        // applies again.
        _vm.SetScriptLibrary(null, null);
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string SafeFileName(string name)
    {
        // Keeps only letters, digits, '-' and '_'; a name such as "!!!" leaves nothing and becomes
        // "Library".
        string clean = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return clean.Length == 0 ? "Library" : clean;
    }
}
