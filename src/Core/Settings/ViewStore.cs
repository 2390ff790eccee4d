/*
 * Persists two kinds of window state as JSON: per-session view settings in views.json and main
 * window geometry in window.json, each path overridable by an environment variable read once when
 * the type is first used. ViewStore.Load returns a fresh map with keys passed through
 * SessionKeys.Key, and Save writes whatever map the caller hands it, keys unchanged. Both stores
 * write to a .tmp file and move it over the target, and they swallow any exception in Load and
 * Save, so a broken or missing file reads as an empty map or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Core.Settings;

/// <summary>Представление одной сессии: общий уровень детализации, уровни блоков и ходов, свёрнутые
/// блоки.</summary>
public sealed class SessionViewData
{
    /// <summary>
    /// Initializers supply the defaults when the file omits a field; new instances start at level
    /// 3.
    /// </summary>
    public int DetailLevel { get; set; } = 3;
    public Dictionary<string, int> BlockLevels { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> TurnLevels { get; set; } = new(StringComparer.Ordinal);
    public List<string> CollapsedBlocks { get; set; } = [];
}

/// <summary>Файл %LOCALAPPDATA%\Orchestratus\views.json: <c>{ "sessions": { id: {...} } }</c>. Битый файл —
/// как без него. Запись — через <c>.tmp</c> и Move.</summary>
public static class ViewStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>Куда смотрят Load/Save: переопределяется переменной <c>ORCHESTRATUS_VIEWS_FILE</c>.</summary>
    public static string FilePath { get; } = ResolvePath();

    public static Dictionary<string, SessionViewData> Load()
    {
        var result = new Dictionary<string, SessionViewData>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(FilePath)) return result;
            var data = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
            // A literal null in the file, or a null sessions value, gives an empty map.
            foreach (var item in data?.Sessions ?? new Dictionary<string, SessionViewData>())
            {
                // Blank ids and null entries are dropped; if two stored ids share one Key form,
                // the one enumerated later overwrites the earlier.
                if (!string.IsNullOrWhiteSpace(item.Key) && item.Value is not null)
                    result[SessionKeys.Key(item.Key)] = item.Value;
            }
        }
        catch
        {
            // Без файла всё как обычно — ничего не мигрируем и не падаем.
        }
        // If an exception is thrown after some entries were added, those entries are still
        // returned.
        return result;
    }

    public static void Save(IReadOnlyDictionary<string, SessionViewData> views)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Keys are saved as given; only Load normalizes them.
            var file = new StoreFile { Sessions = new Dictionary<string, SessionViewData>(views) };
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Json), new UTF8Encoding(false));
            // The target only changes once the .tmp file is complete.
            File.Move(temp, FilePath, true);
        }
        catch
        {
            // Представление — не данные пользователя: молча не запишется, и всё.
        }
    }

    private static string ResolvePath()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_VIEWS_FILE");
        if (!string.IsNullOrWhiteSpace(file)) return file.Trim();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Orchestratus", "views.json");
    }

    private sealed class StoreFile
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, SessionViewData> Sessions { get; set; } = new();
    }
}

/// <summary>Геометрия главного окна: позиция с размером и признак развёрнутости.</summary>
public sealed class WindowPlacement
{
    /// <summary>
    /// Values are stored and restored as given; nothing here checks them against the screen.
    /// </summary>
    public double Left { get; init; }
    public double Top { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public bool Maximized { get; init; }
}

/// <summary>Файл %LOCALAPPDATA%\Orchestratus\window.json: позиция и размер окна переживают перезапуск.
/// Битый файл — как его отсутствие. <see cref="FilePath"/> переопределяется переменной
/// <c>ORCHESTRATUS_WINDOW_FILE</c>.</summary>
public static class WindowPlacementStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string FilePath { get; } = ResolvePath();

    /// <summary>
    /// Null for a missing file, unreadable JSON or a literal null; the caller chooses the fallback.
    /// </summary>
    public static WindowPlacement? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
        }
        catch { return null; }
    }

    public static void Save(WindowPlacement placement)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = FilePath + ".tmp";
            // The serializer fills the init-only properties on Load, so a file with missing fields
            // yields zeros and false.
            File.WriteAllText(temp, JsonSerializer.Serialize(placement, Json), new UTF8Encoding(false));
            File.Move(temp, FilePath, true);
        }
        catch { }
    }

    private static string ResolvePath()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_WINDOW_FILE");
        if (!string.IsNullOrWhiteSpace(file)) return file.Trim();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Orchestratus", "window.json");
    }
}
