/*
 * Reads and writes a few user settings in one JSON file at ORCHESTRATUS_SETTINGS_FILE or a default
 * path: a rules file name, a server folder and a notice flag. Every load reads the file afresh.
 * Every save reads it, changes one field through a delegate and writes it all back, so the other
 * fields are kept. Load failures fall back to defaults, and save failures return false instead of
 * throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

public static class InstructionStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath { get; } = ResolvePath();

    public static string LoadName() => LoadFile().Rules?.Trim() ?? "";

    public static string LoadFolder() => NormalizeFolder(LoadFile().ServerFolder);

    public static bool SaveName(string name) => Save(file => file.Rules = name.Trim());

    public static bool SaveFolder(string folder) => Save(file => file.ServerFolder = NormalizeFolder(folder));

    public static bool LoadRulesNotice() => LoadFile().RulesNotice;

    public static bool SaveRulesNotice(bool value) => Save(file => file.RulesNotice = value);

    /// <summary>
    /// Strips spaces and surrounding quotes, then trailing slashes. A quoted D:\work\ becomes
    /// D:\work, C: becomes C:\, and C:\ stays as is.
    /// </summary>
    private static string NormalizeFolder(string folder)
    {
        string value = (folder ?? "").Trim().Trim('"');
        // Корень диска: «C:» значит рабочий каталог, а не корень — дописать «\».
        if (value.Length == 2 && value[1] == ':') return value + "\\";
        // Корень вида «C:\» не обрезать.
        if (value.Length > 3) value = value.TrimEnd('\\', '/');
        return value;
    }

    /// <summary>
    /// Returns an error message when the name holds a directory part or any "..", for example a..b.
    /// Returns null when the name is acceptable, and an empty name counts as acceptable.
    /// </summary>
    public static string? CheckName(string name)
    {
        string value = name.Trim();
        if (value.Length == 0) return null;
        return value != Path.GetFileName(value) || value.Contains("..", StringComparison.Ordinal)
            ? "нужно имя файла, без каталогов и «..»" : null;
    }

    /// <summary>
    /// Read-modify-write inside one try. Any failure, including one inside apply, returns false and
    /// leaves the old file in place because the move never happens.
    /// </summary>
    private static bool Save(Action<SettingsFile> apply)
    {
        try
        {
            var file = LoadFile();
            apply(file);
            var folder = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Json), new System.Text.UTF8Encoding(false));
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing file, null JSON or a read error all give a fresh default object, so callers never
    /// see null.
    /// </summary>
    private static SettingsFile LoadFile()
    {
        try
        {
            if (!File.Exists(FilePath)) return new SettingsFile();
            return JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(FilePath, System.Text.Encoding.UTF8), Json) ?? new SettingsFile();
        }
        catch { return new SettingsFile(); }
    }

    private static string ResolvePath()
    {
        string? custom = Environment.GetEnvironmentVariable("ORCHESTRATUS_SETTINGS_FILE");
        if (!string.IsNullOrWhiteSpace(custom)) return custom.Trim();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orchestratus", "settings.json");
    }

    private sealed class SettingsFile
    {
        public int Version { get; set; } = 1;
        public string Rules { get; set; } = "";
        public string ServerFolder { get; set; } = "";
        /// <summary>
        /// Defaults to true, so the notice shows when no file exists or the field is absent.
        /// </summary>
        public bool RulesNotice { get; set; } = true;
    }
}
