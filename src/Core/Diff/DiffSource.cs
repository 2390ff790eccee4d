using System.Text.Json;

namespace Orchestratus.Core.Diff;

/// <summary>
/// Собирает, что сравнивать: файл, каким его оставил весь ход, против файла до хода.
/// </summary>
public static class DiffSource
{
    public static IEnumerable<DiffContent> Build(string path, IReadOnlyList<ToolCall> calls,
        IReadOnlyList<ToolCall> laterCalls, SessionFile file)
    {
        if (calls.Any(call => call.Tool == "apply_patch"))
            return calls.Select(call => new DiffContent { Path = path, IsPatch = true, Patch = PatchFor(path, PatchText(call.Input)) });

        // The file now, with the later calls taken back newest first, is what the turn left;
        // taking this turn's calls back too gives the file before the turn.
        string? after = TextLines.ToLf(file.Text);
        for (int i = laterCalls.Count - 1; i >= 0 && after != null; i--)
            after = Undo(after, laterCalls[i], first: false);
        string? before = after;
        for (int i = calls.Count - 1; i >= 0 && before != null; i--)
            before = Undo(before, calls[i], first: i == 0);
        if (after != null && before != null)
            return [new DiffContent { Path = path, Before = before, After = after, WholeFile = true }];

        // The file does not match the calls (edited elsewhere since): each call shows its own part.
        return calls.Select(call => Edit(call.Input) is var edit && edit.Whole != null
            ? new DiffContent { Path = path, After = TextLines.ToLf(edit.Whole) }
            : new DiffContent { Path = path, Before = TextLines.ToLf(edit.Old ?? ""), After = TextLines.ToLf(edit.New ?? "") });
    }

    /// <summary>
    /// The text before one call, or null when it cannot be known: not exactly one place fits the
    /// edit, or a whole-file write that an earlier text stood before.
    /// </summary>
    private static string? Undo(string text, ToolCall call, bool first)
    {
        var edit = Edit(call.Input);
        if (edit.Whole != null)
            return first ? "" : null;
        if (edit.New == null || edit.Old == null)
            return null;
        var inserted = TextLines.ToLf(edit.New);
        var old = TextLines.ToLf(edit.Old);
        // The tool replaced an old_str that stood once in the file, so a place of new_str is where
        // the edit was made only if, with old_str put back there, old_str stands once.
        string? before = null;
        for (int at = inserted.Length == 0 ? -1 : text.IndexOf(inserted, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(inserted, at + 1, StringComparison.Ordinal))
        {
            var candidate = text[..at] + old + text[(at + inserted.Length)..];
            if (!StandsOnce(candidate, old))
                continue;
            if (before != null && before != candidate)
                return null;
            before = candidate;
        }
        return before;
    }

    private static bool StandsOnce(string text, string part)
    {
        int at = text.IndexOf(part, StringComparison.Ordinal);
        return at >= 0 && (at == text.Length || text.IndexOf(part, at + 1, StringComparison.Ordinal) < 0);
    }

    private static (string? Old, string? New, string? Whole) Edit(JsonElement input) =>
        (Text(input, "old_str", "oldStr"), Text(input, "new_str", "newStr"), Text(input, "file_text", "fileText"));

    private static string? Text(JsonElement input, string name, string camel)
    {
        if (input.ValueKind != JsonValueKind.Object)
            return null;
        if (input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString();
        return input.TryGetProperty(camel, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static string PatchText(JsonElement input) => input.ValueKind == JsonValueKind.String
        ? input.GetString() ?? ""
        : Text(input, "input", "input") ?? "";

    /// <summary>
    /// The file sections of a patch ("*** Update File: p", "*** Add File: p", "*** Delete File: p")
    /// that name the path; the whole patch when none does.
    /// </summary>
    private static string PatchFor(string path, string patch)
    {
        var kept = new List<string>();
        bool inside = false;
        foreach (var line in TextLines.Split(patch))
        {
            var target = SectionPath(line);
            if (target != null)
                inside = SamePath(target, path);
            else if (line.StartsWith("*** End Patch", StringComparison.Ordinal))
                inside = false;
            if (inside)
                kept.Add(line);
        }
        return kept.Count == 0 ? patch : string.Join('\n', kept);
    }

    private static string? SectionPath(string line)
    {
        foreach (var head in new[] { "*** Update File: ", "*** Add File: ", "*** Delete File: " })
            if (line.StartsWith(head, StringComparison.Ordinal))
                return line[head.Length..].Trim();
        return null;
    }

    // A patch may name the file relative to the session folder and the badge by its full path.
    private static bool SamePath(string a, string b)
    {
        a = a.Replace('\\', '/');
        b = b.Replace('\\', '/');
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
               || b.EndsWith("/" + a, StringComparison.OrdinalIgnoreCase)
               || a.EndsWith("/" + b, StringComparison.OrdinalIgnoreCase);
    }
}
