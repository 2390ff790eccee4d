/*
 * Keeps per-session draft text in a memory cache backed by one UTF-8 .txt file per session. Set
 * changes only the cache and marks the session dirty, and Flush later writes the dirty sessions.
 * SetFromServer replaces both the cache and the file at once. File errors are caught and reported
 * through LastError, not thrown.
 */
using System.IO;
using System.Text;

namespace Orchestratus.Core.Editor;

// Черновики по сессиям: кэш в памяти и по текстовому файлу на сессию в локальной папке.
// Папку можно переопределить переменной окружения ORCHESTRATUS_DRAFTS_DIR.
public sealed class DraftStore
{
    private readonly string _folder;
    /// <summary>
    /// Every id in _dirty also has an entry here, because Set fills both; Flush relies on that when
    /// it indexes this map.
    /// </summary>
    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);

    public DraftStore()
    {
        string overridden = Environment.GetEnvironmentVariable("ORCHESTRATUS_DRAFTS_DIR");
        _folder = string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orchestratus", "drafts")
            : overridden.Trim();
    }

    public string Folder => _folder;

    // Есть правки, ещё не записанные на диск.
    public bool IsDirty => _dirty.Count > 0;

    public string? LastError { get; private set; }

    public string Get(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return "";
        }
        // A cached value is returned without touching the disk, even when it is empty, so
        // unflushed edits win over the file.
        if (_texts.TryGetValue(sessionId, out string? cached))
        {
            return cached;
        }
        try
        {
            string text = File.Exists(PathOf(sessionId)) ? File.ReadAllText(PathOf(sessionId), Encoding.UTF8) : "";
            // Only a successful read is cached, so after a failure the next Get reads the file
            // again.
            _texts[sessionId] = text;
            return text;
        }
        catch (Exception error)
        {
            LastError = error.Message;
            return "";
        }
    }

    public void Set(string? sessionId, string? text)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        text ??= "";
        // Setting the same text again does not mark the session dirty, so it causes no write.
        if (_texts.TryGetValue(sessionId, out string? previous) && previous == text)
        {
            return;
        }
        _texts[sessionId] = text;
        _dirty.Add(sessionId);
    }

    // Записывает грязное, успех — убирает из грязных; неудача остаётся для следующей попытки.
    public int Flush()
    {
        if (_dirty.Count == 0)
        {
            return 0;
        }
        int written = 0;
        // The set is copied because successful writes remove entries during the loop. For example,
        // with three dirty sessions and one failed write, Flush returns 2 and IsDirty stays true.
        foreach (string sessionId in _dirty.ToList())
        {
            if (Write(sessionId, _texts[sessionId]))
            {
                written++;
                _dirty.Remove(sessionId);
            }
        }
        return written;
    }

    public void SetFromServer(string? sessionId, string? text)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        string value = text ?? "";
        _texts[sessionId] = value;
        // The dirty mark is cleared here, so unflushed local edits give way to the server text. A
        // failed write is reported only through LastError.
        _dirty.Remove(sessionId);
        Write(sessionId, value);
    }

    public IReadOnlyDictionary<string, string> Texts => _texts;

    public IEnumerable<KeyValuePair<string, string>> LocalFiles()
    {
        string[] files;
        try
        {
            if (!Directory.Exists(_folder))
            {
                yield break;
            }
            files = Directory.GetFiles(_folder, "*.txt");
        }
        catch (Exception error)
        {
            LastError = error.Message;
            yield break;
        }
        foreach (string path in files)
        {
            string id = Path.GetFileNameWithoutExtension(path);
            string text;
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception error)
            {
                LastError = error.Message;
                continue;
            }
            // Blank files are skipped and not cached. Other files are cached under the file-name
            // stem that PathOf built, which can differ from the id passed to Set.
            if (!string.IsNullOrWhiteSpace(text))
            {
                _texts[id] = text;
                yield return new KeyValuePair<string, string>(id, text);
            }
        }
    }

    public string LocalFileText(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return "";
        }
        try
        {
            string path = PathOf(sessionId);
            // Unlike Get, this always reads the disk and never reads or updates the cache.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }
        catch (Exception error)
        {
            LastError = error.Message;
            return "";
        }
    }

    private bool Write(string sessionId, string text)
    {
        string path = PathOf(sessionId);
        try
        {
            Directory.CreateDirectory(_folder);
            string temporary = path + ".tmp";
            // The text is written to a .tmp file first, and any existing file is copied to .bak
            // before .tmp replaces it. LastError is cleared only on success.
            File.WriteAllText(temporary, text, Utf8);
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", true);
            }
            File.Move(temporary, path, true);
            LastError = null;
            return true;
        }
        catch (Exception error)
        {
            LastError = error.Message;
            return false;
        }
    }

    private string PathOf(string sessionId)
    {
        string bare = Sessions.SessionKeys.Bare(sessionId);
        var safe = new StringBuilder(bare.Length);
        foreach (char ch in bare)
        {
            // Any character that is invalid in a file name becomes an underscore, so a '/' in the
            // bare id gives '_'.
            safe.Append(Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch);
        }
        return Path.Combine(_folder, safe + ".txt");
    }

    private static readonly UTF8Encoding Utf8 = new(false);
}
