using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FenteZo.Designer.Converters;

/// <summary>True → selected brush, false → unselected brush — for location box border fill.
/// Both colours are theme resources (BrushLocationSelected / BrushLocationUnselected),
/// falling back to SelectedBrush / DefaultBrush.</summary>
public class SelectedToBrushConverter : IValueConverter
{
    /// <summary>
    /// These fallbacks apply only when there is no Application or the theme resource is missing or
    /// is not a Brush.
    /// </summary>
    public Brush SelectedBrush { get; set; } = Brushes.Red;
    public Brush DefaultBrush  { get; set; } = Brushes.SteelBlue;

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Resources are looked up on each conversion, so a theme change takes effect when the
        // binding next updates.
        if (value is true)
            return Application.Current?.TryFindResource("BrushLocationSelected") as Brush ?? SelectedBrush;
        return Application.Current?.TryFindResource("BrushLocationUnselected") as Brush ?? DefaultBrush;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>True → 3px border, false → 1px border — for location box border thickness.</summary>
public class SelectedToThicknessConverter : IValueConverter
{
    /// <summary>
    /// Any value other than a boxed true, including null, gets the 1px border.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? new Thickness(3) : new Thickness(1);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Non-null → Visible / null → Collapsed.</summary>
public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value != null ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Null → Visible / non-null → Collapsed.</summary>
public class InverseNullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value == null ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Converts a int ID to a display string like "ID: 5". Prefix is a property.</summary>
public class IntToLabelConverter : IValueConverter
{
    /// <summary>
    /// Formatting uses the current culture, not the culture argument. A null value gives just the
    /// prefix, "ID: ".
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => $"{Prefix}{value}";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    public string Prefix { get; set; } = "ID: ";
}

/// <summary>Double 0–1 → "100%" etc.</summary>
public class ZoomToPercentConverter : IValueConverter
{
    /// <summary>
    /// Truncates rather than rounds, with no cap: 0.999 gives "99%" and 1.5 gives "150%". A
    /// non-double value, including int or null, shows "100%".
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is double d ? $"{(int)(d * 100)}%" : "100%";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Empty string → Collapsed, non-empty → Visible.</summary>
public class EmptyToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Non-string values count as empty, so a bound number or object collapses the element.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
