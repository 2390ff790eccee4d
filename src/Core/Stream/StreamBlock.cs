using System.Linq;
using Orchestratus.Core.Settings;

namespace Orchestratus.Core.Stream;

/// <summary>
/// One shown block of the transcript. Settable state raises PropertyChanged, together with the
/// properties derived from it. The init-only content is fixed once the block is built.
/// </summary>
public sealed class StreamBlock : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Pin is compared by reference. Setting it also raises IsPinned and HasPinnedText, since both
    /// are read from this field.
    /// </summary>
    StreamPin _pin;

    /// <summary>Cached badge grouping; reset whenever the block's badges change.</summary>
    IReadOnlyList<BadgeGroup> _groups;

    /// <summary>
    /// Compared by reference, so a new but equal event instance still notifies and replaces the old
    /// one.
    /// </summary>
    StreamEvent _message;

    public IReadOnlyList<StreamEvent> Badges { get; init; } = [];

    /// <summary>A turn's distinct parts in appearance order, when it has more than one; empty when the turn has a single part or none.</summary>
    public IReadOnlyList<StreamPart> Parts { get; init; } = [];

    /// <summary>This block's message event; for a block of parts, the last part's event.</summary>
    public StreamEvent Message { get => _message; set { if (ReferenceEquals(_message, value)) return; _message = value; OnPropertyChanged(nameof(Message)); OnPropertyChanged(nameof(FullText)); } }

    /// <summary>Whether this block groups one or more badges, so it should show them.</summary>
    public bool IsBadges => Badges.Count > 0;

    /// <summary>Whether this block groups more than one part.</summary>
    public bool IsParts => Parts.Count > 0;

    /// <summary>The ids of every event this block holds, so any one of them can delete the whole block.</summary>
    public IReadOnlyList<string> EventIds { get; init; } = [];

    /// <summary>Which turn produced this block, or empty for one that did not come from a turn.</summary>
    public string TurnKey { get; init; } = "";

    /// <summary>The block's content signature, built from its events' signatures.</summary>
    public string Signature { get; init; } = "";

    /// <summary>A short stable key for the block, derived from its first event's id.</summary>
    public string Key { get; init; } = "";

    /// <summary>
    /// Setting the mark also raises IsMarked and IsPartlyMarked, because both are read from this
    /// field.
    /// </summary>
    DeleteMark _mark;

    /// <summary>How much of this block is cut out for now, shown by its mark.</summary>
    public DeleteMark Mark { get => _mark; set { if (_mark == value) return; _mark = value; OnPropertyChanged(nameof(Mark)); OnPropertyChanged(nameof(IsMarked)); OnPropertyChanged(nameof(IsPartlyMarked)); } }

    /// <summary>Whether the whole block is marked.</summary>
    public bool IsMarked => _mark == DeleteMark.All;

    /// <summary>Whether only some of its parts are marked.</summary>
    public bool IsPartlyMarked => _mark == DeleteMark.Part;

    /// <summary>What this block reads as text: the message, all parts joined when its turn has several, or empty.</summary>
    public string FullText => !IsParts ? Message?.Text ?? "" : string.Join("\n\n", Parts.Select(part => part.Text));

    /// <summary>The turn this block belongs to.</summary>
    public TurnPart Turn { get; set; }

    /// <summary>What this block is pinned to, or nothing when it is not pinned.</summary>
    public StreamPin Pin { get => _pin; set { if (ReferenceEquals(_pin, value)) return; _pin = value; OnPropertyChanged(nameof(Pin)); OnPropertyChanged(nameof(IsPinned)); OnPropertyChanged(nameof(HasPinnedText)); } }

    /// <summary>Whether the block has been pinned at all.</summary>
    public bool IsPinned => _pin is not null;

    /// <summary>Whether its pin carries text of its own.</summary>
    public bool HasPinnedText => _pin?.HasText == true;

    int _level = 3;

    /// <summary>How much of the block is shown; three by default.</summary>
    public int Level { get => _level; set { if (_level == value) return; _level = value; OnPropertyChanged(nameof(Level)); } }

    /// <summary>This block's badges arranged in groups.</summary>
    public IReadOnlyList<BadgeGroup> Groups => _groups ??= BadgeGroup.Build(Badges);

    /// <summary>Arranges the badges into groups again.</summary>
    public void RefreshGroups() { _groups = null; OnPropertyChanged(nameof(Groups)); }

    /// <summary>The summary a collapsed badge group shows: how many tools it holds, or how many thinking badges when there are none.</summary>
    public string BadgesSummary
    {
        get
        {
            // Once any tool is present, thinking badges are not counted: 2 tools and 3 thinking
            // badges read "2 tools".
            var tools = Badges.Count(badge => badge.IsTool);
            return tools > 0 ? $"{tools} {(tools == 1 ? "tool" : "tools")}" : $"{Badges.Count} thinking";
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new(property));

    /// <summary>The total time of this block's badges that have reported theirs, or nothing when none has or the total is under a second.</summary>
    public long? TotalDurationMs
    {
        get
        {
            var total = 0L;
            var reported = false;
            // Only badges that report a duration are summed. 400 ms and 700 ms give 1100 and are
            // shown, while 400 ms alone gives nothing.
            foreach (var badge in Badges)
                if (badge.DurationMs is { } each) { total += each; reported = true; }

            // the summary shows from a second upward, so anything under that reads as nothing at all rather than a caught-up zero
            return reported && total >= 1000 ? total : null;
        }
    }

    /// <summary>Whether this block holds a duration worth showing.</summary>
    public bool HasDuration => TotalDurationMs.HasValue;

    /// <summary>The block's measured time in brackets, as hours, minutes and seconds, or empty when it has none.</summary>
    public string DurationText => TotalDurationMs is { } total ? "[" + FormatDuration(total) + "]" : "";

    /// <summary>
    /// Rounds to whole seconds with halves going up, so 1500 ms is "2s" and 1499 ms is "1s".
    /// Negative input clamps to "0s". 3725400 ms is "1h 2m 5s", and a zero minute still shows after
    /// hours, as in "1h 0m 5s".
    /// </summary>
    public static string FormatDuration(long milliseconds)
    {
        var total = Math.Max(0, (long)Math.Round(milliseconds / 1000.0, MidpointRounding.AwayFromZero));
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var seconds = total % 60;
        return hours > 0 ? $"{hours}h {minutes}m {seconds}s" : minutes > 0 ? $"{minutes}m {seconds}s" : $"{seconds}s";
    }

    /// <summary>Builds a block holding a single non-badge message.</summary>
    public static StreamBlock OfMessage(StreamEvent item) => new() { Message = item, Signature = "m:" + item.Signature, Key = KeyOf("m:" + item.StableId), EventIds = [item.StableId] };

    /// <summary>Builds a block holding a group of consecutive badges.</summary>
    public static StreamBlock OfBadges(IReadOnlyList<StreamEvent> items)
    {
        // The kind prefix keeps a badge block's signature apart from a turn block's signature,
        // even when both hold the same events.
        var signature = "b:" + string.Join("/", items.Select(item => item.Signature));
        // With no items the anchor is empty, so every empty badge block gets the same key.
        var anchor = items.Count == 0 ? "" : items[0].StableId;
        // Keys are the first 8 bytes of SHA-256, written as 16 hex characters.
        return new() { Badges = items, Signature = signature, Key = KeyOf("b:" + anchor), EventIds = items.Select(item => item.StableId).ToList() };
    }

    /// <summary>Builds a block holding a turn's badges.</summary>
    public static StreamBlock OfTurnBadges(IReadOnlyList<StreamEvent> items, string turnKey)
    {
        var signature = "t:" + string.Join("/", items.Select(item => item.Signature));
        var anchor = items.Count == 0 ? "" : items[0].StableId;
        return new() { Badges = items, Signature = signature, Key = KeyOf("t:" + anchor), TurnKey = turnKey, EventIds = items.Select(item => item.StableId).ToList() };
    }

    /// <summary>Builds a block holding a turn's grouped text: its distinct parts in appearance order, the last part's event as its message.</summary>
    public static StreamBlock OfParts(IReadOnlyList<StreamEvent> items, string turnKey)
    {
        var signature = "p:" + string.Join("/", items.Select(item => item.Signature));
        // Each part's key is hashed the same way OfMessage hashes a lone message. A text that
        // later becomes a part therefore keeps the key it had as its own block.
        var parts = items.Select((item, index) => new StreamPart(item.Text, index == 0, KeyOf("m:" + item.StableId))).ToList();

        // the whole block's anchor stays the first write's id, so its identity survives every part growing after it
        var anchor = items.Count == 0 ? "" : items[0].StableId;
        // With no items the message is null, and FullText then reads empty.
        return new()
        {
            Message = items.Count == 0 ? null : items[^1],
            Parts = parts,
            Signature = signature,
            Key = KeyOf("p:" + anchor),
            TurnKey = turnKey,
            EventIds = items.Select(item => item.StableId).ToList(),
        };
    }

    // a short stable key from a block's starting content, so its reveal state survives a history rebuild
    static string KeyOf(string signature) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signature)), 0, 8);
}
