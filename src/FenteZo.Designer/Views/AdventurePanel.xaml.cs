/*
 * Backs several designer windows. Plain row classes carry global-variable, NPC-voice and
 * find-result data into grids. An RGB colour picker keeps three sliders, their number labels, a
 * hex label and a preview brush in step, and uses a flag so that loading a hex string refreshes
 * the display once rather than once per slider. An export dialog creates one check box per global
 * function and per global procedure, filters the function boxes by whether their source returns a
 * value, and turns the checked boxes and header fields into a GnfLibrary. It validates that
 * library and then saves it to the library folder or to a path the user picks.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FenteZo.Designer.Views;

/// <summary>View-model row for the Global Variables grid.</summary>
public class GlobalVarRow
{
    public string Name { get; set; } = string.Empty;
    public VarType Type { get; set; } = VarType.String;
    public string ValueText { get; set; } = string.Empty;
}

/// <summary>View-model row for the NPC Voice IDs grid.</summary>
public class NpcVoiceRow
{
    public string NpcName { get; set; } = string.Empty;
    public string VoiceId { get; set; } = string.Empty;
}

/// <summary>
/// Simple RGB colour picker dialog styled to match the designer theme.
/// Uses three sliders (R / G / B) and a live preview swatch plus hex label.
/// </summary>
public partial class ColourPickerDialog : Window
{
    /// <summary>
    /// Starts as the hex passed in but is overwritten on every refresh, including the one the
    /// constructor triggers, so a caller reading it after Cancel still gets the last colour shown.
    /// </summary>
    public string SelectedHex { get; private set; }
    /// <summary>
    /// True while SetSlidersFromHex assigns the sliders one by one, so Slider_ValueChanged skips
    /// the in-between states where only R, or only R and G, have changed.
    /// </summary>
    private bool _suppressing;

    public ColourPickerDialog(string initialHex)
    {
        InitializeComponent();
        SelectedHex = initialHex;
        // Also normalises SelectedHex through UpdateFromSliders: an input such as "abc" has the
        // wrong length and becomes "#CDD6F4".
        SetSlidersFromHex(initialHex);
    }

    /// <summary>
    /// Shared by the constructor and the preset buttons to load a colour into all three sliders at
    /// once.
    /// </summary>
    private void SetSlidersFromHex(string hex)
    {
        _suppressing = true;
        try
        {
            var (r, g, b) = ParseHex(hex);
            SliderR.Value = r;
            SliderG.Value = g;
            SliderB.Value = b;
        }
        finally
        {
            // Cleared in finally so that an exception from ParseHex, such as Convert.ToByte
            // rejecting "#ZZ0000", does not leave the slider handler permanently muted.
            _suppressing = false;
        }
        // One refresh after all three values are set replaces the per-slider updates that were
        // skipped.
        UpdateFromSliders();
    }

    private static (byte r, byte g, byte b) ParseHex(string hex)
    {
        // Every leading '#' is removed, so "#FF8000" and "FF8000" both give (255, 128, 0); any
        // other length, for example "#FFF", returns the fallback instead of throwing.
        string h = hex.TrimStart('#');
        if (h.Length != 6)
            return (0xCD, 0xD6, 0xF4); // theme fallback
        return (Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16), Convert.ToByte(h[4..6], 16));
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressing) return;
        UpdateFromSliders();
    }

    /// <summary>
    /// The only place where the labels, hex text, preview brush and SelectedHex are derived, always
    /// from the current slider values.
    /// </summary>
    private void UpdateFromSliders()
    {
        // Returns while any of the checked controls is still null, as can happen if a slider
        // raises ValueChanged while InitializeComponent is still building the window.
        if (SliderG == null || SliderB == null || LabelR == null ||
            LabelG == null || LabelB == null || HexDisplay == null || PreviewText == null) return;

        // The double slider values are truncated, not rounded, so 127.9 becomes 127.
        byte r = (byte)SliderR.Value;
        byte g = (byte)SliderG.Value;
        byte b = (byte)SliderB.Value;
        LabelR.Text = r.ToString();
        LabelG.Text = g.ToString();
        LabelB.Text = b.ToString();
        // X2 writes each byte as two uppercase hex digits, so (255, 128, 0) gives "#FF8000", the
        // same six-digit form that ParseHex reads back.
        HexDisplay.Text = $"#{r:X2}{g:X2}{b:X2}";
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        PreviewText.Foreground = brush;
        SelectedHex = HexDisplay.Text;
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their colour as a string Tag; a button without a string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string hex)
            SetSlidersFromHex(hex);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and makes ShowDialog return true;
        // SelectedHex already holds the chosen colour.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Dialog for exporting function(s)/script(s) as a portable .gnf library.
/// Lets the user set metadata, select which subroutines and scripts to include,
/// and choose the output location (default library folder or a custom path).
/// </summary>
public partial class ExportFunctionLibraryWindow : Window
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    /// <summary>Backing store of every checkbox created for functions. Filtering
    /// rebuilds <see cref="FunctionsList"/> from these without losing checked state.</summary>
    private readonly List<CheckBox> _allSubroutineItems = new();

    private readonly Adventure _adventure;
    private readonly AppSettings _settings;

    public ExportFunctionLibraryWindow(Adventure adventure, AppSettings settings)
    {
        InitializeComponent();
        _adventure = adventure;
        _settings = settings;
        // Editable defaults: the adventure name plus " Library", the adventure's author, and
        // version "1.0".
        TxtLibraryName.Text = adventure.AdventureName + " Library";
        TxtAuthor.Text = adventure.Author;
        TxtVersion.Text = "1.0";
        // Must run after the fields are assigned, because ApplyFilter returns early while
        // _adventure is null.
        PopulateLists();
    }

    // -- Heuristic: does the function contain a return value? -----

    private static bool IsProcedure(string src) =>
        !System.Text.RegularExpressions.Regex.IsMatch(src, @"\breturn[ \t]+\S", System.Text.RegularExpressions.RegexOptions.Multiline);

    // -- Populate lists --------------------------------------------

    private void PopulateLists()
    {
        // Function boxes go only into the backing list, sorted by name and pre-checked;
        // ApplyFilter decides which of them FunctionsList shows.
        foreach (var name in _adventure.GlobalFunctions.Keys.OrderBy(k => k))
        {
            var cb = new CheckBox
            {
                Content = name,
                Tag = name,
                IsChecked = true,  // pre-check everything
                Foreground = SystemColors.ControlTextBrush
            };
            _allSubroutineItems.Add(cb);
        }
        ApplyFilter();

        // Case-insensitive, so "ongamestart" also gets the warning label; Tag keeps the bare name,
        // so the label suffix never reaches the lookups in BuildLibrary.
        var hooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "OnGameStart", "OnGameEnd", "OnTurn" };
        foreach (var name in _adventure.GlobalProcedures.Keys.OrderBy(k => k))
        {
            var label = hooks.Contains(name) ? name + "  ⚠ lifecycle hook" : name;
            var cb = new CheckBox
            {
                Content = label,
                Tag = name,
                IsChecked = false,  // scripts are off by default
                Foreground = SystemColors.ControlTextBrush
            };
            // Script boxes go straight into ScriptsList with no filter, and BuildLibrary reads
            // their checked state from there.
            ScriptsList.Items.Add(cb);
        }
    }

    /// <summary>Rebuild the functions list to show only items matching the current filter
    /// radio button. Checked state on each backing item is preserved, so toggling
    /// procedure/function/all repeatedly never loses or duplicates a selection.</summary>
    private void ApplyFilter()
    {
        // Guard against firing before the window is fully loaded (XAML sets
        // "All Subroutines" IsChecked="True", which raises Checked during
        // InitializeComponent — before FunctionsList exists).
        if (_adventure == null || FunctionsList == null || RbFilterProc == null || RbFilterFunc == null)
            return;

        FunctionsList.Items.Clear();
        foreach (var cb in _allSubroutineItems)
        {
            var tag = (string)cb.Tag;
            // A name that is no longer in GlobalFunctions is hidden rather than shown with no
            // source.
            if (!_adventure.GlobalFunctions.TryGetValue(tag, out var src)) continue;

            bool show = true;
            // IsProcedure counts a source as a procedure when no line has "return" followed by
            // spaces or tabs and another character, so "return x" marks a function and a bare
            // "return" does not.
            if (RbFilterProc.IsChecked == true)
                show = IsProcedure(src);
            else if (RbFilterFunc.IsChecked == true)
                show = !IsProcedure(src);
            // else "All" → show everything (default)

            if (show)
                FunctionsList.Items.Add(cb);
        }
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    // -- Button handlers --------------------------------------------

    private void SelectAllFunctions_Click(object sender, RoutedEventArgs e)
    {
        // Touches only the boxes the filter currently shows; hidden boxes keep their state, and
        // because BuildLibrary reads the full backing list, hidden checked functions are still
        // exported.
        foreach (CheckBox cb in FunctionsList.Items) cb.IsChecked = true;
    }

    private void SelectNoneFunctions_Click(object sender, RoutedEventArgs e)
    {
        foreach (CheckBox cb in FunctionsList.Items) cb.IsChecked = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void ExportToFolder_Click(object sender, RoutedEventArgs e)
    {
        // On failure ValidateInputs has already shown a message, and the dialog stays open.
        if (!ValidateInputs(out GnfLibrary lib)) return;

        var folder = _settings.FunctionLibraryFolder;
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

        string safeName = MakeSafeFileName(lib.LibraryName);
        // Characters not allowed in file names become underscores, so "My: Lib" is saved as "My_
        // Lib.gnf".
        string path = Path.Combine(folder, safeName + ".gnf");
        WriteLibrary(lib, path);
        DialogResult = true;
    }

    private void ExportToCustom_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs(out GnfLibrary lib)) return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Function Library",
            Filter = "FenteZo Library (*.gnf)|*.gnf|All files (*.*)|*.*",
            DefaultExt = "gnf",
            FileName = MakeSafeFileName(lib.LibraryName)
        };
        // Cancelling the save dialog leaves this window open and writes nothing.
        if (dlg.ShowDialog() != true) return;
        WriteLibrary(lib, dlg.FileName);
        DialogResult = true;
    }

    /// <summary>Shared header/selection validation for both export targets.</summary>
    private bool ValidateInputs(out GnfLibrary lib)
    {
        // The out parameter must be assigned before any return; callers use it only when the
        // method returns true.
        lib = null!;
        if (string.IsNullOrWhiteSpace(TxtLibraryName.Text))
        {
            MessageBox.Show("Library name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtLibraryName.Focus();
            return false;
        }

        // Building first lets the empty check see what would really be written, after names
        // missing from the adventure have been dropped.
        lib = BuildLibrary();
        if (lib.Functions.Count == 0 && lib.Scripts.Count == 0)
        {
            MessageBox.Show("Select at least one subroutine or script to export.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    // -- Build model from UI state --------------------------------------

    private GnfLibrary BuildLibrary()
    {
        var lib = new GnfLibrary
        {
            LibraryName = TxtLibraryName.Text.Trim(),
            Author      = TxtAuthor.Text.Trim(),
            Version     = string.IsNullOrWhiteSpace(TxtVersion.Text) ? "1.0" : TxtVersion.Text.Trim(),
            Description = TxtDescription.Text.Trim(),
            Created     = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            LastModified = DateTime.UtcNow.ToString("yyyy-MM-dd")
        };

        // -- Checked subroutines ----------------------------------
        foreach (CheckBox cb in _allSubroutineItems)
        {
            if (cb.IsChecked != true) continue;
            var name = (string)cb.Tag;
            if (!_adventure.GlobalFunctions.TryGetValue(name, out var src)) continue;

            // Parse REM annotations and extract body (strip wrapper + REM lines)
            var lines = src.Split('\n');
            // Drops the first line (the wrapper declaration) and the last line; a one-line source
            // gives Take(-1), which yields nothing, so the body is empty.
            var inner = lines.Skip(1).Take(lines.Length - 2).ToList();

            // Gather REM lines → description
            var remLines = inner
                .Where(l => l.TrimStart().StartsWith("###"))
                .Select(l => l.TrimStart().Substring(3).Trim())
                .ToList();
            // Lines starting with "###" after indentation form the description: "### Adds two" and
            // "### numbers" give "Adds two numbers".
            string desc = string.Join(" ", remLines).Trim();

            // Body: everything except REM lines
            var codeLines = inner.Where(l => !l.TrimStart().StartsWith("###")).ToList();
            string body = string.Join("\n", codeLines);

            // Extract parameters from the wrapper line
            var wrapperDecl = lines[0];
            // Parameters are the text between the first '(' and the last ')' of the first line:
            // "Function Add(a, b)" gives ["a", "b"], and a line with no parentheses gives an empty
            // list.
            int paramStart = wrapperDecl.IndexOf('(');
            int paramEnd   = wrapperDecl.LastIndexOf(')');
            string paramStr = (paramStart >= 0 && paramEnd > paramStart)
                ? wrapperDecl.Substring(paramStart + 1, paramEnd - paramStart - 1)
                : "";
            var paramList = string.IsNullOrWhiteSpace(paramStr)
                ? new List<string>()
                : paramStr.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();

            lib.Functions[name] = new GnfFunction
            {
                Description = desc,
                Parameters  = paramList,
                Body        = body
            };
        }

        // -- Checked scripts --------------------------------------
        foreach (CheckBox cb in ScriptsList.Items)
        {
            if (cb.IsChecked != true) continue;
            var name = (string)cb.Tag;
            if (!_adventure.GlobalProcedures.TryGetValue(name, out var src)) continue;

            // Scripts are exported as their whole source text; unlike functions, nothing is
            // removed and no parameters are read.
            lib.Scripts[name] = new GnfScript { Body = src };
        }

        return lib;
    }

    private static void WriteLibrary(GnfLibrary lib, string path)
    {
        lib.Save(path);
        // The confirmation appears only if Save returns without throwing.
        MessageBox.Show("Library exported to:\n" + path, "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static string MakeSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces characters one for one, so the name keeps its length.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}

/// <summary>One row in the project-wide Find results grid.</summary>
public class FindRow
{
    public FindRow(FindResult result) { Result = result; }
    public FindResult Result { get; }
    public string Category => Result.Category;
    public string Owner => Result.OwnerName;
    public string Where => Result.Line > 1 || Result.IsScript ? $"{Result.Field}  (line {Result.Line})" : Result.Field;
    public string Snippet => Result.Snippet;
}
