using FenteZo.Core.Services;
using System.Windows;
using System.Windows.Controls;

namespace FenteZo.Designer.Controls;

/// <summary>Colours a TextBox tint + tooltip by FieldRules, blocks OK when a required field is
/// empty, and adds the legend to a dialog. Attach each dialog's fields once (Apply) and call
/// CheckRequired on OK.</summary>
public static class FieldNeedBehavior
{
    private const string RequiredNote = "Required.";
    private const string RecommendedNote = "Should be filled in.";

    /// <summary>
    /// Only this class reads or writes these. The default of Optional means an unmarked box never
    /// blocks OK.
    /// </summary>
    private static readonly DependencyProperty NeedProperty =
        DependencyProperty.RegisterAttached("Need", typeof(FieldNeed), typeof(FieldNeedBehavior),
            new PropertyMetadata(FieldNeed.Optional));

    private static readonly DependencyProperty LabelProperty =
        DependencyProperty.RegisterAttached("Label", typeof(string), typeof(FieldNeedBehavior),
            new PropertyMetadata(string.Empty));

    /// <summary>Marks <paramref name="box"/> per <paramref name="ownerType"/>/<paramref name="field"/>
    /// and keeps the tint live as the user types. No-op when the field has no rule.</summary>
    public static void Apply(TextBox box, string ownerType, string field)
    {
        FieldNeed need = FieldRules.Need(ownerType, field);
        // Fields without a rule keep their own tooltip and background, and get no handler.
        if (need == FieldNeed.Optional)
            return;

        box.SetValue(NeedProperty, need);
        box.SetValue(LabelProperty, FieldRules.Label(ownerType, field));
        string note = need == FieldNeed.Required ? RequiredNote : RecommendedNote;
        // An existing string tooltip is kept after the note, e.g. "Required. Shown on the map"; a
        // non-string tooltip is replaced.
        box.ToolTip = box.ToolTip is string existing && existing.Length > 0
            ? $"{note} {existing}"
            : note;

        // The handler is never removed, and each call prefixes the note again, so call this only
        // once per box.
        box.TextChanged += (_, _) => Refresh(box);
        Refresh(box);
    }

    /// <summary>Clears the tint once the field has text, restores it otherwise.</summary>
    private static void Refresh(TextBox box)
    {
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            // A resource reference lets the tint follow theme switches. Whitespace-only text
            // counts as empty.
            box.SetResourceReference(Control.BackgroundProperty, (FieldNeed)box.GetValue(NeedProperty) == FieldNeed.Required
                ? "BrushFieldRequired"
                : "BrushFieldRecommended");
        }
        else
        {
            // ClearValue returns the box to its style's background instead of pinning a colour.
            box.ClearValue(Control.BackgroundProperty);
        }
    }

    /// <summary>Blocks OK while a required field is empty: names it, selects its tabs, moves focus,
    /// and returns false. Walks up the logical tree, selecting every enclosing TabItem.</summary>
    public static bool CheckRequired(Window owner, DependencyObject root)
    {
        // Only the first empty required box in logical-tree order is reported; any others surface
        // on later OK presses.
        TextBox? empty = Descendants<TextBox>(root)
            .FirstOrDefault(b => (FieldNeed)b.GetValue(NeedProperty) == FieldNeed.Required && string.IsNullOrWhiteSpace(b.Text));
        if (empty is null)
        {
            return true;
        }

        // This selects every enclosing TabItem, not just the nearest, so nested tab controls all
        // bring the field into view.
        for (DependencyObject? current = empty;
             current is not null;
             current = LogicalTreeHelper.GetParent(current))
        {
            if (current is TabItem tab)
                tab.IsSelected = true;
        }

        // The label was stored by Apply from FieldRules.Label.
        string label = (string)empty.GetValue(LabelProperty);
        MessageBox.Show(
            owner,
            $"Please enter a {label}.",
            $"Missing {label}",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Focus is deferred to Input priority so it runs after the modal message box returns and
        // the tab switch has taken effect.
        empty.Dispatcher.InvokeAsync(() => empty.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return false;
    }

    /// <summary>Inserts the legend to the left of the window's OK button. Call once per dialog.</summary>
    public static void AddLegend(Window window)
    {
        // A button is matched only when its Content is exactly the string "OK"; with no match, or
        // with a parent that is not a Panel, no legend is added.
        Button? ok = Descendants<Button>(window)
            .FirstOrDefault(b => b.Content as string == "OK");
        if (ok?.Parent is not Panel panel)
        {
            return;
        }
        // Index 0 puts the legend before the existing buttons. Calling this again adds a second
        // legend.
        panel.Children.Insert(0, Legend());
    }

    /// <summary>Walks the logical descendants of <paramref name="root"/>, so it works before the
    /// window is shown and reaches the content of tabs that are not selected.</summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        // Depth-first: each child is yielded before its own descendants. Logical children that
        // are not elements (such as a button's string content) are skipped.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T match)
            {
                yield return match;
            }
            foreach (T nested in Descendants<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>Builds the two-swatch legend; the swatches reference the field-tint brushes, so
    /// they follow the theme.</summary>
    private static FrameworkElement Legend()
    {
        StackPanel panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        panel.Children.Add(Swatch("BrushFieldRequired", "Required"));
        panel.Children.Add(Swatch("BrushFieldRecommended", "Should be filled in"));
        return panel;
    }

    /// <summary>Builds one legend entry: a bordered swatch plus a muted themed label.</summary>
    private static FrameworkElement Swatch(string brushKey, string text)
    {
        StackPanel row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Border swatch = new Border
        {
            Width = 14,
            Height = 14,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch.SetResourceReference(Border.BackgroundProperty, brushKey);
        swatch.SetResourceReference(Border.BorderBrushProperty, "BrushControlBorder");
        TextBlock label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextMuted");
        row.Children.Add(swatch);
        row.Children.Add(label);
        return row;
    }
}
