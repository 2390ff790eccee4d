using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Orchestratus.Core.Stream;

/// <summary>
/// Groups events into display blocks. Consecutive tool and thinking events share one badges block,
/// and every other event gets a message block of its own.
/// </summary>
public static class StreamBlockBuilder
    {
        /// <summary>
        /// promptBlocks returns how many blocks come before the block of the last user event.
        /// Passing it and prompt back as reuseCount and reusePrompt lets the next call keep those
        /// blocks and rebuild only from the prompt on.
        /// </summary>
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
                // Copied because the list is cleared right after.
                blocks.Add(StreamBlock.OfBadges(badges.ToList()));
                badges.Clear();
            }

            int index = 0;
            // prompt 0 also means there is no user event, so reuse needs a positive index. Reused
            // blocks are the same instances, and MarkTurns below reassigns their Turn.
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
                if (i == prompt) promptBlocks = blocks.Count;
                blocks.Add(StreamBlock.OfMessage(ev));
            }
            FlushBadges();
            MarkTurns(blocks);
            return blocks;
        }

        /// <summary>
        /// Returns 0 when no event is a user event.
        /// </summary>
        private static int LastPromptIndex(IReadOnlyList<StreamEvent> events)
        {
            for (int i = events.Count - 1; i >= 0; i--)
                if (events[i].IsUser) return i;
            return 0;
        }

        public static string SignatureOf(IReadOnlyList<StreamBlock> blocks)
            => string.Join("\n", blocks.Select(block => block.Signature));

        /// <summary>
        /// A turn is the run of non-user blocks between user blocks. The loop runs to blocks.Count
        /// inclusive so the last turn is also closed. Example: [user, A, B, user, C] marks A First,
        /// B Last, C Single.
        /// </summary>
        public static void MarkTurns(List<StreamBlock> blocks)
        {
            int turnStart = 0;
            for (int i = 0; i <= blocks.Count; i++)
            {
                // i > turnStart keeps the user block that opened the turn from ending it again.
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

public sealed class StreamEvent : INotifyPropertyChanged
    {
        public string Id { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Text { get; init; } = "";
        public string Tool { get; init; } = "";
        public string CallId { get; init; } = "";
        public string Detail { get; init; } = "";
        private string _hint = "";
        /// <summary>
        /// Tooltip is built from Hint, so both raise a change.
        /// </summary>
        public string Hint { get => _hint; set { if (_hint == value) return; _hint = value; OnPropertyChanged(nameof(Hint)); OnPropertyChanged(nameof(Tooltip)); } }
        public string Args { get; init; } = "";
        public JsonElement Input { get; init; }
        public string Result { get; init; } = "";
        public int? ResultChars { get; init; }
        public int? ResultLines { get; init; }
        public string Path { get; init; } = "";
        public string Status { get; init; } = "";
        public long? DurationMs { get; init; }
        public long? Ts { get; init; }

        public bool IsUser => Kind == "user";
        public bool IsAssistant => Kind == "assistant";
        public bool IsThinking => Kind == "thinking";
        public bool IsTool => Kind == "tool";
        public bool IsRunning => Status == "running";

        public string TimeText => Ts is long ts ? FormatMoment(ts) : "";

        private static string FormatMoment(long ts)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime();
            var time = at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // Compared in local time. Today's events show only HH:mm, and older ones get
            // dd.MM.yyyy in front.
            return at.Date == DateTimeOffset.Now.Date
                ? time
                : at.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + " " + time;
        }

        public string BadgeName => !IsThinking ? (Read?.Title ?? (string.IsNullOrWhiteSpace(Detail) ? Tool : Detail)) : "Thinking";

        public ReadCall Read => _read ??= ReadCallInfo.From(this);

        public bool IsReadTool => ReadCallInfo.IsRead(this);

        /// <summary>
        /// Matches from a fence and its optional language line up to the nearest closing fence. An
        /// unclosed fence is left as it is.
        /// </summary>
        private static readonly Regex CodeFence = new("```[^\\n]*\\n?([\\s\\S]*?)```", RegexOptions.Compiled);

        private static string CollapseCode(string text)
            => CodeFence.Replace(text, match =>
               {
                   // Example: a fence "cs" holding "a\nb\n" trims to "a\nb", which gives 3
                   // characters and 2 lines.
                   string code = match.Groups[1].Value.Trim('\n');
                   return code.Length == 0 ? "[code]" : $"[code: {code.Length} символов, {code.Split('\n').Length} строк]";
               });

        public bool IsEditor => Tool is "editor" or "apply_patch" or "write_file";
        public bool IsPaleEdit => IsEditor && !IsMarkdown;
        public bool IsMarkdown => MarkdownFile(string.IsNullOrWhiteSpace(Path) ? Detail : Path);

        private static bool MarkdownFile(string file) => file.Trim().EndsWith(".md", StringComparison.OrdinalIgnoreCase);

        public string Icon => !IsThinking ? Settings.ToolStore.IconOf(Tool) : "🧠";
        public string Tooltip
        {
            get
            {
                if (IsThinking) return CollapseCode(string.IsNullOrWhiteSpace(Hint) ? BadgeName : Hint);
                string head = !string.IsNullOrWhiteSpace(Hint) ? Hint : !string.IsNullOrWhiteSpace(Args) ? Args : BadgeName;
                string result = ResultText;
                return string.IsNullOrWhiteSpace(result) ? head : head + "\n\n" + result;
            }
        }
        public string ResultText
        {
            get
            {
                if (IsThinking) return "";
                // Running wins over any partial size. With no size, the text is fail on error and
                // empty otherwise.
                if (IsRunning) return "result: running";
                if (ResultChars is not int chars) return Status == "error" ? "result: fail" : "";
                if (chars == 0) return "result: empty";
                string size = CountOf(chars, "char", "chars") + ", " + CountOf(ResultLines ?? 0, "line", "lines");
                return Status == "error" ? "result: fail, " + size : "result: " + size;
            }
        }
        /// <summary>
        /// Singular only when the number ends in 1 but not in 11 to 14. So 1 and 21 give "char",
        /// while 2 and 11 give "chars".
        /// </summary>
        private static string CountOf(int number, string one, string many)
        {
            int rest = Math.Abs(number) % 100, ends = rest % 10;
            return $"{number} {((rest < 11 || rest > 14) && ends == 1 ? one : many)}";
        }
        public bool HasPath => !string.IsNullOrWhiteSpace(Path);
        public bool IsRefused => Status == "error";
        public bool IsInterrupted => Status == "interrupted";
        public bool IsMarked
        {
            get => _marked;
            set { if (_marked == value) return; _marked = value; OnPropertyChanged(nameof(IsMarked)); }
        }
        public string StatusText => Status switch { "error" => " fail", "interrupted" => " abort", _ => "" };
        public bool HasDuration => DurationMs is >= 1000;
        /// <summary>
        /// Below one second nothing shows, and halves round up: 1500 ms gives " 2s", 1499 ms gives
        /// " 1s".
        /// </summary>
        public string DurationText => DurationMs is >= 1000 ? $" {(long)Math.Round(DurationMs.Value / 1000.0, MidpointRounding.AwayFromZero)}s" : "";
        /// <summary>
        /// Includes Text and Status, so a growing or finished event gets a new signature, and
        /// SignatureOf changes with it.
        /// </summary>
        public string Signature => $"{Kind}|{Status}|{DurationMs}|{Tool}|{CallId}|{Detail}|{Path}|{Args}|{ResultChars}|{ResultLines}|{Text}";

        private ReadCall? _read;
        private bool _marked;

        /// <summary>
        /// Returns a copy with new text, and handlers on the old instance are not carried over. A
        /// null ts keeps the old timestamp.
        /// </summary>
        public StreamEvent Grown(string text, long? ts) => new()
        {
            Id = Id, Kind = Kind, Text = text, Tool = Tool, CallId = CallId, Detail = Detail,
            Hint = Hint, Args = Args, Input = Input, Result = Result, ResultChars = ResultChars, ResultLines = ResultLines,
            Path = Path, Status = Status, DurationMs = DurationMs, IsMarked = IsMarked, Ts = ts ?? Ts,
        };

        public void AppendHint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Hint += text;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string property)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

        /// <summary>
        /// A tool without a CallId falls back to Signature, which changes as the event changes.
        /// Messages try Id, then Ts, then Signature.
        /// </summary>
        public string StableId => IsTool
            ? (CallId.Length > 0 ? "t:" + CallId : "t:" + Signature)
            : (Id.Length > 0 ? Kind + ":" + Id : Kind + ":" + (Ts?.ToString() ?? Signature));
    }

public static class TurnSummary
{
    public sealed record Turn(string Key, int Start, int End);

    /// <summary>
    /// Ranges are inclusive and never hold user blocks. Key comes from the user block before the
    /// turn, or from the first block for a leading run. Example: [U1, A, B, U2] gives one turn
    /// (U1.Key, 1, 2), and adjacent user blocks give none.
    /// </summary>
    public static List<Turn> Turns(IReadOnlyList<StreamBlock> blocks)
    {
        var turns = new List<Turn>();
        if (blocks.Count == 0) return turns;
        int start = 0;
        string key = blocks[0].Key;
        for (int i = 0; i < blocks.Count; i++)
            if (blocks[i].Message?.IsUser == true)
            {
                if (i > start) turns.Add(new(key, start, i - 1));
                start = i + 1;
                key = blocks[i].Key;
            }
        if (start < blocks.Count) turns.Add(new(key, start, blocks.Count - 1));
        return turns;
    }

    /// <summary>
    /// Only turns whose level is 3 are collapsed, and all other blocks are copied in order. Turn
    /// parts are marked again because collapsing changes the block count.
    /// </summary>
    public static List<StreamBlock> Build(IReadOnlyList<StreamBlock> blocks, bool running, Func<string, int> levelOf)
    {
        var turns = Turns(blocks);
        if (turns.Count == 0) return new List<StreamBlock>(blocks);
        var result = new List<StreamBlock>(blocks.Count);
        int index = 0;
        foreach (var turn in turns)
        {
            while (index < turn.Start) result.Add(blocks[index++]);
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

    /// <summary>
    /// All badges of the turn go into one strip. Every message but the last goes into one parts
    /// block, placed first, and with a single message no parts block is made.
    /// </summary>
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
        if (tails.Count > 1)
        {
            var inner = tails.Take(tails.Count - 1).Select(block => block.Message!).ToList();
            result.Add(StreamBlock.OfParts(inner, turn.Key));
        }
        var strip = badges.Count > 0 ? StreamBlock.OfTurnBadges(badges, turn.Key) : null;
        // While running, or when there is no message, the strip comes last. Once finished, it goes
        // before the final message, which then ends the turn.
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
