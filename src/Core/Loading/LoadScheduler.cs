/*
 * Runs each registered async job on every tick of a shared three-second DispatcherTimer. If a
 * job's previous run has not finished, that tick skips it instead of queuing it. Exceptions from a
 * job are swallowed, so the other jobs keep being polled.
 */
using System.Windows.Threading;

namespace Orchestratus.Core.Loading;

// Общий таймер опроса: раз в три секунды запускает работу каждого потребителя.
// Если прежний запуск потребителя ещё не закончился, новый для него пропускается.
public sealed class LoadScheduler : IDisposable
{
    private sealed class Consumer
    {
        public Func<Task> Work { get; init; } = () => Task.CompletedTask;
        public bool Running { get; set; }
    }

    private readonly DispatcherTimer _timer;
    private readonly Dictionary<string, Consumer> _consumers = new(StringComparer.Ordinal);
    private bool _firing;

    public LoadScheduler()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => Fire();
    }

    /// <summary>
    /// Adding under an existing name replaces that consumer, and the new one starts with Running
    /// false.
    /// </summary>
    public void Add(string name, Func<Task> work) => _consumers[name] = new Consumer { Work = work };

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    private void Fire()
    {
        if (_firing)
        {
            return;
        }
        _firing = true;
        try
        {
            foreach (Consumer consumer in _consumers.Values)
            {
                if (consumer.Running)
                {
                    continue;
                }
                consumer.Running = true;
                // The task is not awaited, so a slow job does not hold up the others. Running
                // stays true until the finally block in RunAsync clears it.
                _ = RunAsync(consumer);
            }
        }
        finally
        {
            _firing = false;
        }
    }

    private static async Task RunAsync(Consumer consumer)
    {
        try
        {
            await consumer.Work();
        }
        catch (Exception)
        {
            // Сбой одного потребителя не должен останавливать опрос.
        }
        finally
        {
            consumer.Running = false;
        }
    }

    public void Dispose() => _timer.Stop();
}
