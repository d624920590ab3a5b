/*
 * Dialog for editing an adventure's command pattern text, starting from the string the caller
 * passes in. Validate parses the text with PatternFileParser, compiles each bare-verb phrasing
 * again so that compile errors come up as exceptions, and reports either counts or the error
 * message in the shared bar. View Defaults opens a read-only listing of the bundled commands as
 * "name - phrasing" lines. OK copies the editor text into PatternText and closes with a true
 * result, while Cancel closes with false and leaves PatternText empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenteZo.Core.Parsing;

namespace FenteZo.Designer.Views;

public partial class AdventurePatternEditor : Window
{
    /// <summary>The pattern text as edited. Empty when the adventure uses built-in commands.</summary>
    public string PatternText { get; private set; } = string.Empty;

    public AdventurePatternEditor(string existingPatterns)
    {
        InitializeComponent();
        PatternEditor.Text = existingPatterns;
    }

    private void Validate_Click(object sender, RoutedEventArgs e)
    {
        string text = PatternEditor.Text;
        // Empty or whitespace-only text is accepted without parsing, because the adventure then
        // falls back to the built-in commands.
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowOk("No commands defined — the built-in commands will be used.");
            return;
        }
        try
        {
            var actions = PatternFileParser.Parse(text);
            // The parser only logs a phrasing that does not compile, so each phrasing line
            // ("verb - phrasing", a head without a qualifier) is compiled again here, which throws.
            foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith('#') && l.Contains(" - ")))
            {
                // Only the first " - " separates head from phrasing, so a phrasing that itself
                // contains " - " stays whole.
                int sep = line.IndexOf(" - ", StringComparison.Ordinal);
                // A head with a space, such as "take lamp", is skipped; a bare head like "take"
                // has everything after the separator compiled.
                if (!line[..sep].Trim().Contains(' '))
                    PatternCompiler.Compile(line[(sep + 3)..].Trim());
            }
            // Totals across all actions: two actions with 3 and 2 patterns give 5 phrasings, and
            // responses add up every list in each action's Responses dictionary.
            int phrasings = actions.Values.Sum(a => a.Patterns.Count);
            int responses = actions.Values.Sum(a => a.Responses.Values.Sum(r => r.Count));
            ShowOk($"✔  Valid — {actions.Count} action(s), {phrasings} phrasing(s), {responses} response(s).");
        }
        catch (Exception ex)
        {
            // Any exception from parsing or from the compile loop ends up here, and its message is
            // shown in the same bar that ShowOk uses.
            ErrorBar.Visibility = Visibility.Visible;
            ErrorText.Text = "Error: " + ex.Message;
        }
    }

    private void ShowOk(string msg)
    {
        ErrorBar.Visibility = Visibility.Visible;
        // The bar is shared by success and error messages; this recolours it dark green with light
        // green text.
        ErrorBar.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 61, 26));
        ErrorText.Foreground = System.Windows.Media.Brushes.LightGreen;
        ErrorText.Text = msg;
    }

    private void ViewDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Show the bundled defaults in a read-only window so users can
        // copy and modify rather than starting from blank.
        var defaults = PatternFileParser.LoadDefaults();
        // Flattens every pattern of every default action into one "name - raw" line, the same
        // shape the validation loop splits on.
        var lines = defaults.Values.SelectMany(a =>
            a.Patterns.Select(p => $"{a.Name} - {p.Raw}")).ToList();

        // Owned by this dialog and shown modally, so the editor stays blocked until the listing is
        // closed; its colours come from application resources.
        var win = new Window
        {
            Title = "Built-in Commands (read-only)",
            Width = 680, Height = 500,
            Owner = this,
            Background = (System.Windows.Media.Brush)Application.Current.Resources["BrushWindowBackground"]
        };
        var tb = new TextBox
        {
            Text = string.Join("\n", lines),
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["BrushTextPrimary"],
            TextWrapping = TextWrapping.NoWrap
        };
        // Wrapping is off, so the ScrollViewer lets long lines scroll sideways instead of being
        // cut off.
        win.Content = new ScrollViewer { Content = tb };
        win.ShowDialog();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        PatternText = PatternEditor.Text;
        // Setting DialogResult closes this modal window and makes the caller's ShowDialog return
        // true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
