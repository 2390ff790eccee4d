/*
 * Keeps the set of archived session ids in a JSON file and answers whether a given id is archived.
 * The constructor picks the path and loads the file, falling back to the .bak copy when the main
 * file cannot be used. IsArchived and Set both move an id found only under its SessionKeys.Bare
 * form to its SessionKeys.Key form, and changes are written at once by Save, which rotates the
 * previous file into .bak. LastError holds the message of the latest failed read or save and is
 * cleared by a successful save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Sessions;

public sealed class ArchiveStore
{
    /// <summary>
    /// Camel-case naming turns Sessions and Version into "sessions" and "version"; relaxed escaping
    /// writes non-ASCII ids as they are.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _path;
    private readonly string _backupPath;
    /// <summary>
    /// Ordinal set: ids that differ only in case are separate entries.
    /// </summary>
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    public ArchiveStore()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_ARCHIVE_FILE");
        _path = string.IsNullOrWhiteSpace(file)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Orchestratus", "archive.json")
            : file.Trim();
        // The backup sits next to the main file and holds the content from before the latest save.
        _backupPath = _path + ".bak";
        Load();
    }

    public string? LastError { get; private set; }

    public bool IsArchived(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;
        var key = SessionKeys.Key(sessionId);
        if (_ids.Contains(key)) return true;
        var bare = SessionKeys.Bare(sessionId);
        if (!_ids.Contains(bare)) return false;
        // Запись под голым идентификатором переносится под нормализованный ключ.
        if (key != bare && _ids.Remove(bare)) _ids.Add(key);
        // Save runs on this lookup path too, so the move from the bare id is persisted by the
        // first query that finds it.
        Save();
        return true;
    }

    public bool Set(string sessionId, bool archived)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        var key = SessionKeys.Key(sessionId);
        var bare = SessionKeys.Bare(sessionId);
        // The bare id is dropped for both archive and unarchive, and that removal counts as a
        // change, so an unarchive of an entry stored only under its bare id is saved.
        var droppedBare = bare != key && _ids.Remove(bare);   // прежняя запись под голым идентификатором
        // Example: archiving an id whose key is already present, with no bare entry, gives Add
        // false and no dropped bare, so nothing is saved and false is returned.
        var changed = (archived ? _ids.Add(key) : _ids.Remove(key)) || droppedBare;
        if (changed) Save();
        return changed;
    }

    public IReadOnlyCollection<string> Ids => _ids;

    /// <summary>Откладывает файл архива и его копию в сторону (<c>.moved</c>), чтобы они больше не читались.</summary>
    public void MarkMoved()
    {
        try
        {
            if (File.Exists(_path)) File.Move(_path, _path + ".moved", true);
            if (File.Exists(_backupPath)) File.Move(_backupPath, _backupPath + ".moved", true);
        }
        catch { }
    }

    private void Load()
    {
        // The backup is tried only when the main file is missing, unparsable or has no sessions
        // list.
        if (!TryRead(_path)) TryRead(_backupPath);
    }

    private bool TryRead(string file)
    {
        try
        {
            if (!File.Exists(file)) return false;
            var data = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(file, Encoding.UTF8), Json);
            if (data?.Sessions is null) return false;
            _ids.Clear();
            foreach (var item in data.Sessions)
            {
                var key = item?.Trim();
                if (!string.IsNullOrEmpty(key)) _ids.Add(key);
            }
            return true;
        }
        catch (Exception ex)
        {
            // A missing file returns false without touching LastError; only an exception records
            // one.
            LastError = $"файл архива не прочитан: {ex.Message}";
            return false;
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var file = new StoreFile { Sessions = _ids.OrderBy(id => id, StringComparer.Ordinal).ToList() };
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Json), new UTF8Encoding(false));
            // The new content is complete in .tmp before the old file is copied to .bak and
            // replaced, so a failed write leaves both files unchanged.
            if (File.Exists(_path)) File.Copy(_path, _backupPath, true);
            File.Move(temp, _path, true);
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = $"архив не сохранился: {ex.Message}";
        }
    }

    private sealed class StoreFile
    {
        public int Version { get; set; } = 1;
        public List<string> Sessions { get; set; } = new();
    }
}
