namespace Orchestratus.Core.Settings;

/// <summary>Что делает сообщение, отправленное во время хода.</summary>
public enum SendMode { Queue, Steer, Abort }

/// <summary>Файл send.json: <c>{ "mode": "steer" }</c>; нет файла — Steer.</summary>
public static class SendModeStore
{
    private static string FilePath => JsonFile.PathOf("ORCHESTRATUS_SEND_FILE", "send.json");

    public static SendMode Load() => JsonFile.Read<SendFile>(FilePath)?.Mode switch
    {
        "queue" => SendMode.Queue,
        "abort" => SendMode.Abort,
        _ => SendMode.Steer,
    };

    public static bool Save(SendMode mode) => JsonFile.Write(FilePath, new SendFile { Mode = WireValue(mode) });

    /// <summary>Поле send запроса отправки: queue, steer или abort.</summary>
    public static string WireValue(SendMode mode) => mode.ToString().ToLowerInvariant();

    private sealed class SendFile
    {
        public string Mode { get; set; } = "";
    }
}
