namespace Orchestratus.Core.Diff;

/// <summary>Запрос содержимого сравнения.</summary>
public sealed class DiffRequest
{
    /// <summary>Сессия, к которой относятся вызовы.</summary>
    public string SessionId { get; init; } = "";

    /// <summary>Файл, общий для сравниваемых вызовов.</summary>
    public string Path { get; init; } = "";

    /// <summary>Инструмент вызовов: для apply_patch файл сессии не читается.</summary>
    public string Tool { get; init; } = "";

    /// <summary>Сравниваемые вызовы в порядке их совершения.</summary>
    public IReadOnlyList<string> CallIds { get; init; } = Array.Empty<string>();

    /// <summary>Вызовы, следующие за сравниваемыми.</summary>
    public IReadOnlyList<string> LaterCallIds { get; init; } = Array.Empty<string>();

    /// <summary>Подгружает вызов по идентификатору; null — нет связи с мостом.</summary>
    public Func<string, string, CancellationToken, Task<ToolCall>>? Loader { get; init; }

    /// <summary>Возвращает файл сессии в его текущем состоянии.</summary>
    public Func<string, string, CancellationToken, Task<SessionFile>>? FileLoader { get; init; }

    /// <summary>Записывает файл сессии.</summary>
    public Func<string, string, string, CancellationToken, Task>? FileSaver { get; init; }

    /// <summary>Признак удалённой сессии.</summary>
    public bool Remote { get; init; }

    /// <summary>Сравнение, уже собранное вызывающей стороной.</summary>
    public DiffContent? Ready { get; init; }
}

/// <summary>Загружает вызовы и собирает список сравнимых пар для окна.</summary>
public static class DiffLoader
{
    /// <summary>Подгружает вызовы и файл сессии и строит список сравнений.</summary>
    public static async Task<List<DiffContent>> LoadAsync(DiffRequest request, CancellationToken ct = default)
    {
        // A missing call loader fails before anything is requested. A missing file loader fails
        // only when the file is actually needed.
        var loader = request.Loader
                     ?? throw new InvalidOperationException("нет связи с мостом: нечем запросить вызов");
        // Calls, then later calls, then the file are fetched one after another. The file is read
        // even when no call loaded, so a failing file read still throws in that case.
        var calls = await LoadCallsAsync(loader, request.SessionId, request.CallIds, ct);
        var laterCalls = await LoadCallsAsync(loader, request.SessionId, request.LaterCallIds, ct);
        var file = await LoadFileAsync(request, ct);
        return calls.Count == 0
            ? []
            : DiffSource.Build(request.Path, calls, laterCalls, file).ToList();
    }

    /// <summary>Читает файл сессии; для apply_patch файл не нужен.</summary>
    private static async Task<SessionFile> LoadFileAsync(
        DiffRequest request, CancellationToken ct)
    {
        // Exact, case-sensitive match. Only this tool skips the file read and gets
        // SessionFile.Missing.
        if (request.Tool == "apply_patch")
        {
            return SessionFile.Missing;
        }

        var loader = request.FileLoader
                     ?? throw new InvalidOperationException(
                         "нет связи с мостом: нечем прочитать файл сессии");
        return await loader.Invoke(request.SessionId, request.Path, ct);
    }

    private static async Task<List<ToolCall>> LoadCallsAsync(
        Func<string, string, CancellationToken, Task<ToolCall>> loader,
        string sessionId,
        IReadOnlyList<string> ids,
        CancellationToken ct)
    {
        var calls = new List<ToolCall>(ids.Count);
        foreach (var id in ids)
        {
            // Cancellation is checked before every request. A null result or a failed request
            // drops only that id, so the list can be shorter than ids but keeps their order.
            ct.ThrowIfCancellationRequested();
            try
            {
                var call = await loader(sessionId, id, ct);
                if (call is not null)
                {
                    calls.Add(call);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the catch-all below does not turn cancellation into a skipped call.
                throw;
            }
            catch
            {
                // Один недоступный вызов не роняет остальные.
            }
        }

        return calls;
    }
}
