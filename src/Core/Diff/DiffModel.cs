namespace Orchestratus.Core.Diff;

/// <summary>Одна пара для окна сравнения: было и стало, или текст патча.</summary>
public sealed class DiffContent
{
    public string Path { get; init; } = "";
    public bool IsPatch { get; init; }
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    /// <summary>Задан всегда, когда IsPatch.</summary>
    public string? Patch { get; init; }
    /// <summary>After — весь файл, а не кусок одного вызова: только такое можно сохранить.</summary>
    public bool WholeFile { get; init; }
}

public enum DiffLineKind { Unchanged, Added, Removed, Imaginary }

public enum PatchLineKind { Context, Header, Hunk, Added, Removed }

public sealed record DiffSegment(string Text, bool Changed);

/// <summary>Изменённый кусок строки: его место слева и справа, в символах.</summary>
public sealed record DiffBlock(int LeftStart, int LeftCount, int RightStart, int RightCount);

public sealed class PatchLine
{
    public string Text { get; init; } = "";
    public PatchLineKind Kind { get; init; }
}

public sealed class DiffSide
{
    /// <summary>null на строке-заполнителе.</summary>
    public int? Number { get; init; }
    public string Text { get; set; } = "";
    public DiffLineKind Kind { get; set; }
    public IReadOnlyList<DiffSegment>? Segments { get; set; }
}

public sealed class DiffRow
{
    public DiffSide Left { get; init; } = new();
    /// <summary>Правая сторона правится вручную в окне сравнения.</summary>
    public DiffSide Right { get; set; } = new();
    public double NumberWidth { get; init; }
    public IReadOnlyList<DiffBlock> Blocks { get; init; } = [];
    // Правая сторона, как её построило сравнение: к ней возвращает сброс ручных правок.
    public string OriginalText { get; init; } = "";
    public DiffLineKind OriginalKind { get; init; }
    public IReadOnlyList<DiffSegment>? OriginalSegments { get; init; }
}

public sealed class DiffDocument
{
    public bool IsPatch { get; init; }
    public IReadOnlyList<PatchLine> PatchLines { get; init; } = [];
    public IReadOnlyList<DiffRow> Rows { get; init; } = [];
    public int Added { get; init; }
    public int Removed { get; init; }
    public int Hunks { get; init; }
    public int OldLines { get; init; }
    public int NewLines { get; init; }
    public bool IntraLine { get; init; }
    public double NumberWidth { get; init; }
    /// <summary>Новый текст кончался переводом строки: сохранение его сохраняет.</summary>
    public bool FinalNewline { get; init; }
}

public static class TextLines
{
    public static string ToLf(string text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    public static string TrimFinalNewline(string text) =>
        text.EndsWith('\n') ? text[..^1] : text;

    /// <summary>Строки текста; конечный перевод строки пустой строки не добавляет.</summary>
    public static string[] Split(string text)
    {
        var lf = TrimFinalNewline(ToLf(text));
        return lf.Length == 0 ? [] : lf.Split('\n');
    }
}
