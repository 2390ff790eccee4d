using System.IO;
using System.Net.Http;
using System.Text.Json;
using Orchestratus.Core.Stream;

namespace Orchestratus.Core.Sessions;

/// <summary>
/// Живой поток моста: строки списка, события выбранной сессии, черновики, запросы подтверждения.
/// Читает <c>GET stream</c> (строки <c>data: {json}</c>), переподключается после обрыва, кончается
/// на <c>bye</c> или Dispose. События приходят из фонового потока.
/// </summary>
public sealed class StreamFeed : IDisposable
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively. They are used for the indexes and
    /// chunks arrays.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    private readonly SessionBridgeClient _bridge;
    private readonly CancellationTokenSource _stop = new();
    private Task? _run;

    public StreamFeed(SessionBridgeClient bridge) => _bridge = bridge;

    public event Action<IReadOnlyList<SessionInfo>>? Sessions;
    public event Action<string, IReadOnlyList<StreamEvent>>? Snapshot;
    public event Action<string, IReadOnlyList<StreamEvent>, IReadOnlyList<StreamEvent>, IReadOnlyList<int>>? Patch;
    public event Action<string, IReadOnlyList<GrownChunk>>? Grown;
    public event Action<string, string>? Draft;
    /// <summary>Сессия, id запроса, инструмент, текст вопроса.</summary>
    public event Action<string, string, string, string>? Approval;
    public event Action<string, string>? Open;
    public event Action<string>? Bye;

    /// <summary>
    /// A second call finds _run already set and starts no second reader.
    /// </summary>
    public void Start() => _run ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new client per connection. It is disposed when the connection ends, along with
                // the response and reader.
                using var http = await _bridge.CreateStreamClientAsync(ct);
                // ResponseHeadersRead lets lines be read as they arrive, instead of after the
                // whole body is buffered.
                using var response = await http.GetAsync("stream", HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
                // Null at the end of the stream ends this loop, and the feed reconnects after the
                // delay.
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    // ": ping" comments and the blank lines between messages carry nothing.
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // "data: {...}" gives "{...}". A false return after bye ends the feed for
                    // good, with no reconnect.
                    if (!Dispatch(line[5..].Trim())) return;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Обрыв или мост ещё не поднят: попробуем снова.
            }
            // The delay follows a normal end of the stream as well as a failure.
            try { await Task.Delay(ReconnectDelay, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Raises the message's event; false after bye, which ends the feed.</summary>
    private bool Dispatch(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing or non-string property reads as "".
        string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // A missing property reads as an empty array. A JSON null deserializes to null, which
        // falls back to [].
        string Raw(string name) => root.TryGetProperty(name, out var value) ? value.GetRawText() : "[]";
        var sessionId = Text("sessionId");
        // Unknown types are skipped, and the feed goes on.
        switch (Text("type"))
        {
            case "sessions":
                Sessions?.Invoke(SessionBridgeClient.ParseSessionsArray(Raw("sessions")));
                break;
            case "snapshot":
                Snapshot?.Invoke(sessionId, SessionBridgeClient.ParseEventArray(Raw("events")));
                break;
            case "patch":
                Patch?.Invoke(sessionId, SessionBridgeClient.ParseEventArray(Raw("appended")),
                    SessionBridgeClient.ParseEventArray(Raw("updated")), JsonSerializer.Deserialize<List<int>>(Raw("indexes"), Json) ?? []);
                break;
            case "grown":
                Grown?.Invoke(sessionId, JsonSerializer.Deserialize<List<GrownChunk>>(Raw("chunks"), Json) ?? []);
                break;
            case "draft":
                Draft?.Invoke(sessionId, Text("text"));
                break;
            case "approval":
                Approval?.Invoke(sessionId, Text("id"), Text("tool"), Text("text"));
                break;
            case "open":
                Open?.Invoke(sessionId, Text("path"));
                break;
            case "bye":
                Bye?.Invoke(Text("reason"));
                return false;
        }
        return true;
    }

    public void Dispose()
    {
        // Only signals the reader loop. It neither waits for _run nor disposes _stop.
        _stop.Cancel();
    }
}
