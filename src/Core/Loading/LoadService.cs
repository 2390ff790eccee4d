using System.Collections.Concurrent;
using System.Diagnostics;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Stream;

namespace Orchestratus.Core.Loading;

/// <summary>
/// Runs all loads one at a time on a single background thread, in queue order. Each load blocks
/// that thread while it waits for its bridge call, so a slow request delays everything queued after
/// it.
/// </summary>
public sealed class LoadService : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly SessionBridgeClient _bridge;
    private readonly Func<string, SessionBridgeClient> _bridgeOf;
    private int _closed;

    public LoadService(SessionBridgeClient bridge, Func<string, SessionBridgeClient>? bridgeOf = null)
    {
        _bridge = bridge;
        // With no resolver, stream requests go to the same bridge as the session list.
        _bridgeOf = bridgeOf ?? (_ => bridge);
        new Thread(Pump) { IsBackground = true, Name = "Orchestratus.Load" }.Start();
    }

    public Task<IReadOnlyList<SessionInfo>> LoadSessionsAsync(int limit, CancellationToken ct = default) =>
        Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            // Cancellation is checked between stages, so a request already in flight still
            // completes before the cancel takes effect.
            string json = _bridge.GetSessionsTextAsync(limit, ct).GetAwaiter().GetResult();
            PerfLog.Write("запрос", clock.Elapsed.TotalMilliseconds, "список");
            ct.ThrowIfCancellationRequested();
            clock.Restart();
            var sessions = SessionBridgeClient.ParseSessions(json);
            PerfLog.Write("разбор", clock.Elapsed.TotalMilliseconds, "список");
            return sessions;
        }, ct);

    public Task<StreamSnapshot> LoadStreamAsync(string sessionId, CancellationToken ct = default) =>
        Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            string json = _bridgeOf(sessionId).GetEventsTextAsync(sessionId, ct).GetAwaiter().GetResult();
            PerfLog.Write("запрос", clock.Elapsed.TotalMilliseconds, "поток " + sessionId);
            ct.ThrowIfCancellationRequested();
            clock.Restart();
            var events = SessionBridgeClient.ParseEvents(json);
            PerfLog.Write("разбор", clock.Elapsed.TotalMilliseconds, "поток " + sessionId);
            ct.ThrowIfCancellationRequested();
            clock.Restart();
            // Builds from scratch. The null, -1 and 0 arguments match what BuildAsync passes when
            // there is no previous snapshot.
            var blocks = StreamBlockBuilder.Build(events, null, -1, 0, out int prompt, out int promptBlocks);
            PerfLog.Write("блоки", clock.Elapsed.TotalMilliseconds, "поток " + sessionId);
            return new StreamSnapshot
            {
                Events = events,
                Blocks = blocks,
                Signature = StreamBlockBuilder.SignatureOf(blocks),
                Prompt = prompt,
                PromptBlocks = promptBlocks
            };
        }, ct);

    public Task<StreamSnapshot> BuildAsync(IReadOnlyList<StreamEvent> events, StreamSnapshot? previous = null, CancellationToken ct = default) =>
        Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            // Continues from the previous snapshot's blocks and prompt values, when one is given.
            var blocks = StreamBlockBuilder.Build(events, previous?.Blocks, previous?.Prompt ?? -1, previous?.PromptBlocks ?? 0, out int prompt, out int promptBlocks);
            PerfLog.Write("блоки", clock.Elapsed.TotalMilliseconds, "поток " + events.Count);
            return new StreamSnapshot
            {
                Events = events,
                Blocks = blocks,
                Signature = StreamBlockBuilder.SignatureOf(blocks),
                Prompt = prompt,
                PromptBlocks = promptBlocks
            };
        }, ct);

    private Task<T> Run<T>(Func<T> work, CancellationToken ct)
    {
        // Continuations run off the pump thread, so awaiting code cannot stall the queue.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (ct.IsCancellationRequested)
        {
            result.SetCanceled(ct);
            return result.Task;
        }
        try
        {
            _queue.Add(() =>
            {
                // A request cancelled while it sat in the queue is never run.
                if (ct.IsCancellationRequested)
                {
                    result.SetCanceled(ct);
                    return;
                }
                try
                {
                    result.SetResult(work());
                }
                catch (OperationCanceledException error)
                {
                    // Prefers the exception's own token when that token was cancelled, and
                    // otherwise reports ct.
                    result.SetCanceled(error.CancellationToken.IsCancellationRequested ? error.CancellationToken : ct);
                }
                catch (Exception error)
                {
                    result.SetException(error);
                }
            });
        }
        catch (InvalidOperationException)
        {
            result.SetCanceled();
        }
        return result.Task;
    }

    private void Pump()
    {
        // After CompleteAdding, the loop drains the items already queued and then ends, which lets
        // the thread exit.
        foreach (Action task in _queue.GetConsumingEnumerable())
        {
            try
            {
                task();
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose()
    {
        // Makes sure CompleteAdding runs only once, even if Dispose is called concurrently.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }
        _queue.CompleteAdding();
    }
}

public sealed class StreamSnapshot
{
    public IReadOnlyList<StreamEvent> Events { get; init; } = Array.Empty<StreamEvent>();
    public IReadOnlyList<StreamBlock> Blocks { get; init; } = Array.Empty<StreamBlock>();
    public string Signature { get; init; } = "";
    public int Prompt { get; init; }
    public int PromptBlocks { get; init; }
}
