/*
 * Keeps a caret position and selection length per session in memory and saves them as one JSON map
 * to a per-user file, or to the path in ORCHESTRATUS_CARETS_FILE. The constructor loads the file
 * once. Get and Set change only memory and set a dirty flag. Nothing reaches disk until Flush is
 * called.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

public sealed class CaretSpot
{
    public int Start { get; set; }
    public int Length { get; set; }
}

public sealed class CaretStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _path;
    /// <summary>
    /// Keys are compared ordinally. Entries loaded from disk keep their keys as written, so bare
    /// session ids stay until Get meets them.
    /// </summary>
    private readonly Dictionary<string, CaretSpot> _spots = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by any change in memory, including a migration inside Get. Only a successful Flush
    /// clears it, so a failed write is retried on the next Flush.
    /// </summary>
    private bool _dirty;

    public CaretStore()
    {
        string? custom = Environment.GetEnvironmentVariable("ORCHESTRATUS_CARETS_FILE");
        _path = string.IsNullOrWhiteSpace(custom)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orchestratus", "carets.json")
            : custom.Trim();
        Load();
    }

    public CaretSpot? Get(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;
        var key = Sessions.SessionKeys.Key(sessionId);
        if (_spots.TryGetValue(key, out var spot)) return spot;
        // Прежний голый id сессии — перенести на полный ключ.
        var bare = Sessions.SessionKeys.Bare(sessionId);
        // When the full key equals the bare id there is nothing to migrate, so a miss is final.
        if (key == bare || !_spots.TryGetValue(bare, out spot)) return null;
        _spots.Remove(bare);
        _spots[key] = spot;
        _dirty = true;
        return spot;
    }

    public void Set(string sessionId, int start, int length)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        var key = Sessions.SessionKeys.Key(sessionId);
        // Drops any old bare-id entry so the session keeps a single entry under its full key.
        _spots.Remove(Sessions.SessionKeys.Bare(sessionId));
        // Negative values are clamped: start -3 with length 5 is stored as 0 and 5.
        var spot = new CaretSpot { Start = Math.Max(0, start), Length = Math.Max(0, length) };
        // The same position is already stored, so the dirty flag is left alone and no needless
        // write follows.
        if (_spots.TryGetValue(key, out var had) && had.Start == spot.Start && had.Length == spot.Length) return;
        _spots[key] = spot;
        _dirty = true;
    }

    public void Flush()
    {
        if (!_dirty) return;
        try
        {
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Writes to a sibling temp file and then moves it over the target, so a failed write
            // leaves the previous file intact and the flag still set.
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_spots, Json), new System.Text.UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
            _dirty = false;
        }
        catch { }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // A missing, unreadable or malformed file leaves the map empty, and errors are
            // swallowed so construction never throws.
            var data = JsonSerializer.Deserialize<Dictionary<string, CaretSpot>>(File.ReadAllText(_path, System.Text.Encoding.UTF8), Json);
            if (data is null) return;
            foreach (var (session, spot) in data) _spots[session] = spot;
        }
        catch { }
    }
}
