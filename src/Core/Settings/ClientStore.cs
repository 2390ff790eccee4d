/*
 * Gives this installation a stable id. The first read of Id takes it from a small JSON file; if no
 * usable id is there, it makes a random one and tries to save it. The result is cached for the
 * life of the process. The file path comes from ORCHESTRATUS_CLIENT_FILE or a default under the
 * local application data folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

// Каждой локальной установке — свой id.
public static class ClientStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath { get; } = ResolvePath();

    private static string? _id;

    /// <summary>
    /// Computed once per process, so later reads return the cached value even if the file changes.
    /// </summary>
    public static string Id => _id ??= Read() ?? Create();

    private static string? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var file = JsonSerializer.Deserialize<ClientFile>(File.ReadAllText(FilePath, System.Text.Encoding.UTF8), Json);
            var value = file?.Id?.Trim();
            // A blank or whitespace id counts as missing, so Create makes a new one and overwrites
            // it.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch { return null; }
    }

    private static string Create()
    {
        // Eight random bytes give 16 lowercase hex characters.
        string value = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        try
        {
            var folder = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new ClientFile { Id = value }, Json), new System.Text.UTF8Encoding(false));
            // Temp file then move, so the id file is never left half written.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch { /* нет записи — id живёт до следующего запуска */ }
        return value;
    }

    private static string ResolvePath()
    {
        string? custom = Environment.GetEnvironmentVariable("ORCHESTRATUS_CLIENT_FILE");
        if (!string.IsNullOrWhiteSpace(custom)) return custom.Trim();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orchestratus", "client.json");
    }

    private sealed class ClientFile
    {
        public string Id { get; set; } = "";
    }
}
