/*
 * Colors markdown in an AvalonEdit editor by setting foreground brushes on spans of each line as
 * the editor renders it. ColorizeLine first checks a per-line fence map that Fences builds over
 * the whole document. It then tries heading, rule, quote, list and table shapes, and finally
 * inline spans. When two Paint calls cover the same range, the later one wins, so the order of
 * calls matters. Brushes are looked up by resource key on the owner element and cached. Refresh
 * must follow a palette change, and Invalidate must follow edits that alter fences.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Orchestratus.Services;

/// <summary>
/// Раскраска markdown в редакторе: построчно, ограды кода размечаются
/// по всему документу и кэшируются до Invalidate.
/// </summary>
public sealed class MarkdownColorizer : DocumentColorizingTransformer
{
    private readonly FrameworkElement _owner;

    // Кисти берутся из ресурсов владельца и кэшируются по ключу.
    private readonly Dictionary<string, Brush> _brushes = new(StringComparer.Ordinal);

    /// <summary>
    /// The owner is the resource scope in which keys such as "MdMarker" and "MdCode" are resolved.
    /// </summary>
    public MarkdownColorizer(FrameworkElement owner) => _owner = owner;

    /// <summary>
    /// Only marks the cache stale; the fence map is rebuilt lazily when the next line is colored.
    /// </summary>
    public void Invalidate() => _fenceValid = false;

    // Сменилась палитра: кисти перечитываются из ресурсов.
    public void Refresh() => _brushes.Clear();

    // ===== Построчная раскраска =============================================

    protected override void ColorizeLine(DocumentLine line)
    {
        var text = CurrentContext.Document.GetText(line);
        // Whitespace-only lines carry no markup, so nothing is painted on them, including blank
        // lines inside a code block.
        if (text.Trim().Length == 0)
            return;

        var start = line.Offset;
        var fences = Fences();
        // The map is indexed by one-based line number. A line past its end, which can happen only
        // while the map is stale, counts as ordinary text.
        var fence = line.LineNumber < fences.Length ? fences[line.LineNumber] : (byte)0;

        // Строка ограды и строки кода внутри блока.
        if (fence == 1) { Paint(start, 0, text.Length, "MdMarker"); return; }
        // Code-block lines return here so that nothing inside a fence is read as a heading, list
        // or emphasis.
        if (fence == 2) { Paint(start, 0, text.Length, "MdCode"); return; }

        // Group 2 is the whitespace after the hashes and stays unpainted. For "## Title" the
        // marker covers 0..2 and the heading text covers 3..8.
        var heading = Heading.Match(text);
        if (heading.Success)
        {
            Paint(start, heading.Groups[1].Index, heading.Groups[1].Length, "MdMarker");
            Paint(start, heading.Groups[3].Index, heading.Groups[3].Length, "MdHeading");
            return;
        }

        // Линейка занимает строку целиком.
        if (Rule.IsMatch(text))
        {
            Paint(start, 0, text.Length, "MdMarker");
            return;
        }

        // Цитата закрашивает все ступени и содержимое; список и выделения
        // внутри цитаты красятся дальше.
        var quote = Quote.Match(text);
        if (quote.Success)
        {
            // For "> - item", group 2 is "> " at index 0 and group 3 is "- item" at index 2.
            Paint(start, quote.Groups[2].Index, quote.Groups[2].Length, "MdMarker");
            Paint(start, quote.Groups[3].Index, quote.Groups[3].Length, "MdQuote");
        }

        // Inside a quote the list marker is looked for after the quote's steps.
        var from = quote.Success ? quote.Groups[3].Index : 0;
        // Match indexes stay relative to the whole line, so in "> - item" the list marker is found
        // and painted at index 2.
        var list = ListMark.Match(text, from, text.Length - from);
        if (list.Success)
            Paint(start, list.Groups[2].Index, list.Groups[2].Length, "MdMarker");

        // Вертикальные черты таблицы красим, не проверяя саму таблицу.
        if (TableLine.IsMatch(text))
            PaintColumns(start, text);

        // Inline spans are painted on every line that reaches this point, including quote, list
        // and table lines.
        Inline(start, text);
    }

    private void PaintColumns(int start, string text)
    {
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '|')
                Paint(start, i, 1, "MdMarker");
    }

    private void Inline(int start, string text)
    {
        // Картинки и ссылки первыми, выделения красятся поверх.
        foreach (Match m in Image.Matches(text))
            PaintLink(start, m);
        // Link also matches the bracketed part of every image and repaints it. The leading "!"
        // keeps the marker color from the image pass.
        foreach (Match m in Link.Matches(text))
            PaintLink(start, m);
        foreach (Match m in WikiLink.Matches(text))
        {
            Paint(start, m.Index, m.Length, "MdMarker");
            Paint(start, m.Groups[1].Index, m.Groups[1].Length, "MdLink");
        }

        // <url> автоссылка.
        foreach (Match m in Url.Matches(text))
        {
            // Only the address inside the angle brackets is painted; the brackets keep their
            // default color.
            Paint(start, m.Groups[1].Index, m.Groups[1].Length, "MdLink");
        }

        // Двойные раньше одинарных.
        foreach (Match m in Bold.Matches(text))
            PaintWrapped(start, m, 2, "MdStrong");
        foreach (Match m in BoldUnder.Matches(text))
            PaintWrapped(start, m, 2, "MdStrong");
        foreach (Match m in Italic.Matches(text))
            PaintWrapped(start, m, 1, "MdEmphasis");
        foreach (Match m in ItalicUnder.Matches(text))
            PaintWrapped(start, m, 1, "MdEmphasis");

        // Зачёркнутое красится как разметка.
        foreach (Match m in Strike.Matches(text))
            Paint(start, m.Index, m.Length, "MdMarker");

        // Код последним: его цвет ложится поверх выделений.
        foreach (Match m in InlineCode.Matches(text))
            Paint(start, m.Index, m.Length, "MdCode");
    }

    private void PaintLink(int start, Match match)
    {
        // Скобки цветом разметки, подпись и адрес своими цветами.
        Paint(start, match.Index, match.Length, "MdMarker");
        Paint(start, match.Groups[1].Index, match.Groups[1].Length, "MdLink");
        Paint(start, match.Groups[2].Index, match.Groups[2].Length, "MdLinkUrl");
    }

    // Марки по краям цветом разметки, содержимое своим цветом.
    private void PaintWrapped(int start, Match match, int width, string key)
    {
        // Example: "**bold**" has length 8 and width 2, so inner is 4. The markers cover 0..2 and
        // 6..8, and the content covers 2..6.
        var inner = match.Length - width * 2;
        if (inner <= 0)
            return;
        Paint(start, match.Index, width, "MdMarker");
        Paint(start, match.Index + width, inner, key);
        Paint(start, match.Index + width + inner, width, "MdMarker");
    }

    // ===== Ограды исходника =================================================

    private byte[] _fence = Array.Empty<byte>();
    private bool _fenceValid;

    // Разметка строк по номеру: 1 — строка ограды, 2 — строка внутри блока кода.
    private byte[] Fences()
    {
        var document = CurrentContext.Document;
        // The cache is also dropped when the line count changes. An edit that adds or removes a
        // fence without changing the line count therefore still needs Invalidate.
        if (_fenceValid && _fence.Length == document.LineCount + 1)
            return _fence;

        // Index 0 is unused so that entries line up with one-based line numbers.
        var result = new byte[document.LineCount + 1];
        bool open = false;
        char mark = '`';
        int width = 0;
        for (int n = 1; n <= document.LineCount; n++)
        {
            var text = document.GetText(document.GetLineByNumber(n));
            var match = Fence.Match(text);
            if (match.Success)
            {
                // Trimming removes up to three leading spaces, leaving only the backtick or tilde
                // run. Its first char and its length describe the fence.
                var run = match.Value.Trim();
                char c = run[0];
                var w = run.Length;
                // Every line that looks like a fence is marked 1, even one that does not close the
                // open block.
                result[n] = 1;
                if (!open)
                {
                    open = true;
                    mark = c;
                    width = w;
                }
                else if (c == mark && w >= width)
                {
                    // A block closes only on the same fence character with a run at least as long
                    // as the opener. After a four-backtick opener, a three-backtick line is marked
                    // as a fence but the block stays open. An unclosed block runs to the end of
                    // the document.
                    open = false;
                }
            }
            else if (open)
            {
                result[n] = 2;
            }
        }

        _fence = result;
        _fenceValid = true;
        return result;
    }

    // ===== Краска ===========================================================

    private void Paint(int lineStart, int from, int length, string key)
    {
        // Empty spans are skipped here, which covers zero-length groups such as an empty link
        // label.
        if (length <= 0)
            return;
        var brush = Brush(key);
        if (brush == null)
            return;

        var begin = lineStart + from;
        // The null-conditional skips elements that have no text run properties.
        ChangeLinePart(begin, begin + length, element => element.TextRunProperties?.SetForegroundBrush(brush));
    }

    private Brush? Brush(string key)
    {
        if (_brushes.TryGetValue(key, out var brush))
            return brush;
        // A missing resource is cached as null, so the lookup is not repeated. Paint then leaves
        // such spans uncolored until Refresh clears the cache.
        brush = _owner.TryFindResource(key) as Brush;
        _brushes[key] = brush!;
        return brush;
    }

    // ===== Разметка =========================================================

    private static readonly Regex Heading = new(@"^(#{1,6})(\s+)(.*)$", RegexOptions.Compiled);
    private static readonly Regex Quote = new(@"^(\s*)((?:>\s*)+)(.*)$", RegexOptions.Compiled);
    private static readonly Regex ListMark = new(@"^(\s*)([-*+]|\d+[.)])(\s+)", RegexOptions.Compiled);
    private static readonly Regex Rule = new(@"^\s{0,3}((\*{3,})|(-{3,})|(_{3,}))\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Only the start of the line is tested, so text after the run, such as a language name, is
    /// allowed.
    /// </summary>
    private static readonly Regex Fence = new(@"^\s{0,3}(`{3,}|~{3,})", RegexOptions.Compiled);
    private static readonly Regex TableLine = new(@"^\s*\|", RegexOptions.Compiled);

    private static readonly Regex InlineCode = new(@"`[^`\r\n]*`", RegexOptions.Compiled);
    private static readonly Regex Image = new(@"!\[([^\]\r\n]*)\]\(([^)\r\n]*)\)", RegexOptions.Compiled);
    private static readonly Regex Link = new(@"\[([^\]\r\n]*)\]\(([^)\r\n]*)\)", RegexOptions.Compiled);
    private static readonly Regex Url = new(@"<((?:https?|ftp)://[^>\s]+)>", RegexOptions.Compiled);
    private static readonly Regex Bold = new(@"\*\*[^*\r\n]+\*\*", RegexOptions.Compiled);
    private static readonly Regex BoldUnder = new(@"__[^_\r\n]+__", RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds keep single-asterisk emphasis from matching inside a double-asterisk pair,
    /// which Bold already paints.
    /// </summary>
    private static readonly Regex Italic = new(@"(?<!\*)\*[^*\r\n]+\*(?!\*)", RegexOptions.Compiled);
    private static readonly Regex ItalicUnder = new(@"(?<!_)_[^_\r\n]+_(?!_)", RegexOptions.Compiled);
    private static readonly Regex Strike = new(@"~~[^~\r\n]+~~", RegexOptions.Compiled);
    private static readonly Regex WikiLink = new(@"\[\[([^\]\r\n]+)\]\]", RegexOptions.Compiled);
}
