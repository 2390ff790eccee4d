/*
 * Folds turns for detail level 3. Turns splits blocks into spans of non-user blocks between user
 * messages. Build copies each span unchanged unless levelOf returns 3 for its key, and in that
 * case Merge puts at most three blocks in its place. The positions are then re-marked through
 * StreamBlockBuilder.MarkTurns.
 */
namespace Orchestratus.Core.Stream;

public static class TurnSummary
{
    public sealed record Turn(string Key, int Start, int End);

    public static List<Turn> Turns(IReadOnlyList<StreamBlock> blocks)
    {
        var turns = new List<Turn>();
        if (blocks.Count == 0) return turns;
        int start = 0;
        // A turn's key is that of the user block before it. A span that opens the list takes the
        // first block's key. For [U1, A, B, U2], the result is (U1.Key, 1, 2).
        string key = blocks[0].Key;
        for (int i = 0; i < blocks.Count; i++)
            if (blocks[i].Message?.IsUser == true)
            {
                // The i > start check means adjacent user blocks, or a user block at index 0, add
                // no empty turn.
                if (i > start) turns.Add(new(key, start, i - 1));
                start = i + 1;
                key = blocks[i].Key;
            }
        if (start < blocks.Count) turns.Add(new(key, start, blocks.Count - 1));
        return turns;
    }

    public static List<StreamBlock> Build(IReadOnlyList<StreamBlock> blocks, bool running, Func<string, int> levelOf)
    {
        var turns = Turns(blocks);
        // No turns means the list holds only user blocks, so a plain copy is returned.
        if (turns.Count == 0) return new List<StreamBlock>(blocks);
        var result = new List<StreamBlock>(blocks.Count);
        int index = 0;
        foreach (var turn in turns)
        {
            while (index < turn.Start) result.Add(blocks[index++]);
            // User blocks between turns were copied by the while loop above, so only the span
            // itself is decided here.
            if (levelOf(turn.Key) != 3)
            {
                while (index <= turn.End) result.Add(blocks[index++]);
                continue;
            }
            Merge(turn, blocks, running, result);
            index = turn.End + 1;
        }
        while (index < blocks.Count) result.Add(blocks[index++]);
        StreamBlockBuilder.MarkTurns(result);
        return result;
    }

    private static void Merge(Turn turn, IReadOnlyList<StreamBlock> blocks, bool running, List<StreamBlock> result)
    {
        var badges = new List<StreamEvent>();
        var tails = new List<StreamBlock>();
        for (int i = turn.Start; i <= turn.End; i++)
        {
            var block = blocks[i];
            if (block.IsBadges) { badges.AddRange(block.Badges!); continue; }
            if (block.Message is { IsUser: false }) tails.Add(block);
        }
        // All messages except the last are folded into one parts block, while a lone message stays
        // as it is. The badges of the whole turn are gathered into one strip.
        if (tails.Count > 1)
        {
            var inner = tails.Take(tails.Count - 1).Select(block => block.Message!).ToList();
            result.Add(StreamBlock.OfParts(inner, turn.Key));
        }
        var strip = badges.Count > 0 ? StreamBlock.OfTurnBadges(badges, turn.Key) : null;
        // While the turn is running, or when it has no message, the strip goes after the last
        // message. In a finished turn the strip goes before it, so the final message ends the
        // turn.
        if (running || tails.Count == 0)
        {
            if (tails.Count > 0) result.Add(tails[tails.Count - 1]);
            if (strip is not null) result.Add(strip);
        }
        else
        {
            if (strip is not null) result.Add(strip);
            result.Add(tails[tails.Count - 1]);
        }
    }
}
