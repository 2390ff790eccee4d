using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Orchestratus.Views;

/// <summary>
/// Засечки найденного вдоль вертикальной полосы прокрутки: по одной на совпадение, текущее своим
/// цветом. Положения — доли 0..1 всей прокручиваемой высоты.
/// </summary>
public sealed class FindMap : FrameworkElement
{
    private ScrollBar? _bar;
    private IReadOnlyList<double>? _positions;
    private double _current = double.NaN;

    public FindMap() => IsHitTestVisible = false;

    /// <summary>Вертикальная полоса прокрутки из шаблона; null, пока шаблон не применён.</summary>
    public static ScrollBar? BarOf(ScrollViewer? viewer) =>
        viewer?.Template?.FindName("PART_VerticalScrollBar", viewer) as ScrollBar;

    public ScrollBar? Bar
    {
        get => _bar;
        set
        {
            if (_bar != null) _bar.SizeChanged -= Bar_SizeChanged;
            _bar = value;
            if (_bar != null) _bar.SizeChanged += Bar_SizeChanged;
            InvalidateVisual();
        }
    }

    /// <summary>null убирает засечки.</summary>
    public IReadOnlyList<double>? Positions
    {
        get => _positions;
        set { _positions = value; InvalidateVisual(); }
    }

    /// <summary>NaN — текущего нет.</summary>
    public double Current
    {
        get => _current;
        set { _current = value; InvalidateVisual(); }
    }

    private void Bar_SizeChanged(object sender, SizeChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawing)
    {
        if (_positions is not { Count: > 0 } || _bar is not { IsVisible: true } || _bar.Track is not { } track) return;
        // The ticks run along the track, between the arrow buttons, wherever this element stands.
        var top = track.TranslatePoint(new Point(0, 0), this);
        var mark = TryFindResource("FindMark") as Brush ?? Brushes.Orange;
        var current = TryFindResource("FindMarkCurrent") as Brush ?? Brushes.OrangeRed;
        foreach (var position in _positions)
            drawing.DrawRectangle(mark, null, Tick(top, track, position));
        if (!double.IsNaN(_current))
            drawing.DrawRectangle(current, null, Tick(top, track, _current));
    }

    private static Rect Tick(Point top, FrameworkElement track, double position) =>
        new(top.X + 2, top.Y + Math.Clamp(position, 0, 1) * Math.Max(0, track.ActualHeight - 2), Math.Max(2, track.ActualWidth - 4), 2);
}
