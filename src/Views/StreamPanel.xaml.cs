/*
 * Code-behind for the right-hand stream panel, a WPF UserControl that lists a session's messages
 * as blocks and can switch to editor tabs for files. This part wires the lists, tool bar, saved
 * per-session views and repaint timers in the constructor. It also keeps the frame, focus and
 * screen button state, and the session's running, occupied and read-only marks. Message deletion
 * runs in a fixed order. EnterDeleteMode opens only when CanDeleteMessages allows it, clicks
 * toggle event ids in _deleteMarks, and PaintMarks carries those ids onto events and blocks. The
 * trash button then turns the marks into DeleteRefs, confirms and raises DeleteRequested, and
 * FinishErase unpins the removed blocks and leaves the mode.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

/// <summary>
/// Правая панель "Поток": каталог сессий Claude Code целиком, от самой первой
/// до последней. Каждое сообщение — блок с полным текстом, прокручивается сам.
/// </summary>
public partial class StreamPanel : UserControl
{
    // Пустые подсказки панели — человеческим языком, как в остальном
    // интерфейсе, а не кодами и сообщениями об ошибках.
    private const string NoSessionHint = "Выберите сессию слева — покажу поток переписки.";

    private const string NoEventsHint = "В этой сессии пока нет событий.";

    private int _fillGeneration;

    private int _fillPending;

    /// <summary>
    /// Set by FocusStream when StreamList.Focus() returns false, so the panel remembers that focus
    /// could not be given to the list yet.
    /// </summary>
    private bool _focusPending;

    private System.Windows.Controls.ScrollViewer _viewer;
    private string _sessionId;

    /// <summary>Сессия занята: у неё идёт прогон.</summary>
    private bool _marksRunning;

    /// <summary>Сессия занята чужим коннектом.</summary>
    private bool _marksOccupied;

    /// <summary>Сессия с телефона: только просмотр, без инструментов ввода.</summary>
    private bool _readOnly;

    /// <summary>
    /// True between EnterDeleteMode and EndDeleteMode; while false, MarkOf reports DeleteMark.None
    /// for every block, even if ids are still stored.
    /// </summary>
    private bool _deleteMode;
    private bool _toolsLoading;

    /// <summary>Инструменты панели и их кнопки.</summary>
    private readonly ToolStore _tools = new();
    private readonly Dictionary<string, Button> _toolButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// StableIds of the events marked for deletion, compared ordinally; it is cleared both when the
    /// mode starts and when it ends, so marks never carry over between sessions of the mode.
    /// </summary>
    private readonly HashSet<string> _deleteMarks = new(StringComparer.Ordinal);

    /// <summary>Идёт загрузка сессии.</summary>
    private bool _loading;

    private IReadOnlyList<StreamEvent> _events;
    /// <summary>
    /// Blocks bound to StreamList; delete-bar counts, FinishErase and DeleteQuestion read only
    /// these, while DeleteRefs walks _all.
    /// </summary>
    private readonly ObservableCollection<StreamBlock> _blocks = new();
    private List<StreamBlock> _all = new();
    private string _signature = "";
    private readonly Dictionary<string, int> _eventIndex = new(StringComparer.Ordinal);

    /// <summary>Сигнатуры событий, как их показывал список до правки.</summary>
    private readonly Dictionary<string, string> _seenSignatures = new(StringComparer.Ordinal);

    /// <summary>Момент зажигания каждого добавленного события.</summary>
    private readonly Dictionary<string, long> _flashStamps = new(StringComparer.Ordinal);

    private readonly Dictionary<string, long> _flashedStamps = new(StringComparer.Ordinal);

    private readonly Dictionary<string, (string Text, long? Ts)> _grownPending = new(StringComparer.Ordinal);

    private long _flashSeq;

    /// <summary>Добавленные события ждут свою очередь: ровно, не толчком.</summary>
    private readonly List<StreamEvent> _pendingAppended = new();

    private readonly List<(int Index, StreamEvent Event)> _pendingUpdated = new();

    private bool _flushing;
    private bool _flushPending;
    private StreamSnapshot _snapshot;
    /// <summary>
    /// Debounce for PaintMarks: each frame resize while the search bar is open restarts a 120 ms
    /// timer, so marks are repainted once after resizing settles instead of on every size step.
    /// </summary>
    private readonly DispatcherTimer _marksRefresh;
    private Dictionary<StreamBlock, string> _turnKeys;
    private bool _onlyPinned;
    private bool _onlyUser;
    private readonly List<SearchHit> _hits = new();
    private int _hitIndex = -1;
    private TextBox _arrowBox;
    private StreamBlock _arrowBlock;

    private double _scrollTarget;
    private bool _scrollRunning;
    private DateTime _lastScrollFrame;
    private DateTime _lastWheelMoment;
    private DateTime _arrowHoldStarted;
    private DateTime _perfScrollWritten;

    /// <summary>Уровень детализации панели: 1 суть, 2 ход, 3 полностью.</summary>
    private int _detailLevel = 3;

    /// <summary>Индивидуальные уровни блоков сессии; ключ "" — сама сессия.</summary>
    private readonly Dictionary<string, int> _blockLevels = new(StringComparer.Ordinal);

    /// <summary>Индивидуальные уровни ротаций по ключу первого блока.</summary>
    private readonly Dictionary<string, int> _turnLevels = new(StringComparer.Ordinal);
    private VirtualizingStackPanel _items;
    private CancellationTokenSource _loadCts;
    private bool _restoring;
    private string _selectionPinKey = "";
    private string _selectionPinText = "";
    private StreamBlock _selectionPinBlock;
    private int _selectionPinStart;
    private int _selectionPinLength;

    // Закреплённые: хранилище, список, чипы и запоминаемый вид сессий.
    private readonly PinStore _pinStore = new();
    private readonly List<StreamPin> _pins = new();
    private readonly ObservableCollection<PinChipItem> _pinChips = new();
    private readonly Dictionary<string, SessionViewData> _views = new(StringComparer.Ordinal);

    /// <summary>
    /// Вкладки панели: слева закладка "Поток", дальше — взятые в редактор файлы.
    /// </summary>
    private bool _streamTab = true;
    private readonly List<FileTab> _fileTabs = new();
    private readonly ObservableCollection<FileTabItem> _fileTabItems = new();
    private int _tabsGeneration;
    private bool _wrapSync;
    private bool _suppressSelectionPin;
    private DispatcherTimer _noticeTimer;

    private bool _scrollBarHidden;

    public StreamPanel()
    {
        InitializeComponent();
        // Binding the three collections once here means later code only changes their contents; it
        // never reassigns ItemsSource.
        StreamList.ItemsSource = _blocks;
        PinsList.ItemsSource = _pinChips;
        FileTabs.ItemsSource = _fileTabItems;
        BuildToolsBar();
        PaintDetail();
        PaintTabs();
        ChipTip.EditorRequested = OpenFile;
        // Saved per-session views are copied into _views up front; duplicate keys from the store
        // simply overwrite earlier ones.
        foreach (var pair in ViewStore.Load())
        {
            _views[pair.Key] = pair.Value;
        }

        _marksRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _marksRefresh.Tick += (_, _) => { _marksRefresh.Stop(); PaintMarks(); };
        // Resizes are ignored unless the search bar is visible, because only search hit marks
        // depend on the frame size.
        Frame.SizeChanged += (_, _) =>
        {
            if (SearchBar.Visibility != Visibility.Visible)
            {
                return;
            }

            _marksRefresh.Stop();
            _marksRefresh.Start();
        };
        StreamList.Loaded += (_, _) => AttachViewer();
        // AddHandler on the list catches ScrollChanged and text SelectionChanged bubbling up from
        // the generated item containers, not only from the list itself.
        StreamList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        StreamList.AddHandler(TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(OnTextSelectionChanged));
        // Marks are repainted only once the generator reports ContainersGenerated, since before
        // that the item containers they are painted on do not exist.
        StreamList.ItemContainerGenerator.StatusChanged += (_, _) =>
        {
            if (StreamList.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
            {
                return;
            }

            PaintMarks();
        };
        // The panel starts empty with the prompt to pick a session; the screen button shows only
        // while the mouse is over the frame.
        ShowHint(NoSessionHint);
        Frame.MouseEnter += (_, _) => ShowScreenButton(true);
        Frame.MouseLeave += (_, _) => ShowScreenButton(false);
    }

    public LoadService Loads { get; set; } = null!;
    public Func<string, string, CancellationToken, Task<Core.Diff.ToolCall?>> CallLoader { get; set; } = null!;
    public Func<string, string, CancellationToken, Task<Core.Diff.SessionFile?>> FileReader { get; set; } = null!;

    /// <summary>Запись файла сессии.</summary>
    public Func<string, string, string, CancellationToken, Task> FileWriter { get; set; } = null!;

    /// <summary>Файлы сессии, открытые в редакторе.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<string>>> OpenFilesReader { get; set; } = null!;

    /// <summary>Запись списка файлов, открытых в редакторе.</summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<string>>> OpenFilesWriter { get; set; } = null!;

    /// <summary>Открыта вкладка файла, а не поток.</summary>
    public bool IsFileView => !_streamTab;

    /// <summary>Открыта ли сессия на телефоне.</summary>
    public Func<string, bool>? RemoteCheck { get; set; }

    /// <summary>Свободна ли сессия.</summary>
    public Func<string, bool>? FreeCheck { get; set; }

    /// <summary>Есть ли связь с телефоном.</summary>
    public Func<bool>? RemoteLinkCheck { get; set; }

    public event EventHandler<bool>? TransferRequested;
    public event EventHandler<bool>? BusyChanged;

    /// <summary>Панель поиска открыта: экранная кнопка прячется, никому не мешая.</summary>
    public bool IsSearchOpen => SearchBar.Visibility == Visibility.Visible;

    /// <summary>Нажата кнопка разворота панели.</summary>
    public event EventHandler? ScreenRequested;

    /// <summary>Цитата из выделенного текста.</summary>
    public event EventHandler<string>? QuoteRequested;

    /// <summary>Просьба показать дифф.</summary>
    public event EventHandler<Core.Diff.DiffRequest>? DiffRequested;

    public event EventHandler<Core.Diff.DiffRequest>? AraxisRequested;

    /// <summary>
    /// Maps the frame state to a brush resource: Active and Last have their own keys, and any other
    /// value falls back to FocusIdle.
    /// </summary>
    public void SetFrame(PanelFrame frame) => Frame.BorderBrush =
        (Brush)FindResource(frame switch
        {
            PanelFrame.Active => "FocusActive",
            PanelFrame.Last => "FocusLast",
            _ => "FocusIdle",
        });

    /// <summary>Фокус в поток или в редактор активной вкладки файла.</summary>
    public void FocusStream()
    {
        // On a file tab, focus goes to the editor of the tab whose item is active; if none is
        // active, or it has no editor, nothing is focused.
        if (!_streamTab)
        {
            var active = _fileTabs.FirstOrDefault(tab => tab.Item.IsActive);
            active?.Editor?.FocusEditor();
            return;
        }

        _focusPending = !StreamList.Focus();
    }

    public void RequestFocus() => FocusStream();

    private void ShowScreenButton(bool shown)
    {
        // While the search bar is open, a request to show the button is turned into hiding it.
        if (shown && SearchBar.Visibility == Visibility.Visible)
        {
            shown = false;
        }

        // Opacity and hit testing are switched instead of Visibility, so the button keeps its
        // place in the layout and becomes unclickable while transparent.
        ScreenButton.Opacity = shown ? 1 : 0;
        ScreenButton.IsHitTestVisible = shown;
    }

    private void SelectionQuote_Click(object sender, RoutedEventArgs e)
    {
        // Quotes the text remembered by the selection pin; an empty or null pin raises nothing.
        var text = _selectionPinText;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        QuoteRequested?.Invoke(this, text);
    }

    private void Screen_Click(object sender, RoutedEventArgs e)
        => ScreenRequested?.Invoke(this, EventArgs.Empty);

    public void SetScreen(bool expanded)
    {
        // Content glyph, tooltip and automation name are all switched together so screen readers
        // see the same state as the icon.
        ScreenButton.Content = expanded ? "\uE73F" : "\uE740";
        ScreenButton.ToolTip = expanded ? "Свернуть панель (Esc)" : "Развернуть на весь экран";
        AutomationProperties.SetName(ScreenButton, expanded ? "Свернуть панель" : "Развернуть панель");
    }

    /// <summary>Масть сессии из списка: пошло — кнопка "Остановить" в потоке нужна.</summary>
    public void SetSessionMarks(bool running, bool occupied)
    {
        // Stopped is true only on the transition from running to not running; the feed is rebuilt
        // then, and only at detail level 3 (full).
        var stopped = _marksRunning && !running;
        _marksRunning = running;
        _marksOccupied = occupied;
        UpdateMarks();
        if (stopped && _detailLevel == 3)
        {
            RebuildFeed();
        }
    }

    /// <summary>Сессия с телефона: только просмотр, ввода инструментов нет.</summary>
    public void SetReadOnly(bool readOnly)
    {
        // Setting the same value again does nothing, so the marks and the delete mode are not
        // touched needlessly.
        if (_readOnly == readOnly)
        {
            return;
        }

        _readOnly = readOnly;
        ReadOnlyMark.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
        ToolsItems.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        // Switching to read-only ends an open delete mode, because editing is not allowed in
        // view-only sessions.
        if (readOnly && _deleteMode)
        {
            EndDeleteMode();
        }
        UpdateMarks();
    }

    /// <summary>Без своего прогона на колонке "Остановить" — чужой коннект мешает.</summary>
    private void UpdateMarks()
    {
        // Stop shows only for a running session that is neither held by another connection nor
        // read-only; the foreign mark shows for any occupied session, read-only or not.
        StopButton.Visibility = _marksRunning && !_marksOccupied && !_readOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        ForeignStopMark.Visibility = _marksOccupied ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Удаление сообщений: пометки маркером, удаление — потоком ровным. ---

    /// <summary>Режим удаления сообщений включён.</summary>
    public bool IsDeleteMode => _deleteMode;

    /// <summary>Удалять можно только обычную сессию своей колонки без чужого коннекта и без прогона в этой программе.</summary>
    public bool CanDeleteMessages => !string.IsNullOrEmpty(_sessionId) && !_readOnly && !_marksRunning && !_marksOccupied;

    /// <summary>Режим удаления включили или выключили.</summary>
    public event EventHandler<bool>? DeleteModeChanged;

    /// <summary>Просьба удалить помеченное.</summary>
    public event EventHandler<IReadOnlyList<DeleteRef>>? DeleteRequested;

    /// <summary>Меню сессии: удаление сообщений и перенос сессии с телефона или на телефон.</summary>
    private void SessionMenu_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so the button's click does not bubble further once the menu
        // opens.
        e.Handled = true;
        var edit = CanDeleteMessages;
        SessionMenuDelete.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        // A missing FreeCheck or RemoteCheck counts as false. For example, a free session open on
        // the phone shows only "transfer local", and a free local session with a live phone link
        // shows only "transfer remote".
        var free = !string.IsNullOrEmpty(_sessionId) && FreeCheck?.Invoke(_sessionId) == true;
        var remote = free && RemoteCheck?.Invoke(_sessionId) == true;
        var transferable = free && !remote && RemoteLinkCheck?.Invoke() == true;
        SessionMenuTransferLocal.Visibility = remote ? Visibility.Visible : Visibility.Collapsed;
        SessionMenuTransferRemote.Visibility = transferable ? Visibility.Visible : Visibility.Collapsed;
        var any = edit || remote || transferable;
        // The empty placeholder item appears only when delete and both transfer items are all
        // hidden.
        SessionMenuEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        SessionMenu.PlacementTarget = SessionMenuButton;
        SessionMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        SessionMenu.IsOpen = true;
    }

    private void SessionMenuDelete_Click(object sender, RoutedEventArgs e) => EnterDeleteMode();

    private void SessionMenuTransferLocal_Click(object sender, RoutedEventArgs e)
        => TransferRequested?.Invoke(this, true);

    private void SessionMenuTransferRemote_Click(object sender, RoutedEventArgs e)
        => TransferRequested?.Invoke(this, false);

    public void EnterDeleteMode()
    {
        // Entering twice, or when deletion is not allowed, is a no-op.
        if (_deleteMode || !CanDeleteMessages)
        {
            return;
        }

        _deleteMode = true;
        // The selection pin, read popup and search are closed before repainting, so only delete
        // marks show on the list while the mode is on.
        _deleteMarks.Clear();
        HideSelectionPin();
        CloseReadPopup();
        CloseSearch(false);
        RefreshMarks();
        FocusStream();
        DeleteModeChanged?.Invoke(this, true);
    }

    public void EndDeleteMode()
    {
        if (!_deleteMode)
        {
            return;
        }

        _deleteMode = false;
        _deleteMarks.Clear();
        RefreshMarks();
        DeleteModeChanged?.Invoke(this, false);
    }

    /// <summary>Удаление прошло: закрепки помеченных сообщений снимаются.</summary>
    public void FinishErase()
    {
        // Collects every block with any mark, whole or partial, together with its parts' keys;
        // Distinct keeps a key shared by a block and a part from being unpinned twice.
        var removed = new List<string>();
        foreach (var block in _blocks)
        {
            if (block.Mark == DeleteMark.None)
            {
                continue;
            }

            removed.Add(block.Key);
            removed.AddRange(block.Parts.Select(part => part.Key));
        }
        foreach (var key in removed.Distinct())
        {
            Unpin(key);
        }

        EndDeleteMode();
    }

    /// <summary>Корзина: спросить подтверждение и попросить удалить помеченное.</summary>
    private void DeleteTrash_Click(object sender, RoutedEventArgs e)
    {
        if (!_deleteMode)
        {
            return;
        }

        // With nothing marked, no dialog opens.
        var refs = DeleteRefs();
        if (refs.Count == 0)
        {
            return;
        }

        var confirm = new ConfirmWindow(DeleteQuestion()) { Owner = Window.GetWindow(this) };
        // Deletion is requested only if the dialog returns true and also reports Confirmed; any
        // other close cancels it.
        if (confirm.ShowDialog() != true || !confirm.Confirmed)
        {
            return;
        }

        DeleteRequested?.Invoke(this, refs);
    }

    /// <summary>Вопрос подтверждения: сколько помечено и отрывок первого непустого текста.</summary>
    private string DeleteQuestion()
    {
        var marked = _blocks.Where(block => block.Mark != DeleteMark.None).ToList();
        // The snippet is the first marked block whose text is not blank; line breaks become
        // spaces, and text over 160 characters is cut to 160 plus an ellipsis.
        var snippet = marked.Select(block => block.FullText).FirstOrDefault(text => text.Trim().Length > 0);
        var question = $"Удалить помеченное: {marked.Count} ({Blocks(marked.Count)})?";
        if (snippet is not null)
        {
            snippet = snippet.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (snippet.Length > 160)
            {
                snippet = snippet[..160] + "…";
            }
            question += $"\n\n«{snippet}»";
        }

        return question + "\n\nИз переписки это исчезнет безвозвратно: модель этих сообщений больше не увидит.\nКопия файла сессии останется рядом с ним.";
    }

    /// <summary>
    /// Russian plural form for "block": 1 and 21 give "блок", 3 and 24 give "блока", and 5, 11, 12
    /// and 112 give "блоков", because 11–14 in the last two digits always take the plural form.
    /// </summary>
    private static string Blocks(int count)
    {
        var tens = count % 100;
        if (tens is >= 11 and <= 14)
        {
            return "блоков";
        }

        return (count % 10) switch
        {
            1 => "блок",
            2 or 3 or 4 => "блока",
            _ => "блоков",
        };
    }

    /// <summary>Адреса помеченного для удаления: вызовы — по id вызова, тексты — по номеру записи.</summary>
    private IReadOnlyList<DeleteRef> DeleteRefs()
    {
        // Walks _all rather than the visible list, so marked events in blocks not currently shown
        // are deleted too.
        var refs = new List<DeleteRef>();
        foreach (var block in _all)
        {
            foreach (var ev in EventsOf(block))
            {
                if (!_deleteMarks.Contains(ev.StableId))
                {
                    continue;
                }

                // Tool events are addressed by call id with an empty record source and -1; a tool
                // event without a call id produces no ref.
                if (ev.IsTool)
                {
                    if (ev.CallId.Length > 0)
                    {
                        refs.Add(new DeleteRef(string.Empty, -1, "tool", ev.CallId));
                    }
                    continue;
                }

                // Text and thinking are addressed from an Id of the form prefix#number: for
                // example "abc#17" gives source "abc" and record 17. An Id with no '#', a '#' at
                // position 0 or a non-numeric tail is skipped.
                var cut = ev.Id.LastIndexOf('#');
                if (cut > 0 && int.TryParse(ev.Id[(cut + 1)..], out var record))
                {
                    refs.Add(new DeleteRef(
                        ev.Id[..cut],
                        record,
                        ev.IsThinking ? "thinking" : "text",
                        string.Empty));
                }
            }
        }

        return refs;
    }

    /// <summary>
    /// Yields the block's own message first, if it has one, then each of its badge events.
    /// </summary>
    private static IEnumerable<StreamEvent> EventsOf(StreamBlock block)
    {
        if (block.Message is { } message)
        {
            yield return message;
        }

        foreach (var badge in block.Badges)
        {
            yield return badge;
        }
    }

    /// <summary>
    /// Both lists are painted because a block can sit in _all without being in _blocks; the delete
    /// bar is refreshed last from the new marks.
    /// </summary>
    private void RefreshMarks()
    {
        foreach (var block in _all)
        {
            PaintMarks(block);
        }
        foreach (var block in _blocks)
        {
            PaintMarks(block);
        }
        UpdateDeleteBar();
    }

    /// <summary>
    /// Copies each event's marked state from _deleteMarks, then recomputes the block mark; badge
    /// blocks also regroup so their groups show the new marks.
    /// </summary>
    private void PaintMarks(StreamBlock block)
    {
        foreach (var ev in EventsOf(block))
        {
            ev.IsMarked = _deleteMarks.Contains(ev.StableId);
        }

        block.Mark = MarkOf(block);
        if (block.IsBadges)
        {
            block.RefreshGroups();
        }
    }

    /// <summary>
    /// Counts how many of the block's EventIds are marked. For example, with 3 ids, 1 marked gives
    /// Part and 3 marked give All; with none marked, or no ids at all, it gives None.
    /// </summary>
    private DeleteMark MarkOf(StreamBlock block)
    {
        if (!_deleteMode || block.EventIds.Count == 0)
        {
            return DeleteMark.None;
        }

        var count = 0;
        foreach (var id in block.EventIds)
        {
            if (_deleteMarks.Contains(id))
            {
                count++;
            }
        }

        if (count == 0)
        {
            return DeleteMark.None;
        }

        return count == block.EventIds.Count ? DeleteMark.All : DeleteMark.Part;
    }

    /// <summary>
    /// The trash is enabled only in delete mode with at least one visible block marked; otherwise
    /// it is dimmed to 0.35 and its tooltip says nothing is marked.
    /// </summary>
    private void UpdateDeleteBar()
    {
        DeleteTrash.Visibility = _deleteMode ? Visibility.Visible : Visibility.Collapsed;
        var selected = _blocks.Count(block => block.Mark != DeleteMark.None);
        var enabled = _deleteMode && selected > 0;
        DeleteTrash.IsEnabled = enabled;
        DeleteTrash.Opacity = enabled ? 1 : 0.35;
        DeleteTrash.ToolTip = enabled ? $"Удалить помеченное: {selected}" : "Ничего не помечено";
    }

    /// <summary>
    /// Climbs from the clicked element up to its ListBoxItem. The nearest StreamBlock data context
    /// gives the block, and the nearest StreamEvent or BadgeGroup context gives the ids to toggle.
    /// Stopping at the item keeps the walk from reaching the list's own data context.
    /// </summary>
    private void MarkAt(DependencyObject source)
    {
        StreamBlock? block = null;
        IReadOnlyList<string>? ids = null;
        foreach (var element in Ancestors(source))
        {
            if (block is null
                && element is FrameworkElement owner
                && owner.DataContext is StreamBlock found)
            {
                block = found;
            }

            if (ids is null && element is FrameworkElement group)
            {
                if (group.DataContext is StreamEvent ev)
                {
                    ids = new[] { ev.StableId };
                }
                else if (group.DataContext is BadgeGroup badges)
                {
                    ids = badges.Calls.Select(call => call.StableId).ToList();
                }
            }

            if (element is ListBoxItem)
            {
                break;
            }
        }

        if (block is null)
        {
            return;
        }

        // With no event or group hit, the whole block is toggled, except a badge block above level
        // 3, where a click outside a group marks nothing.
        ids ??= block.IsBadges && block.Level > 3 ? null : block.EventIds;
        if (ids is null)
        {
            return;
        }

        ToggleEvents(block, ids);
    }

    private void ToggleEvents(StreamBlock block, IReadOnlyList<string> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }

        // Badge blocks below level 3 ignore marking, since their individual calls are not shown
        // there.
        if (block.IsBadges && block.Level < 3)
        {
            return;
        }

        // If every id is already marked, the click unmarks them all; otherwise it marks them all.
        // For example, with ids {a, b} and only a marked, both become marked, and the next click
        // clears both.
        var all = true;
        foreach (var id in ids)
        {
            if (!_deleteMarks.Contains(id))
            {
                all = false;
                break;
            }
        }

        foreach (var id in ids)
        {
            if (all)
            {
                _deleteMarks.Remove(id);
            }
            else
            {
                _deleteMarks.Add(id);
            }
        }

        PaintMarks(block);
        UpdateDeleteBar();
    }

    private static IEnumerable<DependencyObject> Ancestors(DependencyObject? source)
    {
        var current = source;
        while (current is not null)
        {
            yield return current;
            // Visual and 3D elements use the visual parent, and anything else, such as text
            // content elements, uses the logical parent, so a click on a Run inside a text box can
            // still climb up to its block.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
    }
}
