using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

/// <summary>Файл %LOCALAPPDATA%\Orchestratus\theme.json: <c>{ "mode": "system" }</c>. Легаси-файл с
/// <c>{ "dark": true }</c> читается как тёмная тема, любой другой без режима — как светлая. Битый или
/// отсутствующий файл — Light.</summary>
public static class ThemeStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Куда смотрят Load/Save: переопределяется переменной <c>ORCHESTRATUS_THEME_FILE</c>.</summary>
    public static string FilePath { get; } = ResolvePath();

    /// <summary>
    /// A missing file means Light, not System.
    /// </summary>
    public static ThemeSetting Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return ThemeSetting.Light;
            var raw = JsonSerializer.Deserialize<ThemeFile>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
            return Parse(raw);
        }
        catch
        {
            return ThemeSetting.Light;
        }
    }

    public static void Save(ThemeSetting mode)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = FilePath + ".tmp";
            // The enum name is lowercased, and Parse only recognises "dark", "system" and "light".
            // Any other member name reads back through the legacy branch as Light.
            var file = new ThemeFile { Mode = mode.ToString().ToLowerInvariant() };
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Json), new UTF8Encoding(false));
            File.Move(temp, FilePath, true);
        }
        catch
        {
            // Тема — косметика: молча не запишется, приложение жило раньше и без файла.
        }
    }

    /// <summary>Тёмная ли тема системы (реестр <c>AppsUseLightTheme</c>, отсутствие значения — светлая).
    /// Любая ошибка — false.</summary>
    public static bool SystemIsDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // Only an int 0 means dark. A missing key, a missing value or a non-int value all mean
            // light.
            return value is int i && i == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A recognised Mode always wins over the legacy flag. An unknown or missing Mode falls through
    /// to Dark, which defaults to false.
    /// </summary>
    private static ThemeSetting Parse(ThemeFile? data)
    {
        var mode = data?.Mode;
        return mode switch
        {
            var m when string.Equals(m, "dark", StringComparison.OrdinalIgnoreCase) => ThemeSetting.Dark,
            var m when string.Equals(m, "system", StringComparison.OrdinalIgnoreCase) => ThemeSetting.System,
            var m when string.Equals(m, "light", StringComparison.OrdinalIgnoreCase) => ThemeSetting.Light,
            // Легаси {dark:false}/{dark:true} → Light / Dark.
            _ => data?.Dark == true ? ThemeSetting.Dark : ThemeSetting.Light,
        };
    }

    private static string ResolvePath()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_THEME_FILE");
        if (!string.IsNullOrWhiteSpace(file)) return file.Trim();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Orchestratus", "theme.json");
    }

    private sealed class ThemeFile
    {
        public string? Mode { get; set; }

        // Легаси-поле "dark" умеет читаться, но файл больше его не пишет.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Dark { get; set; }
    }
}
