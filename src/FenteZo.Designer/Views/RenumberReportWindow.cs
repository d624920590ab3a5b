/*
 * Builds a read-only, plain-text report of a location renumber from a RenumberResult, with all
 * controls created in code. The report states how many ids changed. It then lists each script
 * reference with its old and new id, file path and snippet, and ends with the old-to-new mapping
 * for every id that moved. The text fills the top grid row and a Close button sits in an
 * auto-height row below it.
 */
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Shows the outcome of a batch location renumber: how many ids moved and, most
    /// importantly, which scripts still reference the old numbers (those are NOT
    /// rewritten and must be reviewed by hand).
    /// </summary>
    public class RenumberReportWindow : Window
    {
        public RenumberReportWindow(RenumberResult result)
        {
            Title = "Renumber Locations — Review Scripts";
            Width = 760;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A resource reference, not a fixed brush, so the background follows later changes to
            // the theme resource dictionary.
            SetResourceReference(BackgroundProperty, "BrushWindowBackground");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{result.ChangedCount} location(s) renumbered. Exits, the start location and NPC / item");
            sb.AppendLine("location fields were updated automatically.");
            sb.AppendLine();
            sb.AppendLine("Script text is NOT edited. Save the adventure only when you are happy; saved games");
            sb.AppendLine("made before this change will not match the new numbers.");
            sb.AppendLine();

            // An empty reference list still gets one explicit line, so the section never reads as
            // missing.
            if (result.ScriptReferences.Count == 0)
            {
                sb.AppendLine("No scripts appear to reference a renumbered location.");
            }
            else
            {
                sb.AppendLine($"{result.ScriptReferences.Count} script reference(s) to check (old → new):");
                sb.AppendLine();
                foreach (ScriptLocationReference reference in result.ScriptReferences)
                {
                    // A null NewId means the old number has no location after the renumber, so a
                    // placeholder is printed instead of a blank target.
                    string target = reference.NewId?.ToString() ?? "(no such location)";
                    sb.AppendLine($"  {reference.OldId} → {target}   {reference.Path}");
                    sb.AppendLine($"        {reference.Snippet}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("Full mapping (old → new):");
            // Pairs whose key equals their value are dropped, and the rest are sorted by new id.
            // For example, {3→3, 9→5, 7→4} prints 7 → 4 and then 9 → 5.
            foreach (var entry in System.Linq.Enumerable.OrderBy(
                         System.Linq.Enumerable.Where(result.Mapping,
                             kv => kv.Key != kv.Value), kv => kv.Value))
            {
                sb.AppendLine($"  {entry.Key} → {entry.Value}");
            }

            // The monospaced font keeps the indented arrow columns aligned. Long path lines can
            // then scroll sideways instead of wrapping.
            var text = new TextBox
            {
                Text = sb.ToString(),
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(12, 12, 12, 8)
            };
            text.SetResourceReference(ForegroundProperty, "BrushTextPrimary");
            text.SetResourceReference(BackgroundProperty, "BrushControlBackground");

            // IsDefault lets Enter close the report.
            var okButton = new Button
            {
                Content = "Close",
                Width = 80,
                Margin = new Thickness(12, 0, 12, 12),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true
            };
            okButton.Click += (_, _) => Close();

            var grid = new Grid();
            // The first row has the default star height and takes all space left after the
            // auto-sized button row.
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(text, 0);
            Grid.SetRow(okButton, 1);
            grid.Children.Add(text);
            grid.Children.Add(okButton);
            Content = grid;
        }
    }
}
