// Stand-in for AvalonEdit's line colouring (the AvalonEdit package is not served here): a
// transformer is run over one line at a time and changes the foreground of parts of it. Only
// what the program and the stand-in TextEditor call.
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
}

public sealed class VisualLineElementTextRunProperties
{
    public Brush? ForegroundBrush { get; private set; }

    public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;

    internal VisualLineElementTextRunProperties Clone() => new() { ForegroundBrush = ForegroundBrush };
}

/// <summary>A run of a line's text, by document offset, with its own colours.</summary>
public sealed class VisualLineElement
{
    public VisualLineElement(int offset, int length)
    {
        Offset = offset;
        Length = length;
    }

    public int Offset { get; }
    public int Length { get; }
    public VisualLineElementTextRunProperties TextRunProperties { get; private init; } = new();

    internal VisualLineElement Slice(int offset, int length) =>
        new(offset, length) { TextRunProperties = TextRunProperties.Clone() };
}

public interface IVisualLineTransformer
{
    /// <summary>Changes <paramref name="elements"/>, the runs of <paramref name="line"/>, in place.</summary>
    void Transform(ITextRunConstructionContext context, DocumentLine line, IList<VisualLineElement> elements);
}

public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private IList<VisualLineElement>? _elements;

    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    public void Transform(ITextRunConstructionContext context, DocumentLine line, IList<VisualLineElement> elements)
    {
        CurrentContext = context;
        _elements = elements;
        try
        {
            ColorizeLine(line);
        }
        finally
        {
            _elements = null;
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the part of the current line between the two document
    /// offsets, splitting runs at those offsets first.
    /// </summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        var elements = _elements ?? throw new InvalidOperationException("ChangeLinePart outside ColorizeLine");
        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            int end = element.Offset + element.Length;
            if (end <= startOffset || element.Offset >= endOffset)
                continue;
            if (element.Offset < startOffset)
            {
                elements[i] = element.Slice(element.Offset, startOffset - element.Offset);
                elements.Insert(i + 1, element = element.Slice(startOffset, end - startOffset));
                continue;
            }
            if (end > endOffset)
            {
                elements[i] = element = element.Slice(element.Offset, endOffset - element.Offset);
                elements.Insert(i + 1, elements[i].Slice(endOffset, end - endOffset));
            }
            action(element);
        }
    }
}
