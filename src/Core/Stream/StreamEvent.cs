/*
 * Represents one item of a conversation stream, such as a user or assistant message, thinking, or
 * a tool call, and derives display text from its raw fields. Most data is init-only. Only Hint and
 * IsMarked change after creation, and both raise PropertyChanged so bound views refresh. New text
 * arrives through Grown, which builds a fresh copy. StableId gives a key that ignores the text
 * whenever a call id or id is present.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Orchestratus.Core.Stream;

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
    /// Tooltip is built from Hint, so a change raises both notifications.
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

    /// <summary>
    /// Shows only HH:mm when the local date is today, otherwise dd.MM.yyyy followed by HH:mm.
    /// </summary>
    private static string FormatMoment(long ts)
    {
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime();
        var time = at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return at.Date == DateTimeOffset.Now.Date
            ? time
            : at.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + " " + time;
    }

    /// <summary>
    /// Thinking items always read Thinking. Other items use the read call title, then Detail, then
    /// Tool.
    /// </summary>
    public string BadgeName => !IsThinking ? (Read?.Title ?? (string.IsNullOrWhiteSpace(Detail) ? Tool : Detail)) : "Thinking";

    /// <summary>
    /// Built on first access and cached for later reads.
    /// </summary>
    public ReadCall Read => _read ??= ReadCallInfo.From(this);

    public bool IsReadTool => ReadCallInfo.IsRead(this);

    /// <summary>
    /// Group 1 captures the body after the opening fence line, and that line may carry a language
    /// tag.
    /// </summary>
    private static readonly Regex CodeFence = new("```[^\\n]*\\n?([\\s\\S]*?)```", RegexOptions.Compiled);

    private static string CollapseCode(string text)
        => CodeFence.Replace(text, match =>
           {
               // Example: a body of a, a newline, then bc becomes a summary of 4 characters and 2
               // lines. An empty body becomes [code].
               string code = match.Groups[1].Value.Trim('\n');
               return code.Length == 0 ? "[code]" : $"[code: {code.Length} символов, {code.Split('\n').Length} строк]";
           });

    public bool IsEditor => Tool is "editor" or "apply_patch" or "write_file";
    public bool IsPaleEdit => IsEditor && !IsMarkdown;
    /// <summary>
    /// Falls back to Detail when Path is blank.
    /// </summary>
    public bool IsMarkdown => MarkdownFile(string.IsNullOrWhiteSpace(Path) ? Detail : Path);

    private static bool MarkdownFile(string file) => file.Trim().EndsWith(".md", StringComparison.OrdinalIgnoreCase);

    public string Icon => !IsThinking ? Settings.ToolStore.IconOf(Tool) : "🧠";
    public string Tooltip
    {
        get
        {
            // Thinking shows its hint with code blocks collapsed, or Thinking when there is no
            // hint.
            if (IsThinking) return CollapseCode(string.IsNullOrWhiteSpace(Hint) ? BadgeName : Hint);
            // The head prefers Hint, then Args, then the badge name. The result line follows after
            // a blank line.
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
            if (IsRunning) return "result: running";
            // Order matters: running wins over any counts. When there is no char count, only an
            // error status yields text.
            if (ResultChars is not int chars) return Status == "error" ? "result: fail" : "";
            if (chars == 0) return "result: empty";
            string size = CountOf(chars, "char", "chars") + ", " + CountOf(ResultLines ?? 0, "line", "lines");
            return Status == "error" ? "result: fail, " + size : "result: " + size;
        }
    }
    private static string CountOf(int number, string one, string many)
    {
        // Singular only when the number ends in 1 and its last two digits are not 11 to 14. So 1
        // and 21 give char, while 11 and 111 give chars.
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
    /// Durations under one second show nothing. 1500 ms rounds away from zero to 2s, and 2499 ms
    /// also gives 2s.
    /// </summary>
    public string DurationText => DurationMs is >= 1000 ? $" {(long)Math.Round(DurationMs.Value / 1000.0, MidpointRounding.AwayFromZero)}s" : "";
    /// <summary>
    /// Joins kind, status, timing, tool, call id, detail, path, args, result counts and text, so a
    /// change in any of these gives a different signature.
    /// </summary>
    public string Signature => $"{Kind}|{Status}|{DurationMs}|{Tool}|{CallId}|{Detail}|{Path}|{Args}|{ResultChars}|{ResultLines}|{Text}";

    private ReadCall? _read;
    private bool _marked;

    /// <summary>
    /// Copies every field with the new text, and a null ts keeps the old time. IsMarked is carried
    /// over so the mark survives growth.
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
    /// Tool calls key on CallId, else on the full signature. Other items key on Kind plus Id, else
    /// Kind plus timestamp, else the signature.
    /// </summary>
    public string StableId => IsTool
        ? (CallId.Length > 0 ? "t:" + CallId : "t:" + Signature)
        : (Id.Length > 0 ? Kind + ":" + Id : Kind + ":" + (Ts?.ToString() ?? Signature));
}
