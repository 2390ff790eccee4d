/*
 * Converts a width into that width minus the number in the parameter, with a floor of 40.
 */
using System.Globalization;
using System.Windows.Data;

namespace Orchestratus.Views;

/// <summary>Ширина минус число из параметра, не меньше 40; при ширине не больше нуля — бесконечность.</summary>
public sealed class WidthMinusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double width = value is double d ? d : 0;
        double sub = parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        // For example, width 300 with "20" gives 280, and width 50 gives 40. A non-double value
        // counts as 0 and yields infinity. The parameter is parsed with invariant culture, so
        // write "12.5".
        return width <= 0 ? double.PositiveInfinity : Math.Max(40, width - sub);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
