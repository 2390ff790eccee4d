/*
 * Keeps per-session tool policies, one of auto, approve or off for each row id of Rows, in a JSON
 * map of session id to row id to policy. RowOf and IconOf turn the name of a real tool into its
 * row and icon, with names containing "__" counted as MCP tools. Get and Set both move settings
 * stored under the SessionKeys.Bare form of an id to its SessionKeys.Key form, and changes are
 * written by Save, which rewrites the whole file. Stored values pass through Normalize on read and
 * write, so anything unexpected acts as auto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Core.Settings;

/// <summary>Разрешения инструментов: строка «Инструменты» → <c>auto</c> / <c>approve</c> / <c>off</c>, своя
/// для каждой сессии. Файл (путь — <c>ORCHESTRATUS_TOOLS_FILE</c> или
/// <c>%LOCALAPPDATA%\Orchestratus\tools.json</c>) — <c>{ sessionId: { row: policy } }</c>. Битый файл или
/// отсутствующий ключ — «авто».</summary>
public sealed class ToolStore
{
    /// <summary>Строки «Инструменты» в порядке показа; по ним же ищет <see cref="RowOf"/>.</summary>
    public static readonly Row[] Rows =
    [
        new Row("read", "чтение", "🕮", "read_files", "read"),
        new Row("edit", "редактирование", "✏️", "editor, apply_patch", "edit"),
        new Row("commands", "команды", "🗖", "run_commands", "commands"),
        new Row("search", "поиск по коду", "🔍", "search_codebase", "search"),
        new Row("web", "веб", "🌐", "fetch_web_content", "web"),
        new Row("skills", "скиллы", "✦", "skills", "skills"),
        new Row("ask", "вопрос", "❔", "ask_question", "ask"),
        new Row("mcp", "MCP", "🛠️", "все инструменты серверов", "MCP"),
    ];

    public const string Auto = "auto";
    public const string Approve = "approve";
    public const string Off = "off";

    /// <summary>
    /// The naming policy does not touch dictionary keys, so session and row ids are written exactly
    /// as stored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly Dictionary<string, Dictionary<string, string>> _sessions
        = new(StringComparer.Ordinal);
    private readonly string _path;

    public ToolStore()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_TOOLS_FILE");
        _path = string.IsNullOrWhiteSpace(file)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Orchestratus", "tools.json")
            : file.Trim();
        Load();
    }

    /// <summary>
    /// Matches exact names, a wider set than Rows lists; any other name with "__" gets the MCP
    /// icon, everything else the fallback pick.
    /// </summary>
    public static string IconOf(string tool) => tool switch
    {
        "editor" or "apply_patch" or "write_file" => "✏️",
        "read_files" or "read" or "read_file" => "🕮",
        "search_text" or "search_codebase" or "search_files" => "🔍",
        "run_commands" => "🗖",
        "fetch_web_content" or "read_url" => "🌐",
        "skills" => "✦",
        "ask_question" => "❔",
        _ when tool.Contains("__") => "🛠️",
        _ => "⛏",
    };

    /// <summary>Строка «Инструменты», которой управляет имя реального инструмента, или "".</summary>
    public static string RowOf(string? tool)
    {
        if (string.IsNullOrWhiteSpace(tool)) return "";
        foreach (var row in Rows)
        {
            // The mcp row's Tools text is a description, not tool names, so it is skipped and MCP
            // tools are found by "__" below. Example: "apply_patch" gives "edit", "srv__query"
            // gives "mcp", "write_file" gives "".
            if (row.Id == "mcp") continue;
            foreach (var candidate in row.Tools.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (string.Equals(candidate, tool, StringComparison.Ordinal)) return row.Id;
        }
        return tool.Contains("__", StringComparison.Ordinal) ? "mcp" : "";
    }

    /// <summary>«авто» — всегда.</summary>
    public static string DefaultPolicy(string row) => Auto;

    /// <summary>
    /// The tool argument is looked up as a row id. An empty session id returns auto without reading
    /// or moving anything.
    /// </summary>
    public string Get(string? sessionId, string tool)
    {
        if (string.IsNullOrEmpty(sessionId)) return DefaultPolicy(tool);
        var key = SessionKeys.Key(sessionId);
        if (!_sessions.TryGetValue(key, out var session))
        {
            // Настройки, записанные под голым идентификатором, переносятся под нормализованный ключ.
            var bare = SessionKeys.Bare(sessionId);
            // When both forms are equal there is nothing to migrate.
            if (key == bare || !_sessions.TryGetValue(bare, out session)) return DefaultPolicy(tool);
            _sessions.Remove(bare);
            _sessions[key] = session;
            // A read can write the file: the migration is saved by the first lookup that finds it.
            Save();
        }
        if (!session.TryGetValue(tool, out var policy)) return DefaultPolicy(tool);
        return Normalize(policy);
    }

    /// <summary>
    /// Fills every row, so defaults appear as explicit auto; the result is a new dictionary the
    /// caller may change.
    /// </summary>
    public Dictionary<string, string> GetSession(string sessionId)
    {
        var snapshot = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in Rows)
            snapshot[row.Id] = Get(sessionId, row.Id);
        return snapshot;
    }

    public void Set(string? sessionId, string row, string policy)
    {
        // An unknown row or an empty session id is ignored silently.
        if (string.IsNullOrEmpty(sessionId) || !Rows.Any(item => item.Id == row)) return;
        var key = SessionKeys.Key(sessionId);
        var bare = SessionKeys.Bare(sessionId);
        // The bare entry is moved under the key, as Get does, or dropped when the key already has one.
        if (bare != key && _sessions.Remove(bare, out var stored)) _sessions.TryAdd(key, stored);
        if (!_sessions.TryGetValue(key, out var session))
        {
            session = new(StringComparer.Ordinal);
            _sessions[key] = session;
        }
        var value = Normalize(policy);
        // The same value as stored means no write; setting auto for a row with no entry still
        // stores "auto" and saves.
        if (session.TryGetValue(row, out var previous) && string.Equals(previous, value, StringComparison.Ordinal))
            return;
        session[row] = value;
        Save();
    }

    private static string Normalize(string policy) => policy switch
    {
        Approve => Approve,
        Off => Off,
        _ => Auto,
    };

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                File.ReadAllText(_path, Encoding.UTF8), Json);
            if (data is null) return;
            // Keys are taken as they are in the file; bare ids are moved only later, by Get or
            // Set.
            foreach (var item in data)
                _sessions[item.Key] = item.Value;
        }
        catch
        {
            // Битый файл — «авто»: приложение жило раньше и без файла.
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Serializes the whole map and writes it directly over the file.
            File.WriteAllText(_path, JsonSerializer.Serialize(_sessions, Json), Encoding.UTF8);
        }
        catch
        {
            // Разрешение живёт в окне; молча не запишется.
        }
    }

    /// <summary>Строка настроек «Инструменты»: id в файле разрешений, название в UI, значок, имена
    /// инструментов строки (через запятую) и короткая метка.</summary>
    public sealed record Row(string Id, string Title, string Icon, string Tools, string Chip);
}
