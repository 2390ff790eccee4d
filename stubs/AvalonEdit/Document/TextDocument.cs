// Stand-in for AvalonEdit's document model (the AvalonEdit package is not served here): the text,
// its lines by number, and the text of a segment. Only what the program calls.
namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }
    int Length { get; }
}

/// <summary>One line of a <see cref="TextDocument"/>, without its line break.</summary>
public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
    }

    /// <summary>1-based.</summary>
    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
}

public sealed class TextDocument
{
    private string _text = "";
    private List<DocumentLine>? _lines;

    public TextDocument() { }

    public TextDocument(string text) => _text = text ?? "";

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _lines = null;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? TextChanged;

    public int LineCount => Lines().Count;

    /// <summary>1-based, as AvalonEdit numbers lines.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        var lines = Lines();
        if (number < 1 || number > lines.Count)
            throw new ArgumentOutOfRangeException(nameof(number));
        return lines[number - 1];
    }

    /// <summary>The line that holds the offset; an offset on a line break belongs to the line it ends.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        var lines = Lines();
        int low = 0, high = lines.Count - 1;
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (lines[middle].Offset <= offset) low = middle; else high = middle - 1;
        }
        return lines[low];
    }

    public string GetText(ISegment segment) => _text.Substring(segment.Offset, segment.Length);

    // "\r\n", "\n" and "\r" each end a line; an empty document, or one ending in a break, has an
    // empty last line.
    private List<DocumentLine> Lines()
    {
        if (_lines != null)
            return _lines;
        var lines = new List<DocumentLine>();
        int start = 0;
        for (int i = 0; i < _text.Length; i++)
        {
            if (_text[i] != '\r' && _text[i] != '\n')
                continue;
            lines.Add(new DocumentLine(lines.Count + 1, start, i - start));
            if (_text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
                i++;
            start = i + 1;
        }
        lines.Add(new DocumentLine(lines.Count + 1, start, _text.Length - start));
        return _lines = lines;
    }
}
