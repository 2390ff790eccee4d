/*
 * Turns a list of stream events into display blocks. Each run of tool or thinking events becomes
 * one badges block, and every other event becomes its own message block. After building, every
 * block is tagged with its place in its turn. A caller may pass the blocks of an earlier build:
 * when the last user prompt is at the same index, the first reuseCount of those blocks are copied,
 * and only events from that prompt onward are rebuilt.
 */
namespace Orchestratus.Core.Stream;

public static class StreamBlockBuilder
{
    public static List<StreamBlock> Build(
        IReadOnlyList<StreamEvent> events, IReadOnlyList<StreamBlock>? reuseBlocks,
        int reusePrompt, int reuseCount, out int prompt, out int promptBlocks)
    {
        prompt = LastPromptIndex(events);
        promptBlocks = 0;
        var blocks = new List<StreamBlock>(events.Count);
        var badges = new List<StreamEvent>();

        void FlushBadges()
        {
            if (badges.Count == 0) return;
            blocks.Add(StreamBlock.OfBadges(badges.ToList()));
            badges.Clear();
        }

        int index = 0;
        // Reuse needs a prompt index above 0, because LastPromptIndex also returns 0 when there is
        // no user event at all.
        if (reuseBlocks is not null && reusePrompt == prompt && prompt > 0
            && reuseCount > 0 && reuseCount <= reuseBlocks.Count)
        {
            for (int i = 0; i < reuseCount; i++) blocks.Add(reuseBlocks[i]);
            index = prompt;
        }

        for (int i = index; i < events.Count; i++)
        {
            var ev = events[i];
            if (ev.IsTool || ev.IsThinking) { badges.Add(ev); continue; }
            FlushBadges();
            // promptBlocks is the number of blocks that come before the prompt's own block. For
            // example, badges, message, badges and then the prompt gives 3, which a later call can
            // pass back as reuseCount.
            if (i == prompt) promptBlocks = blocks.Count;
            blocks.Add(StreamBlock.OfMessage(ev));
        }
        FlushBadges();
        // Reused blocks are re-marked as well, so their Turn values follow the current list.
        MarkTurns(blocks);
        return blocks;
    }

    private static int LastPromptIndex(IReadOnlyList<StreamEvent> events)
    {
        for (int i = events.Count - 1; i >= 0; i--)
            if (events[i].IsUser) return i;
        return 0;
    }

    public static string SignatureOf(IReadOnlyList<StreamBlock> blocks)
        => string.Join("\n", blocks.Select(block => block.Signature));

    public static void MarkTurns(List<StreamBlock> blocks)
    {
        int turnStart = 0;
        // The loop runs one step past the end so that the last turn also closes. For [user, A, B,
        // user, C], A becomes First, B becomes Last and C becomes Single, while user blocks are
        // skipped.
        for (int i = 0; i <= blocks.Count; i++)
        {
            bool end = i == blocks.Count
                || (i > turnStart && blocks[i].Message?.IsUser == true);
            if (!end) continue;
            var indexes = new List<int>();
            for (int k = turnStart; k < i; k++)
                if (blocks[k].Message?.IsUser != true) indexes.Add(k);
            for (int k = 0; k < indexes.Count; k++)
                blocks[indexes[k]].Turn = indexes.Count == 1 ? TurnPart.Single
                    : k == 0 ? TurnPart.First
                    : k == indexes.Count - 1 ? TurnPart.Last : TurnPart.Middle;
            turnStart = i;
        }
    }
}
