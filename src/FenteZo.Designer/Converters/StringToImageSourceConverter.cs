using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FenteZo.Designer.Converters;

/// <summary>Loads a BitmapImage from an absolute file path (returns null when missing or not absolute).</summary>
public class StringToImageSourceConverter : IValueConverter
{
    /// <summary>Converts a path to a loaded image.</summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not string path || string.IsNullOrEmpty(path))
        {
            return null;
        }
        try
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // A relative path throws here and a missing or unreadable file throws by EndInit; the
            // catch turns either into null.
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Not supported.</summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
