using System.Globalization;
using System.Windows.Data;

namespace Orchestratus.Views;

/// <summary>
/// Умножает размер из параметра на значение привязки (не больше нуля —
/// берётся 1) и округляет результат до половины.
/// </summary>
public sealed class SizeScaleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-double value, or one that is zero or below, counts as 1.
        var scale = value is double h && h > 0 ? h : 1;
        // The parameter is parsed with the invariant culture. A missing or unparsable parameter
        // gives 0.
        var size = parameter is string p && double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;
        // Example: 13 × 1.1 = 14.3, doubled to 28.6, rounded to 29, halved to 14.5. Exact halves
        // round to even.
        return Math.Round(size * scale * 2) / 2d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
