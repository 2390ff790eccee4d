/*
 * Remembers whether the diff window is maximized, in a small JSON file at
 * ORCHESTRATUS_DIFF_WINDOW_FILE or a default under the local application data folder. Load and
 * Save each go straight to the file with no caching, and neither throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

// Окно сравнения: развёрнуто ли оно.
public sealed class DiffWindowStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _path;

    public DiffWindowStore()
    {
        string? custom = Environment.GetEnvironmentVariable("ORCHESTRATUS_DIFF_WINDOW_FILE");
        _path = string.IsNullOrWhiteSpace(custom)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orchestratus", "diff-window.json")
            : custom.Trim();
    }

    public bool Load()
    {
        try
        {
            if (!File.Exists(_path)) return false;
            // True only when the file parses and holds maximized as true. A missing file, bad JSON
            // or a read error all mean not maximized.
            return JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(_path, System.Text.Encoding.UTF8), Json)?.Maximized == true;
        }
        catch { return false; }
    }

    public void Save(bool maximized)
    {
        try
        {
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = _path + ".tmp";
            // Rewrites the whole file each time and stamps version 1.
            File.WriteAllText(temp, JsonSerializer.Serialize(new StoreFile { Maximized = maximized }, Json), new System.Text.UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        catch { }
    }

    private sealed class StoreFile
    {
        public int Version { get; set; } = 1;
        public bool Maximized { get; set; }
    }
}
