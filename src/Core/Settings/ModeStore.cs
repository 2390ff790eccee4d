using Orchestratus.Core.Sessions;

namespace Orchestratus.Core.Settings;

/// <summary>Режим сессии, план или действия, файл modes.json: <c>{ "&lt;server&gt;/&lt;id&gt;": "plan" }</c>.</summary>
public sealed class ModeStore
{
    private readonly string _path = JsonFile.PathOf("ORCHESTRATUS_MODES_FILE", "modes.json");
    private readonly Dictionary<string, string> _modes;

    public ModeStore()
    {
        _modes = JsonFile.Read<Dictionary<string, string>>(_path) ?? [];
    }

    /// <summary>Без сессии и для незнакомой сессии — "act".</summary>
    public string Get(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return "act";
        var key = SessionKeys.Key(sessionId);
        if (_modes.TryGetValue(key, out var mode)) return mode;
        // Прежний голый id сессии — перенести на полный ключ.
        var bare = SessionKeys.Bare(sessionId);
        if (key == bare || !_modes.Remove(bare, out mode)) return "act";
        _modes[key] = mode;
        JsonFile.Write(_path, _modes);
        return mode;
    }

    public void Set(string? sessionId, string mode)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        _modes.Remove(SessionKeys.Bare(sessionId));
        _modes[SessionKeys.Key(sessionId)] = mode == "plan" ? "plan" : "act";
        JsonFile.Write(_path, _modes);
    }
}
