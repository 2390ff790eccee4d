namespace Orchestratus.Core.Sessions;

// Ключ сессии в формате "<serverId>/<sessionId>", чтобы id сессий разных серверов не совпадали.
public static class SessionKeys
{
    public const char Separator = '/';
    /// <summary>
    /// Static and shared by every caller, so SetServer changes the keys made everywhere afterwards.
    /// </summary>
    public static string ServerId { get; private set; } = "";

    // Задаёт текущий сервер; "" — ключи без префикса.
    public static void SetServer(string serverId)
        => ServerId = (serverId ?? "").Trim();

    // Добавляет префикс сервера, если его ещё нет.
    public static string Key(string sessionId)
    {
        var id = (sessionId ?? "").Trim();
        if (id.Length == 0 || ServerId.Length == 0) return id;
        // Already-prefixed ids come back unchanged, so Key(Key(x)) equals Key(x).
        if (id.StartsWith(ServerId + Separator, StringComparison.Ordinal)) return id;
        return ServerId + Separator + id;
    }

    // Снимает префикс сервера: всё после последнего разделителя.
    public static string Bare(string key)
    {
        var id = (key ?? "").Trim();
        if (id.Length == 0) return "";
        // Uses the last separator, e.g. "s1/abc" → "abc". A key without a separator is returned as
        // is.
        int sep = id.LastIndexOf(Separator);
        return sep >= 0 ? id[(sep + 1)..] : id;
    }
}
