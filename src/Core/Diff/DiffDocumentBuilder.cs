/*
 * Builds a display model of a diff, either from a raw patch or from a pair of texts. Patch text is
 * split into lines, each line is classified by its prefix, and added, removed and hunk lines are
 * counted. A text pair goes through DiffPlex's side-by-side builder and becomes aligned rows with
 * left and right kinds, counts and a gutter width. For a row whose old line was replaced, a
 * character diff is widened to short-word edges, nearby changes are merged into blocks, and both
 * lines are cut into changed and unchanged segments; limits on line count and line length keep
 * that character comparison bounded.
 */
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using PlexChangeType = DiffPlex.DiffBuilder.Model.ChangeType;

namespace Orchestratus.Core.Diff;

/// <summary>Строит неизменяемую модель отображения для текста или патча.</summary>
public static class DiffDocumentBuilder
{
    /// <summary>Верхняя граница числа строк: выше неё внутристрочная разбивка не строится.</summary>
    public const int IntraLineLimit = 20000;

    /// <summary>Граница длины отдельной пары строк: посимвольное сравнение квадратично.</summary>
    private const int IntraLineColumnLimit = 4000;

    /// <summary>Изменения через такой зазор стоят подсветкой одним сплошным куском.</summary>
    private const int CloseGapChars = 5;

    /// <summary>Коротким словом считается запись до десяти букв: такие границы размывают сегмент.</summary>
    private const int ShortWordChars = 10;

    /// <summary>Строит модель, подбирая внутристрочное выделение по размеру содержимого.</summary>
    public static DiffDocument Build(DiffContent content)
    {
        if (!content.IsPatch)
        {
            return BuildRows(content.Before, content.After);
        }

        return BuildPatch(content);
    }

    /// <summary>Строит построчную модель для пары текстов.</summary>
    public static DiffDocument Build(string before, string after) => BuildRows(before, after);

    private static DiffDocument BuildPatch(DiffContent content)
    {
        // Patch is dereferenced with the null-forgiving operator, so it must be set whenever
        // IsPatch is true. Patch documents get no rows and no intra-line data, only classified
        // lines and counts.
        var lines = TextLines.Split(content.Patch!);
        var patchLines = new List<PatchLine>(lines.Length);
        var added = 0;
        var removed = 0;
        var hunks = 0;

        foreach (var line in lines)
        {
            var kind = PatchKind(line);
            if (kind == PatchLineKind.Added)
            {
                added++;
            }
            else if (kind == PatchLineKind.Removed)
            {
                removed++;
            }
            else if (kind == PatchLineKind.Hunk)
            {
                hunks++;
            }

            patchLines.Add(new PatchLine { Text = line, Kind = kind });
        }

        return new DiffDocument
        {
            IsPatch = true,
            PatchLines = patchLines,
            Added = added,
            Removed = removed,
            IntraLine = false,
            Hunks = hunks
        };
    }

    /// <summary>
    /// Only a line starting with "*** " is a header. Any other line is judged by its first
    /// character, so a line such as "--- a/x" is classified and counted as Removed.
    /// </summary>
    private static PatchLineKind PatchKind(string line)
    {
        if (line.StartsWith("*** ", StringComparison.Ordinal))
        {
            return PatchLineKind.Header;
        }

        if (line.StartsWith("@@", StringComparison.Ordinal))
        {
            return PatchLineKind.Hunk;
        }

        if (line.StartsWith('+'))
        {
            return PatchLineKind.Added;
        }

        if (line.StartsWith('-'))
        {
            return PatchLineKind.Removed;
        }

        return PatchLineKind.Context;
    }

    private static DiffDocument BuildRows(string before, string after)
    {
        // Both texts lose one trailing newline so it does not show up as an extra empty row.
        // FinalNewline is taken from the after text only, before it is trimmed.
        var oldText = TextLines.TrimFinalNewline(TextLines.ToLf(before));
        var newText = TextLines.ToLf(after);
        var finalNewline = newText.EndsWith('\n');
        newText = TextLines.TrimFinalNewline(newText);
        var oldLines = CountLines(oldText);
        var newLines = CountLines(newText);
        // This is decided once for the whole document: if either side has more than 20000 lines,
        // no row gets segments.
        var intraLine = Math.Max(oldLines, newLines) <= IntraLineLimit;

        // The two false arguments mean whitespace and case are not ignored, so any difference in
        // either marks a line as changed.
        var side = SideBySideDiffBuilder.Diff(oldText, newText, false, false);
        var oldPieces = side.OldText.Lines;
        var newPieces = side.NewText.Lines;
        // The builder pads both panes with imaginary lines to the same length; taking the minimum
        // keeps the index valid on both lists anyway.
        var count = Math.Min(oldPieces.Count, newPieces.Count);
        var rows = new List<DiffRow>(count);
        var added = 0;
        var removed = 0;
        var numberWidth = NumberWidth(oldLines, newLines);

        for (var index = 0; index < count; index++)
        {
            var oldLine = oldPieces[index];
            var newLine = newPieces[index];
            var (leftKind, rightKind) = Kinds(oldLine, newLine);
            if (leftKind == DiffLineKind.Removed)
            {
                removed++;
            }

            if (rightKind == DiffLineKind.Added)
            {
                added++;
            }

            IReadOnlyList<DiffSegment>? leftSegments = null;
            IReadOnlyList<DiffSegment>? rightSegments = null;
            IReadOnlyList<DiffBlock>? blocks = null;
            // Segments are built only for a real old line paired with a real new line, never for a
            // line facing padding. Both texts must also fit the 4000-character limit, because the
            // character diff grows quadratically.
            if (intraLine && leftKind == DiffLineKind.Removed && rightKind == DiffLineKind.Added)
            {
                var oldColumns = oldLine.Text ?? "";
                var newColumns = newLine.Text ?? "";
                if (oldColumns.Length <= IntraLineColumnLimit && newColumns.Length <= IntraLineColumnLimit)
                {
                    (leftSegments, rightSegments, blocks) = Inline(oldColumns, newColumns);
                }
            }

            // The Original fields repeat the right side as it was built here, so the row keeps a
            // copy of its new-side text, kind and segments.
            rows.Add(new DiffRow
            {
                Left = new DiffSide
                {
                    Number = oldLine.Position,
                    Text = oldLine.Text ?? "",
                    Kind = leftKind,
                    Segments = leftSegments
                },
                Right = new DiffSide
                {
                    Number = newLine.Position,
                    Text = newLine.Text ?? "",
                    Kind = rightKind,
                    Segments = rightSegments
                },
                NumberWidth = numberWidth,
                Blocks = blocks ?? [],
                OriginalText = newLine.Text ?? "",
                OriginalKind = rightKind,
                OriginalSegments = rightSegments
            });
        }

        return new DiffDocument
        {
            Rows = rows,
            Added = added,
            Removed = removed,
            OldLines = oldLines,
            NewLines = newLines,
            IntraLine = intraLine,
            NumberWidth = numberWidth,
            FinalNewline = finalNewline
        };
    }

    /// <summary>
    /// The gutter is 16 plus 7 per digit of the larger line count, clamped to 48..120. For example,
    /// 999 lines gives 16+21=37, which is raised to 48, and 12345 lines gives 51.
    /// </summary>
    private static double NumberWidth(int oldCount, int newCount)
    {
        var digits = Math.Max(oldCount, newCount).ToString().Length;
        return Math.Clamp(16 + digits * 7, 48, 120);
    }

    /// <summary>
    /// An empty text counts as zero lines; otherwise the count is separators plus one, so "a\nb"
    /// counts as 2.
    /// </summary>
    private static int CountLines(string text)
        => text.Length == 0 ? 0 : text.Split('\n').Length;

    /// <summary>
    /// An imaginary piece is padding opposite a line that exists on only one side. Two real pieces
    /// count as unchanged only if neither is Deleted, Inserted or Modified and their texts match
    /// ordinally; otherwise the pair is shown as removed on the left and added on the right.
    /// </summary>
    private static (DiffLineKind Left, DiffLineKind Right) Kinds(DiffPiece oldLine, DiffPiece newLine)
    {
        if (oldLine.Type == PlexChangeType.Imaginary && newLine.Type == PlexChangeType.Imaginary)
        {
            return (DiffLineKind.Imaginary, DiffLineKind.Imaginary);
        }

        if (oldLine.Type == PlexChangeType.Imaginary)
        {
            return (DiffLineKind.Imaginary, DiffLineKind.Added);
        }

        if (newLine.Type == PlexChangeType.Imaginary)
        {
            return (DiffLineKind.Removed, DiffLineKind.Imaginary);
        }

        var changed = oldLine.Type is PlexChangeType.Deleted or PlexChangeType.Inserted or PlexChangeType.Modified
                      || newLine.Type is PlexChangeType.Deleted or PlexChangeType.Inserted or PlexChangeType.Modified;
        var unchanged = !changed && string.Equals(oldLine.Text, newLine.Text, StringComparison.Ordinal);
        return unchanged
            ? (DiffLineKind.Unchanged, DiffLineKind.Unchanged)
            : (DiffLineKind.Removed, DiffLineKind.Added);
    }

    private static (IReadOnlyList<DiffSegment> OldSegments, IReadOnlyList<DiffSegment> NewSegments, IReadOnlyList<DiffBlock> Blocks) Inline(
        string oldLine, string newLine)
    {
        var characterDiff = Differ.Instance.CreateCharacterDiffs(oldLine, newLine, false);
        var blocks = new List<ChangeBlock>();
        foreach (var block in characterDiff.DiffBlocks)
        {
            // Blocks that neither delete nor insert anything carry nothing to highlight.
            if (block.DeleteCountA <= 0 && block.InsertCountB <= 0)
            {
                continue;
            }

            var left = ExpandToWord(oldLine, block.DeleteStartA, block.DeleteCountA);
            var right = ExpandToWord(newLine, block.InsertStartB, block.InsertCountB);
            var change = new ChangeBlock(left.Start, left.Length, right.Start, right.Length);
            // Blocks arrive in ascending order, so only the last kept block can touch the new one.
            // For example, a previous left span 3..5 followed by a block starting at 8 has a gap
            // of 3; it merges if the right gap is also at most 5.
            if (blocks.Count > 0 && Linkable(blocks[^1], change))
            {
                blocks[^1] = blocks[^1].Union(change);
            }
            else
            {
                blocks.Add(change);
            }
        }

        // A second pass walks the merged blocks in order. The text before each block becomes an
        // unchanged segment and the block itself a changed one; the two positions track where each
        // line has been consumed up to.
        var oldSegments = new List<DiffSegment>();
        var newSegments = new List<DiffSegment>();
        var oldPosition = 0;
        var newPosition = 0;
        foreach (var change in blocks)
        {
            if (change.LeftStart > oldPosition)
            {
                Add(oldSegments, Slice(oldLine, oldPosition, change.LeftStart), false);
            }

            if (change.RightStart > newPosition)
            {
                Add(newSegments, Slice(newLine, newPosition, change.RightStart), false);
            }

            // A block that only inserts has a zero left count, so its empty slice is dropped by
            // Add and the old line gets no changed piece there.
            Add(oldSegments, Slice(oldLine, change.LeftStart, change.LeftStart + change.LeftCount), true);
            Add(newSegments, Slice(newLine, change.RightStart, change.RightStart + change.RightCount), true);
            oldPosition = change.LeftStart + change.LeftCount;
            newPosition = change.RightStart + change.RightCount;
        }

        // Text after the last block is unchanged tail; with no blocks at all, the whole line
        // becomes one unchanged segment.
        if (oldPosition < oldLine.Length)
        {
            Add(oldSegments, oldLine[oldPosition..], false);
        }

        if (newPosition < newLine.Length)
        {
            Add(newSegments, newLine[newPosition..], false);
        }

        // The private blocks are copied into the public DiffBlock type with the same offsets.
        var mapped = new List<DiffBlock>(blocks.Count);
        foreach (var block in blocks)
        {
            mapped.Add(new DiffBlock(block.LeftStart, block.LeftCount, block.RightStart, block.RightCount));
        }

        return (oldSegments, newSegments, mapped);
    }

    private readonly record struct ChangeBlock(int LeftStart, int LeftCount, int RightStart, int RightCount)
    {
        /// <summary>
        /// Union returns the smallest span covering both blocks on each side. For example,
        /// (2,3,4,1) joined with (7,2,5,4) spans left 2..9 and right 4..9, giving (2,7,4,5).
        /// </summary>
        public ChangeBlock Union(ChangeBlock next)
        {
            var leftStart = Math.Min(LeftStart, next.LeftStart);
            var leftEnd = Math.Max(LeftStart + LeftCount, next.LeftStart + next.LeftCount);
            var rightStart = Math.Min(RightStart, next.RightStart);
            var rightEnd = Math.Max(RightStart + RightCount, next.RightStart + next.RightCount);
            return new ChangeBlock(leftStart, leftEnd - leftStart, rightStart, rightEnd - rightStart);
        }
    }

    private static bool Linkable(ChangeBlock previous, ChangeBlock next)
    {
        // Widening can make blocks touch or overlap, which gives a zero or negative gap on either
        // side. Such blocks merge, and so do blocks with gaps up to CloseGapChars on both sides.
        var leftGap = next.LeftStart - (previous.LeftStart + previous.LeftCount);
        var rightGap = next.RightStart - (previous.RightStart + previous.RightCount);
        // Gaps 3 and 6 do not merge, since the right side is too far apart. A left gap of -1
        // merges even when the right gap is 10.
        return Math.Min(leftGap, rightGap) <= 0 || leftGap <= CloseGapChars && rightGap <= CloseGapChars;
    }

    /// <summary>
    /// The change is first clamped into the line. Each edge that splits a word is then moved to
    /// that word's boundary, but only if the whole word has at most ten characters. In "foo bar", a
    /// change covering only the "a" (start 5, length 1) grows to (4,3), the whole "bar"; inside a
    /// 13-character identifier it stays as it is.
    /// </summary>
    private static (int Start, int Length) ExpandToWord(string line, int start, int length)
    {
        var from = Math.Clamp(start, 0, line.Length);
        var to = Math.Clamp(start + length, from, line.Length);
        // An empty change keeps its clamped position with zero length, so a pure insertion point
        // is never widened.
        if (from == to)
        {
            return (from, 0);
        }

        // The start edge splits a word only when the characters on both sides of it are word
        // characters; at a space or at the line edge it stays put.
        if (from > 0 && from < line.Length && IsWordChar(line[from - 1]) && IsWordChar(line[from]))
        {
            var wordStart = from - 1;
            while (wordStart > 0 && IsWordChar(line[wordStart - 1]))
            {
                wordStart--;
            }

            var wordEnd = from;
            while (wordEnd < line.Length && IsWordChar(line[wordEnd]))
            {
                wordEnd++;
            }

            if (wordEnd - wordStart <= ShortWordChars)
            {
                from = wordStart;
            }
        }

        if (to > 0 && to < line.Length && IsWordChar(line[to - 1]) && IsWordChar(line[to]))
        {
            var wordStart = to - 1;
            while (wordStart > 0 && IsWordChar(line[wordStart - 1]))
            {
                wordStart--;
            }

            var wordEnd = to;
            while (wordEnd < line.Length && IsWordChar(line[wordEnd]))
            {
                wordEnd++;
            }

            if (wordEnd - wordStart <= ShortWordChars)
            {
                to = wordEnd;
            }
        }

        return (from, to - from);
    }

    /// <summary>
    /// Word characters are letters, digits and underscore; any other character, such as punctuation
    /// or whitespace, ends a word.
    /// </summary>
    private static bool IsWordChar(char symbol)
        => char.IsLetterOrDigit(symbol) || symbol == '_';

    /// <summary>
    /// Clamping means an out-of-range or reversed pair yields an empty string instead of throwing.
    /// </summary>
    private static string Slice(string text, int start, int end)
    {
        var from = Math.Clamp(start, 0, text.Length);
        var to = Math.Clamp(end, from, text.Length);
        return text[from..to];
    }

    /// <summary>
    /// Empty pieces are dropped, and a piece with the same changed flag as the last one is appended
    /// to it. Adjacent segments therefore always alternate between changed and unchanged.
    /// </summary>
    private static void Add(List<DiffSegment> segments, string text, bool changed)
    {
        if (text.Length == 0)
        {
            return;
        }

        if (segments.Count > 0 && segments[^1].Changed == changed)
        {
            segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            return;
        }

        segments.Add(new DiffSegment(text, changed));
    }
}
