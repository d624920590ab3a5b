using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FenteZo.Designer.Converters;

/// <summary>Maps a location's walkthrough status to a brush from the theme.</summary>
public class LocationPlayStatusConverter : IValueConverter
{
    /// <summary>Converts a status to its themed brush (transparent when the resource is missing).</summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Null, LocationPlayStatus.None and any value that is not a LocationPlayStatus all get the
        // plain location box brush.
        string key = value is ViewModels.LocationPlayStatus s ? s switch
        {
            ViewModels.LocationPlayStatus.Current => "BrushLocationCurrent",
            ViewModels.LocationPlayStatus.Visited => "BrushLocationVisited",
            ViewModels.LocationPlayStatus.Start => "BrushLocationStart",
            _ => "BrushLocationBox"
        } : "BrushLocationBox";
        // TryFindResource returns null when no resource has the key; the transparent brush keeps
        // the binding from ever receiving null.
        return System.Windows.Application.Current?.TryFindResource(key) as Brush
               ?? new SolidColorBrush(System.Windows.Media.Colors.Transparent);
    }

    /// <summary>Not supported.</summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
