/*
 * Unit tests of DiffSource.Build, DiffLoader.LoadAsync and DiffDocumentBuilder.Build, run on
 * hand-made editor and apply_patch calls and SessionFile values for "a.txt". DiffSource works back
 * from the file on disk: it takes later calls back to get After and the turn's own calls back to
 * get Before. Where that cannot be done, it falls back to each call's own text.
 */
using System.Text.Json;
using Orchestratus.Core.Diff;
using Xunit;

namespace Orchestratus.Tests;

public class DiffTests
{
    /// <summary>
    /// Input is any anonymous object or string serialized to a JsonElement, matching how the calls
    /// arrive from the bridge.
    /// </summary>
    static ToolCall Call(string id, object input, string tool = "editor") =>
        new() { CallId = id, Tool = tool, Path = "a.txt", Input = JsonSerializer.SerializeToElement(input) };

    static ToolCall Replace(string id, string oldStr, string newStr) => Call(id, new { path = "a.txt", old_str = oldStr, new_str = newStr });

    static SessionFile File(string text) => new() { Path = "a.txt", Text = text, Exists = true };

    [Fact]
    public void Source_takes_later_calls_back_for_after_and_the_turn_back_for_before()
    {
        // The second call spells its keys oldStr and newStr, so both spellings are taken back.
        var calls = new[] { Replace("1", "one", "ONE"), Call("2", new { path = "a.txt", oldStr = "two", newStr = "TWO" }) };
        var later = new[] { Replace("3", "three", "THREE") };

        // Taking back the later call 3 turns THREE into three, giving After. Taking back calls 2
        // and 1 then gives Before, with \r\n ending up as \n in both.
        var content = Assert.Single(DiffSource.Build("a.txt", calls, later, File("ONE\r\nTWO\r\nTHREE\r\n")));

        Assert.Equal("one\ntwo\nthree\n", content.Before);
        Assert.Equal("ONE\nTWO\nthree\n", content.After);
        Assert.True(content.WholeFile);
        Assert.False(content.IsPatch);
    }

    [Fact]
    public void Source_gives_an_empty_before_for_a_file_the_turn_wrote_whole()
    {
        // A file_text call writes the whole file, so nothing before it can be recovered and Before
        // is empty.
        var calls = new[] { Call("1", new { path = "a.txt", file_text = "x\ny\n" }), Replace("2", "y", "z") };

        var content = Assert.Single(DiffSource.Build("a.txt", calls, [], File("x\nz\n")));

        Assert.Equal("", content.Before);
        Assert.Equal("x\nz\n", content.After);
    }

    [Fact]
    public void Source_falls_back_to_each_calls_own_text_when_the_file_does_not_match()
    {
        var calls = new[] { Replace("1", "one", "ONE"), Call("2", new { path = "a.txt", file_text = "all" }) };

        // The file holds no "ONE", so no call can be placed. Each content is that call's own old
        // and new text, with WholeFile false.
        var contents = DiffSource.Build("a.txt", [calls[0]], [calls[1]], File("something else")).ToList();
        Assert.Equal(("one", "ONE", false), (contents[0].Before, contents[0].After, contents[0].WholeFile));

        contents = DiffSource.Build("a.txt", calls, [], File("something else")).ToList();
        Assert.Equal(2, contents.Count);
        // A file_text call that falls back shows an empty Before and its written text as After.
        Assert.Equal(("", "all"), (contents[1].Before, contents[1].After));
    }

    [Fact]
    public void Source_takes_an_edit_back_only_where_its_old_text_would_stand_once()
    {
        // "b" stands at 0 and 3; only at 3 does putting "ab" back leave a single "ab".
        var content = Assert.Single(DiffSource.Build("a.txt", [Replace("1", "ab", "b")], [], File("b ab")));
        // Putting "ab" back at index 3 of "b ab" gives "b aab", which holds "ab" once.
        Assert.Equal(("b aab", "b ab", true), (content.Before, content.After, content.WholeFile));

        // Both places fit: the edit cannot be placed, and the call shows its own text.
        content = Assert.Single(DiffSource.Build("a.txt", [Replace("1", "b = 1", "b = 2")], [], File("b = 2\nx\nb = 2\n")));
        Assert.Equal(("b = 1", "b = 2", false), (content.Before, content.After, content.WholeFile));
    }

    [Fact]
    public void Source_cuts_an_apply_patch_down_to_the_sections_of_the_path()
    {
        // The patch has two sections. Only the Update section for src/a.txt matches the path,
        // which ends in src/a.txt, and it is kept without the Begin and End lines or the Add
        // section.
        const string patch = "*** Begin Patch\n*** Update File: src/a.txt\n@@\n-old\n+new\n*** Add File: b.txt\n+b\n*** End Patch\n";
        // The second call's Input is a bare JSON string, not an object with an input field.
        var calls = new[] { Call("1", new { input = patch }, "apply_patch"), Call("2", "*** Begin Patch\n*** Delete File: c.txt\n*** End Patch", "apply_patch") };

        var contents = DiffSource.Build("C:/work/src/a.txt", calls, [], SessionFile.Missing).ToList();

        Assert.All(contents, content => Assert.True(content.IsPatch));
        Assert.Equal("*** Update File: src/a.txt\n@@\n-old\n+new", contents[0].Patch);
        // A patch that does not touch the path is shown whole.
        Assert.StartsWith("*** Begin Patch", contents[1].Patch);
    }

    [Fact]
    public async Task Loader_needs_a_call_loader_skips_failing_calls_and_stops_on_cancel()
    {
        var request = new DiffRequest { SessionId = "s", Path = "a.txt", Tool = "editor", CallIds = ["1", "bad", "2"] };
        // A request without a Loader throws before any call is fetched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DiffLoader.LoadAsync(request));

        var loaded = new List<string>();
        request = new DiffRequest
        {
            SessionId = "s", Path = "a.txt", Tool = "editor", CallIds = ["1", "bad", "2"],
            Loader = (_, id, _) => id == "bad" ? throw new IOException("gone") : Task.FromResult(id == "1" ? Replace("1", "a", "b") : Replace("2", "c", "d")),
            FileLoader = (_, path, _) => { loaded.Add(path); return Task.FromResult(File("b d")); },
        };
        var content = Assert.Single(await DiffLoader.LoadAsync(request));
        Assert.Equal(("a c", "b d"), (content.Before, content.After));
        Assert.Equal(["a.txt"], loaded);

        using var cancel = new CancellationTokenSource();
        // The token is already cancelled, so loading stops. ThrowsAnyAsync also accepts
        // TaskCanceledException.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DiffLoader.LoadAsync(request, cancel.Token));
    }

    [Fact]
    public void Builder_counts_changed_lines_and_marks_the_changed_words()
    {
        var document = DiffDocumentBuilder.Build(new DiffContent { Before = "keep\nold value here\ngone\n", After = "keep\nnew value here\n" });

        // "old value here" pairs with "new value here" as one removed and added row, and "gone" is
        // removed with nothing opposite. That gives 1 added and 2 removed lines, from 3 old lines
        // and 2 new.
        Assert.Equal((1, 2, 3, 2), (document.Added, document.Removed, document.OldLines, document.NewLines));
        Assert.True(document.FinalNewline);
        var changed = document.Rows.Single(row => row.Left.Kind == DiffLineKind.Removed && row.Right.Kind == DiffLineKind.Added);
        Assert.Equal([new DiffSegment("old", true), new DiffSegment(" value here", false)], changed.Left.Segments!);
        Assert.Equal(new DiffBlock(0, 3, 0, 3), Assert.Single(changed.Blocks));
        Assert.Equal("new value here", changed.OriginalText);
        Assert.Contains(document.Rows, row => row.Right.Kind == DiffLineKind.Imaginary && row.Right.Number == null);
    }

    [Fact]
    public void Builder_merges_blocks_that_widening_makes_overlap_on_one_side()
    {
        // The lines differ at both ends, "a" at the start and "z" at the end. The one merged
        // block's numbers match the two line lengths, 8 and 6.
        var document = DiffDocumentBuilder.Build("abcdefgz\n", "bcdefg\n");

        var changed = document.Rows.Single(row => row.Left.Kind == DiffLineKind.Removed);
        Assert.Equal([new DiffSegment("abcdefgz", true)], changed.Left.Segments!);
        Assert.Equal(new DiffBlock(0, 8, 0, 6), Assert.Single(changed.Blocks));
    }

    [Fact]
    public void Builder_sorts_patch_lines_by_kind()
    {
        // Lines are sorted by their start: "***" is a header, "@@" a hunk, a space context, "-"
        // removed and "+" added. So this patch counts 2 added, 1 removed and 1 hunk.
        var document = DiffDocumentBuilder.Build(new DiffContent { IsPatch = true, Patch = "*** Update File: a\n@@ x\n ctx\n-old\n+new\n+more\n" });

        Assert.Equal([PatchLineKind.Header, PatchLineKind.Hunk, PatchLineKind.Context, PatchLineKind.Removed, PatchLineKind.Added, PatchLineKind.Added],
            document.PatchLines.Select(line => line.Kind));
        Assert.Equal((2, 1, 1), (document.Added, document.Removed, document.Hunks));
    }
}
