/*
 * Turns a width into that width times a factor read from the string parameter with invariant
 * culture. A missing or unparseable parameter gives a factor of 1.
 */
using System.Globalization;
using System.Windows.Data;

namespace Orchestratus.Converters;

/// <summary>Ширина, умноженная на долю из параметра, но не меньше 80; без ширины — без ограничения.</summary>
public sealed class RatioConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var width = value is double d ? d : 0d;
        var factor = parameter is string s && double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var f) ? f : 1d;
        // Example: width 500 with "0.3" gives 150, and width 200 gives 60, which is raised to 80.
        // A non-double or non-positive width gives infinity.
        return width <= 0 ? double.PositiveInfinity : Math.Max(80, width * factor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
