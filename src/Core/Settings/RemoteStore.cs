namespace Orchestratus.Core.Settings;

/// <summary>
/// Связь со второй машиной, файл remote.json: её адрес, токен и адреса, с которых к этой машине
/// можно подключиться с тем же токеном.
/// </summary>
public static class RemoteStore
{
    private static string FilePath => JsonFile.PathOf("ORCHESTRATUS_REMOTE_FILE", "remote.json");

    public static (string Address, string Allow, string Token) Load()
    {
        var file = JsonFile.Read<RemoteFile>(FilePath) ?? new RemoteFile();
        return ((file.Address ?? "").Trim(), (file.Allow ?? "").Trim(), (file.Token ?? "").Trim());
    }

    public static bool Save(string address, string allow, string token) =>
        JsonFile.Write(FilePath, new RemoteFile { Address = address.Trim(), Allow = allow.Trim(), Token = token.Trim() });

    /// <summary>"10.0.0.2:5000" → "http://10.0.0.2:5000/": запросы моста идут по относительным путям.</summary>
    public static string Normalize(string address)
    {
        var value = address.Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new InvalidOperationException($"адрес «{address}» не разобрать");
        return uri.GetLeftPart(UriPartial.Authority) + "/";
    }

    private sealed class RemoteFile
    {
        public int Version { get; set; } = 1;
        public string? Address { get; set; }
        public string? Allow { get; set; }
        public string? Token { get; set; }
    }
}
