namespace Orchestratus.Core.Settings;

/// <summary>Последняя выбранная сессия, файл selection.json: <c>{ "sessionId": "…" }</c>.</summary>
public static class SelectionStore
{
    private static string FilePath => JsonFile.PathOf("ORCHESTRATUS_SELECTION_FILE", "selection.json");

    /// <summary>
    /// A missing file, a broken file or a missing field gives null.
    /// </summary>
    public static string? Load() => JsonFile.Read<SelectionFile>(FilePath)?.SessionId;

    /// <summary>
    /// Overwrites the file with only this id.
    /// </summary>
    public static void Save(string sessionId) => JsonFile.Write(FilePath, new SelectionFile { SessionId = sessionId });

    private sealed class SelectionFile
    {
        public string? SessionId { get; set; }
    }
}
