using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Views;

/// <summary>
/// Edits a script library as its text: the header lines and the script blocks. The text is
/// checked with <see cref="ScriptLibraryParser"/> and the library lint of
/// <see cref="AdventureVerifier"/>, and findings are listed by line. Save writes the text to the
/// library's file when a path was given; either way <see cref="ResultText"/> holds the text, so
/// the adventure's library window can store it.
/// </summary>
public partial class ScriptLibraryEditorWindow : Window
{
    private readonly string _sourceName;
    private readonly Adventure? _adventure;
    private readonly string? _path;
    private readonly DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private ScriptLibraryParseResult? _parsed;
    /// <summary>Preferences → Script style and Format codes: the text is shown in this profile and
    /// checked and saved canonical.</summary>
    private readonly StyleProfile _style;

    /// <summary>The saved library text; null until Save succeeds.</summary>
    public string? ResultText { get; private set; }

    /// <param name="library">The parsed library to edit.</param>
    /// <param name="sourceName">File name the library is known by (decides e.g. whether functions are allowed).</param>
    /// <param name="adventure">The adventure the library belongs to, checked against it; null for a standalone library.</param>
    /// <param name="path">File to save to; null when the caller stores <see cref="ResultText"/> itself.</param>
    /// <param name="profile">The adventure's language profile. The library lint reads it from the adventure.</param>
    public ScriptLibraryEditorWindow(ScriptLibrary library, string sourceName, Adventure? adventure,
        string? path, LanguageProfile? profile)
    {
        InitializeComponent();
        _sourceName = sourceName ?? string.Empty;
        _adventure = adventure;
        _path = path;
        Title = "Script Library — " + _sourceName;
        var settings = Models.AppSettings.Load();
        _style = StyleProfileFactory.GetProfile(settings.ScriptStyleProfile, settings.FormatCodeStyle);
        LibraryText.Text = _style.FromCanonical(ScriptLibraryParser.ToText(library));
        _checkTimer.Tick += (_, _) => { _checkTimer.Stop(); Check(); };
        Closed += (_, _) => _checkTimer.Stop();
        Check();
    }

    /// <summary>Parses the text, refreshes the header and script list, and lists the findings.</summary>
    private void Check()
    {
        _checkTimer.Stop();
        string text = _style.ToCanonical(LibraryText.Text);
        _parsed = ScriptLibraryParser.Parse(text, _sourceName);
        ScriptLibrary? lib = _parsed.Library;

        var rows = _parsed.Diagnostics
            .OrderBy(d => d.Line)
            .Select(d => new IssueRow(d.Line, $"{d.Severity}: {d}"))
            .ToList();
        if (lib != null)
        {
            // With an adventure, the library is checked against its items, NPCs and scripts;
            // without one only the checks that need no adventure run.
            var issues = _adventure != null
                ? AdventureVerifier.VerifyLibrary(_adventure, lib)
                : AdventureVerifier.VerifyLibraryStandalone(lib);
            rows.AddRange(issues.Select(i => new IssueRow(i.Line, i.ToString())));
        }
        IssueList.ItemsSource = rows;

        ScriptList.ItemsSource = lib?.Scripts.Select(s => new ScriptRow(s.StartLine - 1,
            s.IsFunction ? $"function {s.Name}({string.Join(", ", s.Parameters)})"
                         : (s.Kind == LibraryScriptKind.Procedure ? "procedure " : "script ") + s.Name)).ToList();

        HeaderLabel.Text = lib == null ? _sourceName
            : (lib.Name.Length > 0 ? lib.Name : _sourceName) + (lib.Version.Length > 0 ? "  v" + lib.Version : string.Empty);
        DetailLabel.Text = lib == null ? string.Empty : string.Join("    ", new[]
        {
            lib.Language.Length > 0 ? "Language: " + lib.Language : string.Empty,
            lib.Author.Length > 0 ? "Author: " + lib.Author : string.Empty,
            $"Scripts: {lib.Scripts.Count}",
            lib.Description,
            _path != null ? "File: " + _path : string.Empty
        }.Where(p => p.Length > 0));

        int errors = _parsed.Errors.Count();
        StatusLabel.Text = rows.Count == 0 ? "✔ No problems found"
            : errors > 0 ? $"✖ {errors} error(s) — double-click a finding to go to its line"
            : $"{rows.Count} finding(s)";
    }

    private void LibraryText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Checked again once typing pauses.
        _checkTimer.Stop();
        _checkTimer.Start();
    }

    private void Check_Click(object sender, RoutedEventArgs e) => Check();

    private void IssueList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IssueList.SelectedItem is IssueRow row) GoToLine(row.Line);
    }

    private void ScriptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ScriptList.SelectedItem is ScriptRow row) GoToLine(row.Line);
    }

    private void ScriptList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ScriptList.SelectedItem is ScriptRow row) GoToLine(row.Line);
    }

    /// <summary>Selects a 1-based line of the library text and scrolls it into view.</summary>
    private void GoToLine(int line)
    {
        if (line >= 1) ScriptEditorWindow.GoToLine(LibraryText, line);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Check();
        // Only text the parser cannot read at all is refused. A library with errors can still be
        // saved; the engine default is used until they are fixed.
        if (_parsed?.Library == null)
        {
            MessageBox.Show(this, "This library can't be saved:\n\n" +
                string.Join("\n", _parsed!.Errors.Take(6).Select(d => d.ToString())),
                "Script Library", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        int errors = _parsed.Errors.Count();
        if (errors > 0 && MessageBox.Show(this,
                $"The library has {errors} error(s). Save it anyway?\n\n(The engine default library is used while it has errors.)",
                "Script Library", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        string text = _style.ToCanonical(LibraryText.Text);
        if (_path != null)
        {
            try
            {
                File.WriteAllText(_path, text);
            }
            catch (Exception ex)
            {
                // The window stays open so nothing typed is lost.
                MessageBox.Show(this, "Couldn't save the library:\n" + ex.Message, "Script Library",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
        ResultText = text;
        DialogResult = true;
    }

    /// <summary>A finding with the library line it points at; the list shows its text.</summary>
    private sealed record IssueRow(int Line, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>A script of the library with its header line; the list shows its header.</summary>
    private sealed record ScriptRow(int Line, string Text)
    {
        public override string ToString() => Text;
    }
}
