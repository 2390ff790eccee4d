using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Views;

/// <summary>
/// Окно сервера: версия и память моста, сессии с пометкой «у кого замок», журнал. Читает их командами
/// <see cref="SessionBridgeClient"/>, которые не меняют состояние сервера, поэтому открывать его не
/// страшно. Новые сессии сюда не просятся: решения принимает клиент, которому они нужны.
/// </summary>
public partial class ServerWindow : Window
{
    private readonly SessionBridgeClient _bridge;
    private readonly DispatcherTimer _timer;

    private string _sessionsSignature = "";

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so a plain flag is enough. A tick that comes while a
    /// slow request is still awaited is dropped, not queued.
    /// </summary>
    private bool _refreshing;

    /// <summary>Сессии обновляем не на каждом заходе, иначе список вечно перерисовывается.</summary>
    private int _tick;

    private bool _closed;

    public ServerWindow(SessionBridgeClient bridge)
    {
        InitializeComponent();
        _bridge = bridge;
        Title = "Orchestratus — сервер";

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) =>
        {
            // The first refresh finishes before the timer starts, so the first tick comes two
            // seconds after it.
            await RefreshAsync();
            // A window closed while that refresh was awaited starts no timer.
            if (!_closed) _timer.Start();
        };
        // Stops ticks from querying the bridge after the window is gone.
        Closed += (_, _) => { _closed = true; _timer.Stop(); };
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
            return;
        _refreshing = true;
        // Tick 0 is included, so sessions load at once and then on every third refresh, about
        // every six seconds.
        var withSessions = _tick % 3 == 0;
        _tick++;
        try
        {
            // Карточка несёт и журнал: одного запроса хватает на оба.
            var card = await _bridge.GetServerCardAsync(200);
            ShowServer(card);
            ShowLog(card.Log);

            if (withSessions)
            {
                var sessions = await _bridge.GetSessionsAsync(200);
                ShowSessions(sessions);
            }
        }
        catch (Exception ex)
        {
            // Only the header line changes. Memory, sessions and log keep their last values.
            ServerLine.Text = "Сервер не отвечает: " + ex.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void ShowServer(SessionBridgeClient.ServerCard card)
    {
        var version = card.Version.Length > 0 ? card.Version : "неизвестна";
        // A zero or negative port means the card carried none.
        var address = card.Port > 0 ? "127.0.0.1:" + card.Port.ToString(CultureInfo.InvariantCulture) : "адрес неизвестен";
        var id = card.Id.Length > 0 ? card.Id : "нет";
        ServerLine.Text = $"Orchestratus {version} · сервер {id} · {address} · клиентов: {card.Clients}";

        var memory = card.Memory;
        var caches = card.Caches;
        MemoryLine.Text = memory != null
            ? $"Память: {Megabytes(memory.Rss)}, куча {Megabytes(memory.HeapUsed)} · " +
              $"кэш: события {caches?.Events ?? 0}, переписки {caches?.Messages ?? 0}"
            : "Память моста неизвестна.";
    }

    private void ShowSessions(IReadOnlyList<SessionInfo> sessions)
    {
        var rows = sessions.Select(info => new ServerSessionRow(
            info.Id,
            info.Title,
            StatusText(info),
            HolderText(info))).ToList();

        // Reassigning ItemsSource rebuilds the list, losing selection and scroll, so it is done
        // only when some field changed.
        var signature = string.Join("\n", rows.Select(row => string.Join("\t", row.Id, row.Title, row.Status, row.Holder)));
        if (string.Equals(signature, _sessionsSignature, StringComparison.Ordinal))
            return;
        _sessionsSignature = signature;

        Sessions.ItemsSource = rows;
    }

    private static string StatusText(SessionInfo info)
    {
        if (info.IsPlanned)
            return "запланирована";
        var status = info.Status.Length > 0 ? info.Status : "нет данных";
        // Идущий ход отмечается отдельно: без этой отметки сессия выглядит холостой.
        return info.IsRunning ? status + " · идёт ход" : status;
    }

    private static string HolderText(SessionInfo info) =>
        info.Holder switch
        {
            "selected" or "ours" => "этот клиент",
            "remote-selected" => "другой клиент",
            "foreign" => "чужой процесс Cline",
            _ => "свободна"
        };

    private void ShowLog(SessionBridgeClient.ServerLog? log)
    {
        LogHint.Text = log == null || log.Path.Length == 0 ? "Журнал ещё не написан." : "Файл: " + log.Path;
        var text = log == null ? "" : string.Join(Environment.NewLine, log.Lines);
        if (string.Equals(LogBox.Text, text, StringComparison.Ordinal))
            return;

        // Новые строки в конце журнала — прокручиваем к концу, только если пользователь и так был там,
        // а не полез разглядывать старые записи.
        var atEnd = LogBox.ExtentHeight <= 0 ||
                    LogBox.VerticalOffset + LogBox.ViewportHeight >= LogBox.ExtentHeight - 4;
        LogBox.Text = text;
        if (atEnd)
            LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Example: 52428800 bytes gives "50.0 МБ". Zero or negative gives a dash.
    /// </summary>
    private static string Megabytes(long bytes) =>
        bytes > 0 ? (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ" : "—";

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        e.Handled = true;
        Close();
    }

    /// <summary>Строка списка сессий сервера: три короткие подписи и кто держит замок.</summary>
    public sealed record ServerSessionRow(string Id, string Title, string Status, string Holder);
}
