/*
 * Tests the stream view models. BadgeGroup folds tool and thinking events into named badge groups,
 * and StreamBlockBuilder with TurnSummary labels each block by its place in a turn. Also covered
 * are the mark and change notices of StreamBlock, and how DetailLevel keeps a level in range. Tool
 * gives each call a fresh random CallId unless one is passed, so calls stay distinct.
 */
using Orchestratus.Core.Stream;
using Xunit;

namespace Orchestratus.Tests;

public class StreamTests
{
    static StreamEvent Tool(string tool, string path = "", string id = "", long? ms = null, string status = "") =>
        new() { Kind = "tool", Tool = tool, Path = path, CallId = id.Length > 0 ? id : Guid.NewGuid().ToString("N"), DurationMs = ms, Status = status };

    static StreamEvent Message(string kind, string id) => new() { Kind = kind, Id = id, Text = kind + " " + id };

    [Fact]
    public void BadgeGroup_merges_runs_of_one_kind_and_edits_of_one_file()
    {
        // Expected grouping: the first two calls name one file once case and slash style are
        // ignored, b.cs stays separate, read_files and read_file merge, the two thinking events
        // merge, and the failed command stands alone.
        var badges = new[]
        {
            Tool("editor", "src/a.cs", ms: 600), Tool("apply_patch", "SRC\\A.cs", ms: 600), Tool("editor", "src/b.cs"),
            Tool("read_files"), Tool("read_file"),
            new StreamEvent { Kind = "thinking", Id = "t1" }, new StreamEvent { Kind = "thinking", Id = "t2" },
            Tool("run_commands", status: "error"),
        };

        var groups = BadgeGroup.Build(badges);

        Assert.Equal(["a.cs ×2", "editor", "read ×2", "Thinking ×2", "run_commands"], groups.Select(group => group.Name));
        // The file group takes the path of its first call and keeps that event as First.
        Assert.True(groups[0].IsEditor && groups[0].HasPath);
        Assert.Equal("src/a.cs", groups[0].Path);
        Assert.Same(badges[0], groups[0].First);
        // Two calls of 600 ms each give the text " 1s", leading space included.
        Assert.Equal(" 1s", groups[0].DurationText);
        Assert.False(groups[2].HasPath);
        // An error status shows as " fail".
        Assert.Equal(" fail", groups[4].StatusText);
    }

    [Fact]
    public void BadgeGroup_reads_its_mark_from_its_calls()
    {
        var badges = new[] { Tool("read_files"), Tool("read_files") };
        badges[0].IsMarked = true;
        // The group reads marks live from its calls: one marked call makes it partly marked, and
        // marking the second makes it marked without a rebuild.
        var group = Assert.Single(BadgeGroup.Build(badges));
        Assert.True(group.IsPartlyMarked);
        Assert.False(group.IsMarked);
        badges[1].IsMarked = true;
        Assert.True(group.IsMarked);
    }

    [Fact]
    public void Blocks_mark_turn_parts_and_leave_user_blocks_outside()
    {
        var events = new[]
        {
            Message("user", "u1"), Tool("read_files", id: "r1"), Message("assistant", "a1"),
            Message("user", "u2"), Message("assistant", "a2"),
        };

        // The null, zero and out arguments play no part in this check.
        var blocks = StreamBlockBuilder.Build(events, null, 0, 0, out _, out _);

        // User messages stay outside turns (None). The tool call and reply after u1 form First and
        // Last, and the lone reply after u2 is Single.
        Assert.Equal([TurnPart.None, TurnPart.First, TurnPart.Last, TurnPart.None, TurnPart.Single], blocks.Select(block => block.Turn));

        // At level 3 a finished turn shows its badges strip before its last message.
        var merged = TurnSummary.Build(blocks, false, _ => 3);
        // Labels are unchanged, but the first block of the finished turn is now the badges strip.
        Assert.Equal([TurnPart.None, TurnPart.First, TurnPart.Last, TurnPart.None, TurnPart.Single], merged.Select(block => block.Turn));
        Assert.True(merged[1].IsBadges);
    }

    [Fact]
    public void Block_mark_follows_the_delete_mark()
    {
        var block = StreamBlock.OfMessage(Message("assistant", "a"));
        Assert.Equal(DeleteMark.None, block.Mark);
        // Part marks the block partly and All marks it fully.
        block.Mark = DeleteMark.Part;
        Assert.True(block.IsPartlyMarked);
        block.Mark = DeleteMark.All;
        Assert.True(block.IsMarked);
        var changed = new List<string?>();
        block.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Replacing the message must raise PropertyChanged for FullText so bound text refreshes.
        block.Message = Message("assistant", "ab");
        Assert.Contains(nameof(StreamBlock.FullText), changed);
    }

    [Fact]
    public void DetailLevel_stays_within_what_the_panel_offers()
    {
        // Levels below 2 rise to 2, 4 is kept, and 6 drops to 5.
        Assert.Equal(2, DetailLevel.Fit(1));
        Assert.Equal(4, DetailLevel.Fit(4));
        Assert.Equal(5, DetailLevel.Fit(6));
    }
}
