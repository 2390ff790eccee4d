// Stand-in for AvalonEdit's TextEditor (the AvalonEdit package is not served here): a plain
// TextBox that edits the text, keeps its TextDocument in step, wraps words on request, and runs its
// line transformers over the visible lines, drawing the text in the colours they set.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : TextBox
{
    private ColorLayer? _layer;
    // The text's own brush while the colour layer draws the text.
    private Brush? _ink;

    public TextEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        FontFamily = new FontFamily("Consolas");
        TextArea = new TextArea(this);
        TextChanged += (_, _) =>
        {
            if (Document.Text != Text) Document.Text = Text;
            TextArea.TextView.Redraw();
        };
        Document.TextChanged += (_, _) => { if (Text != Document.Text) Text = Document.Text; };
        // The adorner layer does not follow the editor's visibility, so the layer redraws, empty
        // while the editor (or a panel or tab around it) is hidden.
        IsVisibleChanged += (_, _) => _layer?.InvalidateVisual();
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => TextArea.TextView.Redraw()));
        Loaded += (_, _) =>
        {
            if (_layer != null || AdornerLayer.GetAdornerLayer(this) is not { } adorners) return;
            adorners.Add(_layer = new ColorLayer(this));
            TextArea.TextView.Redraw();
        };
    }

    public TextDocument Document { get; } = new();

    public TextArea TextArea { get; }

    public bool WordWrap
    {
        get => TextWrapping == TextWrapping.Wrap;
        set => TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    internal void Repaint()
    {
        // With transformers the layer draws all the text, so the box's own glyphs are hidden and
        // only its caret and selection remain. The text's brush is taken once the editor is in a
        // window and its resources have resolved.
        if (!IsLoaded) return;
        bool colored = TextArea.TextView.LineTransformers.Count > 0;
        if (colored && _ink == null)
        {
            CaretBrush = _ink = Foreground;
            Foreground = Brushes.Transparent;
        }
        else if (!colored && _ink != null)
        {
            Foreground = _ink;
            CaretBrush = null;
            _ink = null;
        }
        _layer?.InvalidateVisual();
    }

    private sealed class ColorLayer : Adorner, ITextRunConstructionContext
    {
        private readonly TextEditor _editor;

        public ColorLayer(TextEditor editor) : base(editor)
        {
            _editor = editor;
            IsHitTestVisible = false;
        }

        public TextDocument Document => _editor.Document;

        protected override void OnRender(DrawingContext drawing)
        {
            var transformers = _editor.TextArea.TextView.LineTransformers;
            if (!_editor.IsVisible || transformers.Count == 0 || _editor.Template?.FindName("PART_ContentHost", _editor) is not ScrollViewer viewer)
                return;
            var origin = viewer.TranslatePoint(new Point(0, 0), _editor);
            drawing.PushClip(new RectangleGeometry(new Rect(origin, new Size(viewer.ViewportWidth, viewer.ViewportHeight))));
            var typeface = new Typeface(_editor.FontFamily, _editor.FontStyle, _editor.FontWeight, _editor.FontStretch);
            var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var text = _editor.Text;
            var runs = new Dictionary<int, IList<VisualLineElement>>();
            int first = _editor.GetFirstVisibleLineIndex(), last = _editor.GetLastVisibleLineIndex();
            for (int visual = Math.Max(0, first); visual <= last && visual >= 0; visual++)
            {
                int start = _editor.GetCharacterIndexFromLineIndex(visual);
                int end = start + _editor.GetLineLength(visual);
                var line = Document.GetLineByOffset(start);
                if (!runs.TryGetValue(line.LineNumber, out var elements))
                {
                    elements = new List<VisualLineElement> { new(line.Offset, line.Length) };
                    foreach (var transformer in transformers) transformer.Transform(this, line, elements);
                    runs[line.LineNumber] = elements;
                }
                foreach (var element in elements)
                {
                    // Tabs and line breaks are not drawn; each piece between them starts at its
                    // own character's place in the box.
                    int from = Math.Max(start, element.Offset), to = Math.Min(end, element.Offset + element.Length);
                    while (from < to)
                    {
                        while (from < to && text[from] is '\t' or '\r' or '\n') from++;
                        int stop = from;
                        while (stop < to && text[stop] is not ('\t' or '\r' or '\n')) stop++;
                        if (stop > from)
                        {
                            var brush = element.TextRunProperties.ForegroundBrush ?? _editor._ink ?? Brushes.Black;
                            var glyphs = new FormattedText(text[from..stop], CultureInfo.CurrentUICulture, _editor.FlowDirection,
                                typeface, _editor.FontSize, brush, dip);
                            drawing.DrawText(glyphs, _editor.GetRectFromCharacterIndex(from).TopLeft);
                        }
                        from = stop;
                    }
                }
            }
            drawing.Pop();
        }

    }
}

public sealed class TextArea
{
    internal TextArea(TextEditor editor) => TextView = new TextView(editor);

    public TextView TextView { get; }
}

public sealed class TextView
{
    private readonly TextEditor _editor;

    internal TextView(TextEditor editor)
    {
        _editor = editor;
        LineTransformers.CollectionChanged += (_, _) => Redraw();
    }

    public ObservableCollection<IVisualLineTransformer> LineTransformers { get; } = new();

    public void Redraw() => _editor.Repaint();
}
