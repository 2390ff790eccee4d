using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Orchestratus.Views;

/// <summary>
/// Масштаб шрифтов панели: каждый размер считается от своего исходного, поэтому повторные вызовы
/// не накапливаются.
/// </summary>
public static class FontZoom
{
    private static readonly DependencyProperty BaseSizeProperty =
        DependencyProperty.RegisterAttached("BaseSize", typeof(double), typeof(FontZoom), new PropertyMetadata(double.NaN));

    public static void Apply(FrameworkElement root, double factor)
    {
        Scale(root, factor);
        Walk(root, factor);
    }

    private static void Walk(DependencyObject parent, double factor)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // An inherited size follows its zoomed parent, and a bound one (the row's status dot on
            // the list's Scale) follows the zoom through its binding; only sizes set on the element
            // itself or by its style are scaled.
            if (child is Control or TextBlock && !BindingOperations.IsDataBound(child, TextElement.FontSizeProperty)
                && (!double.IsNaN((double)child.GetValue(BaseSizeProperty))
                || DependencyPropertyHelper.GetValueSource(child, TextElement.FontSizeProperty).BaseValueSource
                    is not (BaseValueSource.Inherited or BaseValueSource.Default)))
                Scale(child, factor);
            Walk(child, factor);
        }
    }

    private static void Scale(DependencyObject element, double factor)
    {
        var size = (double)element.GetValue(BaseSizeProperty);
        if (double.IsNaN(size)) element.SetValue(BaseSizeProperty, size = (double)element.GetValue(TextElement.FontSizeProperty));
        element.SetValue(TextElement.FontSizeProperty, size * factor);
    }
}
