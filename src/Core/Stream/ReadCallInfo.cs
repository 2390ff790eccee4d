using System.Globalization;
using System.Text.Json;

namespace Orchestratus.Core.Stream;

/// <summary>A distilled read tool call: what it reads and the line it falls to, which is where its detail lives.</summary>
public sealed class ReadCall
{
    /// <summary>How the call is titled: its one file's name, or how many files an added batch read asked for.</summary>
    public string Title => Files.Count == 1 ? Files[0].Name : "read ×" + Files.Count;

    /// <summary>The file paths the call asked for: one, or several when an added batch read asked for more.</summary>
    public IReadOnlyList<ReadFile> Files { get; init; } = [];

    /// <summary>The line of each file, in the order the call asked for them; the last file's line ends with the result information.</summary>
    public IReadOnlyList<ReadRow> Rows { get; init; } = [];

    /// <summary>Whether the call ran and refused.</summary>
    public bool Failed { get; init; }
}

/// <summary>Distils a stored read tool call from what it read and the line its result fell to: its body is the lines it asked for and, when the call finished, the information of what it took in, not the file.</summary>
public static class ReadCallInfo
{
    /// <summary>
    /// Only these three tool names count as a read; any other tool is never distilled.
    /// </summary>
    public static bool IsRead(StreamEvent item) => item.Tool is "read_files" or "read_file" or "read";

    /// <summary>The read call this item distilled from, or nothing when it is not a read call or asked for no file.</summary>
    public static ReadCall From(StreamEvent item)
    {
        if (!IsRead(item))
            return null;

        var files = FilesOf(item);
        if (files.Count == 0)
            return null;

        // The result belongs to the whole call, not to one file, so it is worked out once and put
        // on a single row.
        var (tail, fail) = ResultOf(item);
        var rows = new List<ReadRow>(files.Count);
        for (var index = 0; index < files.Count; index++)
        {
            var last = index == files.Count - 1;
            // only the last file's line carries the read information and the call's fail, when there is one
            rows.Add(new(files[index].Label, files[index].Path, last ? tail : "", last ? fail : ""));
        }

        return new()
        {
            Files = files,
            Rows = rows,
            Failed = item.IsRefused,
        };
    }

    // the files the call asked for, each with the lines it asked for when it has a range; the item's own path when the input names none
    static List<ReadFile> FilesOf(StreamEvent item)
    {
        var files = new List<ReadFile>();
        // An input that is not a JSON object adds no file here, so such a call can only fall back
        // to its own path below.
        if (item.Input.ValueKind == JsonValueKind.Object)
            AddFrom(item.Input, files);

        // The item's path is used only when the input gave no usable file, so it never adds to a
        // batch.
        if (files.Count == 0 && !string.IsNullOrWhiteSpace(item.Path))
            files.Add(new(item.Path, null, null));

        return files;
    }

    // a batched read carries files; an entry of it may name its path and, when it asks for one, its lines; a call from before batching names only its one file
    static void AddFrom(JsonElement input, List<ReadFile> files)
    {
        // Without a "files" array, the input itself is read as one file entry.
        if (!input.TryGetProperty("files", out var batch) || batch.ValueKind != JsonValueKind.Array)
        {
            AddFile(input, files);
            return;
        }

        // Entries that are neither strings nor objects, and blank paths, are skipped without
        // notice; a repeated path is kept as another file.
        foreach (var entry in batch.EnumerateArray())
        {
            // accept both a batch of path strings and a batch of per-file objects with a path field
            if (entry.ValueKind == JsonValueKind.String)
            {
                var path = entry.GetString();
                if (!string.IsNullOrWhiteSpace(path))
                    files.Add(new(path, null, null));
            }
            else if (entry.ValueKind == JsonValueKind.Object)
            {
                AddFile(entry, files);
            }
        }
    }

    // one file of a batch, with the path under any of its names and its lines under either of theirs
    static void AddFile(JsonElement entry, List<ReadFile> files)
    {
        // The first of these names that holds a string wins, so a non-string "path" falls through
        // to "file_path".
        var path = Text(entry, "path") ?? Text(entry, "file_path") ?? Text(entry, "filePath");
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Start and end are looked up separately, so a call may carry only one of them.
        files.Add(new(path, Number(entry, "start_line") ?? Number(entry, "startLine"), Number(entry, "end_line") ?? Number(entry, "endLine")));
    }

    static string Text(JsonElement entry, string name) => entry.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// A fraction, or a number outside the int range, reads as no line at all.
    /// </summary>
    static int? Number(JsonElement entry, string name) => entry.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number) ? number : null;

    // a running's body closes on the read still under way, an interruption's on the abort, a refusal's on the fail, and a finished read's on lines and size, a plain result reading empty
    static (string Tail, string Fail) ResultOf(StreamEvent item)
    {
        // The checks run in order, so a running call shows as running even if it is also marked
        // interrupted or refused.
        if (item.IsRunning)
            return ("result: running", "");

        if (item.IsInterrupted)
            return ("result: abort", "");

        // A refusal's word goes into its own field so the row can show it apart from the "result:
        // " text.
        if (item.IsRefused)
            return ("result: ", "fail");

        var parts = new List<string>(2);
        if (item.ResultLines is { } lines && lines > 0)
            parts.Add($"{lines} {(lines == 1 ? "line" : "lines")}");

        // For example, 1 line and 1536 chars give "result 1 line, 1.5Kb". 512 gives "512 b", 2048
        // gives "2Kb", and 20480 gives "20Kb". Zero or missing counts are left out, and when both
        // are left out the tail is "result: empty".
        if (item.ResultChars is { } chars && chars > 0)
            parts.Add(Size(chars));

        return parts.Count == 0 ? ("result: empty", "") : ("result " + string.Join(", ", parts), "");
    }

    // bytes under a kilobyte, one decimal's kilobytes under ten, whole kilobytes after that
    static string Size(int chars) => chars switch
    {
        < 1024 => chars + " b",
        var size when size / 1024.0 < 10 => (size / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + "Kb",
        var size => Math.Round(size / 1024.0).ToString(CultureInfo.InvariantCulture) + "Kb",
    };
}
