using System.Text.Json.Serialization;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Core.Settings;

/// <summary>Закрепление в ленте: блок или часть целиком, или выделенный в нём текст.</summary>
public sealed class StreamPin
{
    public string Key { get; init; } = "";
    public bool IsUser { get; init; }
    public string Preview { get; init; } = "";
    public int Start { get; init; }
    public int Length { get; init; }
    public string Text { get; init; } = "";
    public long CreatedAt { get; init; }

    /// <summary>Start 0 и длина 0 — закреплено сообщение целиком, без куска текста.</summary>
    [JsonIgnore]
    public bool HasText => Length > 0;
}

/// <summary>Закрепления по сессиям, файл pins.json: <c>{ "&lt;server&gt;/&lt;id&gt;": [ … ] }</c>.</summary>
public sealed class PinStore
{
    private readonly string _path = JsonFile.PathOf("ORCHESTRATUS_PINS_FILE", "pins.json");
    private readonly Dictionary<string, List<StreamPin>> _sessions;

    public PinStore()
    {
        _sessions = JsonFile.Read<Dictionary<string, List<StreamPin>>>(_path) ?? [];
    }

    public IEnumerable<StreamPin> Get(string sessionId) =>
        _sessions.TryGetValue(SessionKeys.Key(sessionId), out var pins) ? pins.ToList() : [];

    public void Set(string sessionId, IReadOnlyList<StreamPin> pins)
    {
        var key = SessionKeys.Key(sessionId);
        if (pins.Count == 0) _sessions.Remove(key);
        else _sessions[key] = pins.ToList();
        JsonFile.Write(_path, _sessions);
    }
}
