using System.Text.Json.Serialization;

namespace Orchestratus.Core.Sessions;

// Одна пользовательская группа: имя и признак свёрнутости.
public sealed class SessionGroup
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts false, so a group read without this field is shown expanded.
    /// </summary>
    public bool Collapsed { get; set; }
}

// Старый формат группы: {"name":…,"sessions":[…]} (имена сессий).
public sealed class LegacyGroup
{
    public string Name { get; set; } = "";
    public List<string> Sessions { get; set; } = new();
}
