using System.Globalization;
using System.Windows.Data;

namespace FenteZo.Designer.Converters;

/// <summary>Multiplies a double by the converter parameter.</summary>
public class MultiplyConverter : IValueConverter
{
    /// <summary>Converts the value by multiplying it with the parameter.</summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // The parameter is parsed with the current thread culture, not the converter's culture
        // argument. Example: 10 with "1.5" gives 15.
        if (value is double d && p is string s && double.TryParse(s, out double factor))
        {
            return d * factor;
        }
        // Non-double values and unparsable parameters pass through unchanged.
        return value;
    }

    /// <summary>Not supported.</summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
