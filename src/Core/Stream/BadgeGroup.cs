namespace Orchestratus.Core.Stream;

/// <summary>
/// Один значок полосы, в который слиты идущие подряд значки одного рода: правки одного файла,
/// чтения, вызовы одного инструмента, размышления.
/// </summary>
public sealed class BadgeGroup
{
    /// <summary>
    /// Build never makes an empty group. First, and therefore most properties, relies on that.
    /// </summary>
    private BadgeGroup(IReadOnlyList<StreamEvent> calls) => Calls = calls;

    public IReadOnlyList<StreamEvent> Calls { get; }

    public StreamEvent First => Calls[0];

    public bool IsEditor => First.IsEditor;

    /// <summary>Файл правок; у прочих групп пусто.</summary>
    public string Path => IsEditor ? First.Path : "";

    public bool HasPath => !string.IsNullOrWhiteSpace(Path);

    /// <summary>
    /// Three reads give "read ×3". A single call shows its own badge name.
    /// </summary>
    public string Name => Calls.Count == 1 ? First.BadgeName : $"{Label} ×{Calls.Count}";

    private string Label => First.IsThinking ? "Thinking"
        : IsEditor ? System.IO.Path.GetFileName(Path)
        : First.IsReadTool ? "read"
        : First.Tool;

    public string Icon => First.Icon;

    public bool IsPaleEdit => First.IsPaleEdit;

    public string Tooltip => string.Join("\n\n", Calls.Select(call => call.Tooltip));

    public bool IsRunning => Calls.Any(call => call.IsRunning);

    public bool IsRefused => Calls.Any(call => call.IsRefused);

    /// <summary>
    /// A group shows as interrupted only once none of its calls is still running.
    /// </summary>
    public bool IsInterrupted => !IsRunning && Calls.Any(call => call.IsInterrupted);

    /// <summary>
    /// Refusal wins over interruption.
    /// </summary>
    public string StatusText => IsRefused ? " fail" : IsInterrupted ? " abort" : "";

    public string DurationText
    {
        get
        {
            long total = Calls.Sum(call => call.DurationMs ?? 0);
            // Missing durations count as 0. A total under 1000 ms shows nothing.
            return total >= 1000 ? " " + StreamBlock.FormatDuration(total) : "";
        }
    }

    public bool IsMarked => Calls.All(call => call.IsMarked);

    public bool IsPartlyMarked => !IsMarked && Calls.Any(call => call.IsMarked);

    public static IReadOnlyList<BadgeGroup> Build(IReadOnlyList<StreamEvent> badges)
    {
        var groups = new List<BadgeGroup>();
        var run = new List<StreamEvent>();
        string? runKey = null;
        foreach (var badge in badges)
        {
            var key = KeyOf(badge);
            // Only neighbouring badges merge. The same key met again later starts a new group.
            if (run.Count > 0 && !string.Equals(key, runKey, StringComparison.Ordinal))
            {
                groups.Add(new BadgeGroup(run));
                // A new list is made rather than clearing, because the finished group keeps the
                // old one.
                run = [];
            }
            runKey = key;
            run.Add(badge);
        }
        if (run.Count > 0)
            groups.Add(new BadgeGroup(run));
        return groups;
    }

    // Edits merge only with edits of the same file, so one chip always names one file.
    private static string KeyOf(StreamEvent badge) =>
        badge.IsThinking ? "thinking"
        : badge.IsEditor ? "edit:" + badge.Path.Trim().Replace('\\', '/').ToLowerInvariant()
        : badge.IsReadTool ? "read"
        : "tool:" + badge.Tool;
}
