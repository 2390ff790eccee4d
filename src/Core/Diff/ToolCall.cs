using System.Text.Json;

namespace Orchestratus.Core.Diff;

/// <summary>Один вызов инструмента, как мост отдаёт его для сравнения.</summary>
public sealed class ToolCall
{
    public string CallId { get; init; } = "";
    public string Tool { get; init; } = "";
    public string Path { get; init; } = "";
    public JsonElement Input { get; init; }
    public string Result { get; init; } = "";
}

/// <summary>Файл сессии в его текущем состоянии.</summary>
public sealed class SessionFile
{
    /// <summary>Нет файла: для apply_patch он не читается.</summary>
    public static SessionFile Missing { get; } = new();

    public string Path { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Exists { get; init; }
}
