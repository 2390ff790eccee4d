/*
 * Shows the session column as a WPF control: rows come from the local bridge and, when a second
 * server is linked, from that server too. Both sets are merged into _sessions, filtered by name,
 * archive and favorites, and written into the bound _items collection through SessionListUpdater
 * together with group headers. Data arrives in two ways. RefreshAsync polls and shares one refresh
 * at a time. ApplyRows takes pushed snapshots. Every per-session request goes through BridgeFor,
 * which picks the client of the server that owns the row. Selection is driven by hand from the
 * preview mouse handlers, and _restoringSelection keeps programmatic changes from being reported
 * as user choices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orchestratus.Core;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

/// <summary>
/// Колонка сессий: список с группами, фильтрами, контекстным меню и свёрнутым режимом.
/// Строки приходят из bridge, при связи со второй машиной — и с неё.
/// </summary>
public partial class SessionListPanel : UserControl
{
	/// <summary>
	/// Local bridge client. Every session not routed to the linked server uses it, and Stop
	/// disposes it.
	/// </summary>
	private readonly SessionBridgeClient _bridge = new();
	/// <summary>
	/// Set before the first await, so the archive migration is tried at most once per panel, even
	/// when it fails part way.
	/// </summary>
	private bool _archiveMoved;
	/// <summary>
	/// One-shot flag for the group migration. It is set only once legacy entries exist.
	/// </summary>
	private bool _groupsMoved;
	private readonly GroupStore _groups = new();
	private readonly ArchiveStore _archive = new();
	/// <summary>
	/// Linked second server. It is null while there is no link, and _remoteId then stays empty.
	/// _remoteId is the server id from ConnectAsync, and BridgeFor matches it against
	/// SessionInfo.Server.
	/// </summary>
	private SessionBridgeClient? _remote;
	private string _remoteId = "";
	/// <summary>
	/// Bound to the ListBox and holds both header items and session items. SessionListUpdater.Apply
	/// updates it in place, so item objects can be replaced across refreshes.
	/// </summary>
	private readonly ObservableCollection<SessionItem> _items = new();
	private bool _showTime = true;
	/// <summary>
	/// The refresh in flight. While it is not null, RefreshAsync hands back this same task instead
	/// of starting another. The finally block of RefreshCoreAsync clears it.
	/// </summary>
	private Task? _refreshRunning;
	/// <summary>
	/// Loaded can fire more than once for a WPF control. This flag limits the first connect and
	/// refresh to one run.
	/// </summary>
	private bool _started;
	private bool _collapsed;
	private bool _groupFavorites;
	private bool _showArchived;
	private bool _autoExpand;
	/// <summary>
	/// True only when AutoWatchTick expanded the panel. Only then does moving the mouse away
	/// collapse it again. Any manual collapse, expand, click or context menu clears it.
	/// </summary>
	private bool _autoExpanded;
	/// <summary>
	/// Id of the last opened session. It pins that row against the filters and refills an empty
	/// selection. It is also the fallback target for the cursor and for new-session grouping.
	/// </summary>
	private string? _savedSelection;
	/// <summary>
	/// Keyboard selection mode. While it is on, real selection is kept empty and _cursor marks a
	/// row through IsCursor instead.
	/// </summary>
	private bool _selecting;
	private SessionItem? _cursor;
	/// <summary>
	/// Delay before archived rows disappear while the archive is hidden. Ids in _archivePending
	/// stay visible until it ticks, and then one Rebuild hides them all.
	/// </summary>
	private readonly DispatcherTimer _archiveHide;
	private readonly HashSet<string> _archivePending = new(StringComparer.Ordinal);
	/// <summary>
	/// True when the right click hit a header or empty space. ContextSessions then returns nothing
	/// and the menu is cancelled.
	/// </summary>
	private bool _contextOnGroup;
	/// <summary>
	/// Anchor for Shift ranges. It is dropped when its item leaves _items.
	/// </summary>
	private SessionItem? _selectionAnchor;
	/// <summary>
	/// Press and drag state from mouse down. Mouse up or mouse move consumes it, whichever comes
	/// first.
	/// </summary>
	private SessionItem? _dragSession;
	private SessionItem? _pressItem;
	private bool _pressCtrl;
	private bool _pressShift;
	private System.Windows.Point _dragStart;
	private bool _dragArmed;
	private ScrollViewer? _listViewer;
	/// <summary>
	/// Ticks about every 16 ms while a wheel scroll eases the viewer toward _listTarget.
	/// </summary>
	private readonly DispatcherTimer _listScroll;
	private double _listTarget;
	/// <summary>
	/// Window-relative X, in pixels, at or below which the pointer counts as being at the left edge
	/// for auto-expand.
	/// </summary>
	private const double LeftEdgeZone = 12.0;
	// Сколько сессий запрашивать у моста за один опрос.
	private const int SessionLimit = 200;
	/// <summary>
	/// Merged rows: local rows followed by remote rows. Routing, pinning, titles and holder checks
	/// all read this list.
	/// </summary>
	private IReadOnlyList<SessionInfo> _sessions = Array.Empty<SessionInfo>();
	private IReadOnlyList<SessionInfo> _localSessions = Array.Empty<SessionInfo>();
	/// <summary>
	/// Rows of the linked server. They are reset on every refresh and on disconnect, so a dropped
	/// link leaves none behind.
	/// </summary>
	private IReadOnlyList<SessionInfo> _remoteRows = Array.Empty<SessionInfo>();
	/// <summary>
	/// Address and token last read from RemoteStore. ApplyRemoteSettingsAsync compares against them
	/// to tell whether the settings really changed.
	/// </summary>
	private string _appliedAddress = "";
	private string _appliedToken = "";
	/// <summary>
	/// While true, SessionList_SelectionChanged ignores the change. This keeps updater and restore
	/// operations from saving a selection or raising SessionSelected.
	/// </summary>
	private bool _restoringSelection;
	/// <summary>
	/// Single-row target when the right-clicked row is outside the selection. Null means the
	/// current selection is the target.
	/// </summary>
	private List<SessionItem>? _contextTargets;
	/// <summary>
	/// Selected ids captured at right-button down. The ListBox may move the selection on a right
	/// click, and this snapshot is used to put it back.
	/// </summary>
	private HashSet<string>? _selectionBeforeContext;
	/// <summary>
	/// Polls the mouse position for auto-expand. It runs only while auto-expand is on.
	/// </summary>
	private readonly DispatcherTimer _autoWatch = new() { Interval = TimeSpan.FromMilliseconds(100) };

	/// <summary>
	/// Row height at scale 1. RowHeightFor scales it and rounds to half a pixel. For factor 1.1:
	/// 25×1.1×2 = 55, rounded 55, /2 = 27.5. For factor 0.6: 30/2 = 15, which is lifted to the 16
	/// minimum.
	/// </summary>
	private const double BaseRowHeight = 25.0;

	/// <summary>Высота строки списка при текущем масштабе шрифта, округлённая до половины пикселя.</summary>
	private static double RowHeightFor(double factor) =>
		Math.Max(16.0, Math.Round(BaseRowHeight * factor * 2) / 2);

	public SessionBridgeClient Bridge => _bridge;
	/// <summary>
	/// Built in the constructor with BridgeFor as its router, so loads for a remote session go to
	/// that server.
	/// </summary>
	public LoadService Loads { get; }

	/// <summary>
	/// Bound row height. ReapplyFont sets it from RowHeightFor; it starts at BaseRowHeight.
	/// </summary>
	public double RowHeight
	{
		get => (double)GetValue(RowHeightProperty);
		set => SetValue(RowHeightProperty, value);
	}
	public static readonly DependencyProperty RowHeightProperty =
		DependencyProperty.Register(nameof(RowHeight), typeof(double), typeof(SessionListPanel), new PropertyMetadata(BaseRowHeight));

	/// <summary>
	/// Current font factor, set by ReapplyFont before FontZoom runs.
	/// </summary>
	public double Scale
	{
		get => (double)GetValue(ScaleProperty);
		set => SetValue(ScaleProperty, value);
	}
	public static readonly DependencyProperty ScaleProperty =
		DependencyProperty.Register(nameof(Scale), typeof(double), typeof(SessionListPanel), new PropertyMetadata(1.0));

	public bool IsCollapsed => _collapsed;
	public event EventHandler<bool>? CollapsedChanged;

	public event EventHandler<SessionItem?>? SessionSelected;
	public event EventHandler? SelectionClicked;
	public event EventHandler? GroupToggled;
	public event EventHandler? EditCancelled;
	public event EventHandler? EditCommitted;

	/// <summary>
	/// Takes the ListBox's SelectedItem when that is a session. When a header is selected, it falls
	/// back to the last selected session. It is null when nothing is selected.
	/// </summary>
	public SessionItem? CurrentSession => SessionList.SelectedItem is SessionItem selected && selected.IsSession
		? selected
		: SelectedSessions().LastOrDefault();
	/// <summary>
	/// Covers remote rows too, because _sessions is the merged list.
	/// </summary>
	public bool AnyRunning => _sessions.Any(row => row.IsRunning);

	public event EventHandler<bool>? BusyChanged;
	public event EventHandler<string>? SessionCreated;
	public event EventHandler? SessionsRefreshed;
	public event EventHandler? FiltersChanged;

	public SessionListPanel()
	{
		InitializeComponent();
		// Loads must exist before the first refresh, because RefreshCoreAsync reads through it.
		Loads = new LoadService(_bridge, BridgeFor);
		SessionList.ItemsSource = _items;
		// Read before the first refresh, so pinning and the empty-selection fallback already see
		// the last opened session.
		_savedSelection = SelectionStore.Load();
		// Each Checked/Unchecked pair calls a setter that returns early on an unchanged value.
		// Setting IsChecked from ApplyFilters therefore causes no extra rebuild.
		StarGroupToggle.Checked += (_, _) => SetGroupFavorites(true);
		StarGroupToggle.Unchecked += (_, _) => SetGroupFavorites(false);
		ArchiveToggle.Checked += (_, _) => SetShowArchived(true);
		ArchiveToggle.Unchecked += (_, _) => SetShowArchived(false);
		TimeToggle.Checked += (_, _) => SetShowTime(true);
		TimeToggle.Unchecked += (_, _) => SetShowTime(false);
		AutoExpandToggle.Checked += (_, _) => SetAutoExpand(true);
		AutoExpandToggle.Unchecked += (_, _) => SetAutoExpand(false);
		_autoWatch.Tick += AutoWatchTick;
		// Click is raised only by user interaction, not when IsChecked is set in code.
		// PanelTouched therefore marks only manual toggles.
		StarGroupToggle.Click += (_, _) => PanelTouched?.Invoke(this, EventArgs.Empty);
		ArchiveToggle.Click += (_, _) => PanelTouched?.Invoke(this, EventArgs.Empty);
		TimeToggle.Click += (_, _) => PanelTouched?.Invoke(this, EventArgs.Empty);
		AutoExpandToggle.Click += (_, _) => PanelTouched?.Invoke(this, EventArgs.Empty);
		_listScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
		_listScroll.Tick += (_, _) => ScrollListFrame();
		SessionList.PreviewMouseWheel += SessionList_PreviewMouseWheel;
		// The inner ScrollViewer exists only after the template is applied. Until then _listViewer
		// is null, and the wheel and font handlers skip scrolling.
		SessionList.Loaded += (_, _) => _listViewer = FindChild<ScrollViewer>(SessionList);
		_archiveHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
		// A single tick hides every pending id at once, because StartArchiveHide restarts the
		// timer on each new archive.
		_archiveHide.Tick += (_, _) =>
		{
			_archiveHide.Stop();
			// Архивированные уже убраны/потускнели — чистим очередь и перестраиваем список.
			_archivePending.Clear();
			Rebuild(preserveSelection: true);
		};
		Loaded += OnLoaded;
	}

	/// <summary>Переключить показ архивных сессий. Панель не трогает Settings сама,
	/// она шлёт FiltersChanged.</summary>
	public void SetShowArchived(bool value)
	{
		// The early return keeps ApplyFilters and the toggle handlers from rebuilding and raising
		// FiltersChanged when the value is already in force.
		if (_showArchived == value) return;
		_showArchived = value;
		Rebuild(preserveSelection: true);
		FiltersChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Переключить показ только избранных сессий.</summary>
	public void SetGroupFavorites(bool value)
	{
		// Same guard as SetShowArchived. Rebuild then narrows the list through VisibleSessions.
		if (_groupFavorites == value) return;
		_groupFavorites = value;
		Rebuild(preserveSelection: true);
		FiltersChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool IsShowingArchived => _showArchived;
	public bool IsGroupingFavorites => _groupFavorites;
	public bool IsShowingTime => _showTime;
	public bool IsAutoExpanding => _autoExpand;

	/// <summary>Бейдж «время и статус» строки.</summary>
	public void SetShowTime(bool value)
	{
		// Only the time badge changes, but CurrentLayout carries _showTime, so the layout is
		// reapplied.
		if (_showTime == value) return;
		_showTime = value;
		Rebuild(preserveSelection: true);
		FiltersChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Авторазворот свёрнутой панели: подвела мышь к левому краю окна — развернулась,
	/// увела — свернулась. Только позиция мыши: фокус не крадётся.</summary>
	public void SetAutoExpand(bool value)
	{
		// The IsChecked assignment below re-enters this method through the toggle handler. The
		// guard stops that second call because _autoExpand is already updated.
		if (_autoExpand == value) return;
		_autoExpand = value;
		// Turning the feature off clears the flag, so a panel the watcher expanded stays expanded.
		if (!value) _autoExpanded = false;
		AutoExpandToggle.IsChecked = value;
		FiltersChanged?.Invoke(this, EventArgs.Empty);
		if (value) _autoWatch.Start();
		else _autoWatch.Stop();
	}

	/// <summary>
	/// Reads the pointer relative to the window. It counts as inside when it falls in a rectangle
	/// at the window origin the size of the panel plus 2 px, and as at the edge when X ≤ 12. For a
	/// 240 px wide panel, X = 200 is inside. X = 300 is neither inside nor at the edge, so a
	/// watcher-expanded panel collapses.
	/// </summary>
	private void AutoWatchTick(object? sender, EventArgs e)
	{
		// A hidden panel never expands or collapses through the watcher.
		if (!IsVisible) return;
		var window = Window.GetWindow(this);
		if (window == null) return;
		var p = Mouse.GetPosition(window);
		bool inside = p.X >= 0 && p.X <= ActualWidth + 2 && p.Y >= 0 && p.Y <= ActualHeight + 2;
		bool edge = p.X <= LeftEdgeZone;
		if (_collapsed)
		{
			// A collapsed panel expands on either condition and remembers that the watcher did it.
			if (!inside && !edge) return;
			_autoExpanded = true;
			SetCollapsed(false);
		}
		else if (_autoExpanded && !inside && !edge)
		{
			_autoExpanded = false;
			SetCollapsed(true);
		}
	}

	/// <summary>Применить флаги фильтров списка.</summary>
	public void ApplyFilters(bool archived, bool favorites, bool showTime, bool autoExpand)
	{
		// Each assignment fires Checked or Unchecked, which routes to the matching Set method.
		// PanelTouched is not raised, because no Click happens.
		ArchiveToggle.IsChecked = archived;
		StarGroupToggle.IsChecked = favorites;
		TimeToggle.IsChecked = showTime;
		AutoExpandToggle.IsChecked = autoExpand;
	}

	/// <summary>Уход фокуса: закрыть открытое имя.</summary>
	public void CommitActiveEdit(DependencyObject? source)
	{
		// At most one item is expected to be in edit mode. The first one found is the one
		// committed.
		var item = _items.FirstOrDefault(item => item.IsEditing);
		if (item is null) return;
		if (IsInsideEditor(source, item)) return;  // фокус в самой форме переименования — её закоммитит колбэк
		// No realized container means the row is virtualized away. With no editor to commit, only
		// the flag is dropped.
		if (SessionList.ItemContainerGenerator.ContainerFromItem(item) is not ListBoxItem container)
		{
			item.IsEditing = false;
			return;
		}
		// Headers and session rows have separate editor controls, and each commits its own edit.
		if (item.IsHeader)
		{
			FindChild<SessionGroupHeader>(container)?.CommitEdit();
			return;
		}
		FindChild<SessionRow>(container)?.CommitEdit();
	}

	/// <summary>
	/// Walks up from the focus source to the nearest TextBox and checks that it edits this very
	/// item. A TextBox bound to another item does not count.
	/// </summary>
	private static bool IsInsideEditor(DependencyObject? source, SessionItem item)
	{
		var box = FindAncestor<TextBox>(VisualSource(source));
		return box is not null && ReferenceEquals(box.DataContext, item);
	}

	/// <summary>
	/// A fresh snapshot on every call. PinnedIds is recomputed, so pinning follows the current
	/// _savedSelection.
	/// </summary>
	private SessionListLayout CurrentLayout() => new(
		_groupFavorites,
		_groups.Groups,
		_groups.FavoritesCollapsed,
		_groups.OthersCollapsed,
		_showTime,
		PinnedIds());

	/// <summary>
	/// Runs once per panel. After the first refresh, selection mode places the cursor; otherwise
	/// the stored selection is reopened.
	/// </summary>
	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		if (_started) return;
		_started = true;
		SetStatus("Подключаюсь к Cline…");
		await RefreshAsync();
		if (_selecting) EnsureCursor();
		else RestoreSavedSelection();
	}

	private void RestoreSavedSelection()
	{
		// Reads the store again rather than _savedSelection. If the id is missing or its row is
		// filtered out, nothing is selected.
		var id = SelectionStore.Load();
		if (string.IsNullOrEmpty(id)) return;
		var row = _items.FirstOrDefault(row => row.IsSession && row.Id == id);
		if (row is null) return;
		// The change is not suppressed, so SelectionChanged fires. It saves the id, clears IsNew,
		// sends the read mark and raises SessionSelected.
		SessionList.SelectedItems.Clear();
		SessionList.SelectedItems.Add(row);
		SessionList.ScrollIntoView(row);
	}

	/// <summary>Разовый перенос меток локального архива на сервер.</summary>
	private async Task MoveArchiveToServerAsync()
	{
		// The flag is set before any await, so a failed migration is not retried. Local ids are
		// cleared by MarkMoved only after every id went through.
		if (_archiveMoved) return;
		_archiveMoved = true;
		var ids = _archive.Ids.ToList();
		if (ids.Count == 0) return;
		foreach (var raw in ids)
		{
			// Each id is reduced with SessionKeys.Bare and always sent to the local bridge, even
			// when a second server is linked.
			try { await _bridge.SetArchivedAsync(SessionKeys.Bare(raw), true); }
			catch (Exception ex)
			{
				SetStatus("Метки архива не перенеслись: " + ex.Message, error: true);
				return;
			}
		}
		_archive.MarkMoved();
		SetStatus("Метки архива перенесены на сервер: " + ids.Count);
	}

	/// <summary>Запомнить имена групп, пришедших со строками сессий.</summary>
	private void RememberGroupNames(IReadOnlyList<SessionInfo> sessions)
	{
		// Names are normalized, empty ones dropped, and duplicates removed case-insensitively.
		// Groups "Work" and "work" therefore produce one Remember call.
		var sessionGroups = sessions
			.Select(row => SessionInfo.NormalizeTitle(row.Group))
			.Where(name => name.Length > 0)
			.Distinct(StringComparer.CurrentCultureIgnoreCase);
		foreach (var group in sessionGroups) _groups.Remember(group);
	}

	/// <summary>Группы прошлого локального хранилища — разовый перенос на сервер сессии.</summary>
	private async Task MoveGroupsToServerAsync()
	{
		// Like the archive move: once per panel, stopping at the first failed id, and the legacy
		// entries are cleared only when every id went through.
		if (_groupsMoved || _groups.Legacy.Count == 0) return;
		// When the legacy list is empty, the method returns before this line. The check then
		// repeats on every refresh until entries appear.
		_groupsMoved = true;
		int moved = 0;
		foreach (var legacy in _groups.Legacy)
		{
			var name = SessionInfo.NormalizeTitle(legacy.Name);
			// Legacy groups whose normalized name is empty are skipped, and so are their sessions.
			if (name.Length == 0) continue;
			foreach (var raw in legacy.Sessions)
			{
				var sessionId = SessionKeys.Bare(raw);
				if (sessionId.Length == 0) continue;
				try
				{
					// Each session goes to the machine its id routes to.
					await BridgeFor(sessionId).SetGroupAsync(sessionId, name);
					// Counts only successful assignments. The status reports this number, not the
					// number of legacy entries.
					moved++;
				}
				catch (Exception ex)
				{
					SetStatus("Группы не перенеслись: " + ex.Message, error: true);
					return;
				}
			}
		}

		// Reached only when the loop finished without a failure.
		_groups.ClearLegacy();
		if (moved > 0) SetStatus("Группы перенесены на сервер: " + moved);
	}

	private async Task AssignGroupAsync(IEnumerable<string> sessionIds, string group)
	{
		// Groups ids by the client BridgeFor returns, so each server gets one call. Ids a and b
		// local with c remote make two calls: [a, b] to the local bridge and [c] to the remote.
		// The first failing call throws out, and later groups are not sent.
		var byServer = new Dictionary<SessionBridgeClient, List<string>>();
		foreach (var id in sessionIds)
		{
			var bridge = BridgeFor(id);
			if (!byServer.TryGetValue(bridge, out var list)) byServer[bridge] = list = new List<string>();
			list.Add(id);
		}
		foreach (var (bridge, list) in byServer) await bridge.AssignGroupAsync(list, group);
	}

	public Task RefreshAsync()
	{
		// A caller that arrives mid-refresh receives the running task. That task may not reflect
		// changes the caller made after it started, which is why RefreshFreshAsync exists.
		if (_refreshRunning is not null) return _refreshRunning;
		_refreshRunning = RefreshCoreAsync();
		return _refreshRunning;
	}

	private async Task RefreshFreshAsync()
	{
		// Waiting for the current refresh first means the next RefreshAsync call starts after the
		// caller's write. The list then shows that write.
		if (_refreshRunning is { } running) await running;
		await RefreshAsync();
	}

	private async Task RefreshCoreAsync()
	{
		// BusyChanged true is paired with false in finally, even when loading throws.
		BusyChanged?.Invoke(this, true);
		try
		{
			_localSessions = await Loads.LoadSessionsAsync(SessionLimit);
			// Cleared before the remote fetch, so a failed or missing link contributes no rows
			// this cycle.
			_remoteRows = Array.Empty<SessionInfo>();
			if (_remote != null)
			{
				try { _remoteRows = await _remote.GetSessionsAsync(SessionLimit); }
				catch (Exception ex) { MarkRemoteLost(ex.Message); }
			}
			// Without remote rows, the local list is used as it is instead of being copied.
			_sessions = _remoteRows.Count > 0 ? _localSessions.Concat(_remoteRows).ToList() : _localSessions;
			// Compared against the previous cycle's states before the rows are shown, so the sound
			// plays once per finished turn.
			MarkFinishedTurns(_sessions);
			RememberGroupNames(_sessions);
			// Both migrations run after a successful load. Their flags make them cheap on later
			// cycles.
			await MoveArchiveToServerAsync();
			await MoveGroupsToServerAsync();
			// Пока имя открыто на строке, список не пересобирается.
			bool editing = _items.Any(item => item.IsEditing);
			_restoringSelection = true;
			// Reordering is held back while a name editor is open, so the edited row's container
			// is not moved. Selection changes made by the updater are suppressed and not reported.
			try { SessionListUpdater.Apply(_items, VisibleSessions(), reorder: !editing, CurrentLayout()); }
			finally { _restoringSelection = false; }
			// The updater may have created new header items, so their RemoteEnabled mark is set
			// again after Apply.
			RefreshRemoteMarks();
			foreach (var row in _items) row.RefreshTime();
			EmptyText.Text = _groupFavorites ? "Нет избранных сессий" : "Сессий пока нет";
			// Counts only session rows. A list with headers but no sessions still shows the empty
			// text.
			EmptyText.Visibility = _items.Any(item => item.IsSession) ? Visibility.Collapsed : Visibility.Visible;
			// Overwrites the status line. With no group error it clears it, so earlier status text
			// does not survive a refresh.
			ShowGroupError();
			// In selection mode this clears any selection the updater kept and moves the cursor
			// onto a surviving row.
			EnsureCursor();
		}
		catch (Exception ex)
		{
			SetStatus("Список сессий не получен: " + ex.Message, error: true);
		}
		finally
		{
			// Cleared in finally, so a failed refresh does not block the next one.
			// SessionsRefreshed is raised even after a failure.
			_refreshRunning = null;
			BusyChanged?.Invoke(this, false);
			SessionsRefreshed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Чтение вызова по id строки.</summary>
	public Task<ToolCall?> GetCallAsync(string sessionId, string callId, CancellationToken ct = default) =>
		BridgeFor(sessionId).GetCallAsync(sessionId, callId, ct);

	/// <summary>Чтение файла через backend сессии.</summary>
	public Task<SessionFile> ReadFileAsync(string sessionId, string path, CancellationToken ct = default) =>
		BridgeFor(sessionId).ReadFileAsync(sessionId, path, ct);

	/// <summary>Сохранение файла редактора через backend сессии.</summary>
	public Task WriteFileAsync(string sessionId, string path, string text, CancellationToken ct = default) =>
		BridgeFor(sessionId).WriteFileAsync(sessionId, path, text, ct);

	/// <summary>Запомненная раскладка открытых вкладок сессии.</summary>
	public Task<IReadOnlyList<string>> ReadOpenFilesAsync(string sessionId, CancellationToken ct = default) =>
		BridgeFor(sessionId).ReadOpenFilesAsync(sessionId, ct);

	/// <summary>Сохранить раскладку — возвращает список, которым вызывающий
	/// код заменяет своё представление.</summary>
	public Task<IReadOnlyList<string>> WriteOpenFilesAsync(string sessionId, IReadOnlyList<string> files,
		CancellationToken ct = default) =>
		BridgeFor(sessionId).WriteOpenFilesAsync(sessionId, files, ct);

	/// <summary>
	/// Answers from the routing only: true when BridgeFor picks the linked server's client.
	/// </summary>
	public bool RunsRemote(string sessionId) => BridgeFor(sessionId).IsRemote;

	/// <summary>Отдельный фид хода через bridge сессии.</summary>
	public StreamFeed CreateFeed(SessionBridgeClient bridge) => new(bridge);

	/// <summary>Пришедший снимок строк: подменяем таблицу своего или второго сервера и
	/// перестраиваемся; снимок чужого сервера отбрасывается.</summary>
	public void ApplyRows(IReadOnlyList<SessionInfo> sessions)
	{
		// An empty snapshot replaces nothing and only re-merges and rebuilds. DisconnectRemote and
		// MarkRemoteLost rely on this path.
		if (sessions.Count > 0)
		{
			// The whole snapshot is classified by its first row's Server. With an empty local
			// ServerId, any snapshot not from the linked server is taken as local.
			var server = sessions[0].Server;
			// The linked id counts only while a link exists, so a late snapshot from a dropped
			// server falls through to the local or discard checks.
			var linked = _remote is not null ? _remoteId : "";
			if (linked.Length > 0 && string.Equals(server, linked, StringComparison.Ordinal))
				_remoteRows = sessions;
			else if (SessionKeys.ServerId.Length == 0 || string.Equals(server, SessionKeys.ServerId, StringComparison.Ordinal))
				_localSessions = sessions;
			else
				return;  // снимок чужой машины
		}
		// Same merge and apply as RefreshCoreAsync. It skips the migrations and BusyChanged and
		// does not go through _refreshRunning.
		_sessions = _remoteRows.Count > 0 ? _localSessions.Concat(_remoteRows).ToList() : _localSessions;
		MarkFinishedTurns(_sessions);
		RememberGroupNames(_sessions);
		bool editing = _items.Any(item => item.IsEditing);
		_restoringSelection = true;
		try { SessionListUpdater.Apply(_items, VisibleSessions(), reorder: !editing, CurrentLayout()); }
		finally { _restoringSelection = false; }
		RefreshRemoteMarks();
		foreach (var row in _items) row.RefreshTime();
		EmptyText.Text = _groupFavorites ? "Нет избранных сессий" : "Сессий пока нет";
		EmptyText.Visibility = _items.Any(item => item.IsSession) ? Visibility.Collapsed : Visibility.Visible;
		ShowGroupError();
		EnsureCursor();
		SessionsRefreshed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Routed like other per-session calls, so an approval for a remote row goes to the remote
	/// server.
	/// </summary>
	public Task AnswerApprovalAsync(string sessionId, string id, string answer) =>
		BridgeFor(sessionId).AnswerApprovalAsync(sessionId, id, answer);

	/// <summary>Идущие ходы своих сессий — для вопроса «закрыть всё?».</summary>
	public IReadOnlyList<string> RunningTurnTitles() =>
		_sessions.Where(row => row.IsRunning && IsHeldByUs(row)).Select(row => row.Title).ToList();

	/// <summary>Сессия только для чтения — её держит другой клиент.</summary>
	public bool IsReadOnlySession(string sessionId)
	{
		// Sessions that are empty or unknown count as writable. Only the holders "remote-selected"
		// and "foreign" make a row read-only.
		if (string.IsNullOrEmpty(sessionId)) return false;
		var row = RowOf(sessionId);
		return row?.Holder is "remote-selected" or "foreign";
	}

	/// <summary>
	/// The holders "selected" and "ours" mean this client owns the worker. RunningTurnTitles lists
	/// only such rows.
	/// </summary>
	private static bool IsHeldByUs(SessionInfo row) =>
		row.Holder is "selected" or "ours";

	/// <summary>Заголовок сессии по id.</summary>
	public string TitleOf(string sessionId)
	{
		// A row with an empty title falls through to the list item, and then to the id itself. An
		// unknown id comes back unchanged.
		var row = _sessions.FirstOrDefault(row => string.Equals(row.Id, sessionId, StringComparison.Ordinal));
		if (row is not null && row.Title.Length > 0) return row.Title;
		return _items.FirstOrDefault(row => row.IsSession && string.Equals(row.Id, sessionId, StringComparison.Ordinal))?.Title ?? sessionId;
	}

	// ---- связь со второй машиной ----
	public event EventHandler? ConnectionChanged;
	public int InboundClients => _inboundClients;

	/// <summary>
	/// Off means no link and Busy means connecting. Ok and Error follow a connect attempt, and Lost
	/// follows a dropped link.
	/// </summary>
	public enum LinkState { Off, Busy, Ok, Error, Lost }
	public LinkState ConnectionState { get; private set; } = LinkState.Off;

	/// <summary>
	/// Three branches. With an outgoing link it says goodbye and disconnects. With incoming clients
	/// it asks before dropping them. Otherwise it connects with Busy shown until the result.
	/// </summary>
	public async Task ToggleConnectionAsync()
	{
		if (_remote != null)
		{
			// The address is read before DisconnectRemote disposes and clears _remote.
			var was = _remote.Address;
			await _remote.SayByeAsync();
			DisconnectRemote();
			ShowStatusText("Отключились от второй машины (" + was + "): соединения нет", error: false);
		}
		else if (_inboundClients > 0)
		{
			await DisconnectInboundAsync();
		}
		else
		{
			SetConnectionState(LinkState.Busy);
			await ConnectRemoteAsync();
			// Error also covers the cases where ConnectRemoteAsync left no link: an empty address,
			// the address of this same server, or no answer.
			SetConnectionState(_remote != null ? LinkState.Ok : LinkState.Error);
		}
	}

	private void SetConnectionState(LinkState state)
	{
		ConnectionState = state;
		ConnectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Сколько клиентов подключено к нам; сбой запроса пропускается молча.</summary>
	public async Task RefreshInboundAsync()
	{
		// A failed count query is swallowed, so the last known count stays.
		try
		{
			var count = await _bridge.GetInboundCountAsync();
			SetInboundClients(count);
		}
		catch (Exception) { }
	}

	/// <summary>
	/// Tracks transitions. A change from 2 to 0 marks InboundLost and shows an error. A change from
	/// 0 to 1 while lost clears the mark with a success message. A change from 0 to 1 when not lost
	/// shows nothing.
	/// </summary>
	private void SetInboundClients(int count)
	{
		if (_inboundClients == count) return;
		bool dropped = _inboundClients > 0 && count == 0;
		_inboundClients = count;
		if (dropped)
		{
			InboundLost = true;
			ShowStatusText("Клиент отключился: связи с ним больше нет", error: true);
		}
		else if (count > 0 && InboundLost)
		{
			InboundLost = false;
			ShowStatusText("К нам подключился клиент: связь есть", error: false);
		}
		UpdateConnectButton();
		ConnectionChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool InboundLost { get; private set; }

	/// <summary>
	/// The connection marks live on header items, so updating them is the whole update.
	/// </summary>
	private void UpdateConnectButton() => RefreshRemoteMarks();

	private int _inboundClients;

	/// <summary>
	/// Every header gets RemoteEnabled equal to whether a link exists. Session rows are not
	/// touched.
	/// </summary>
	private void RefreshRemoteMarks()
	{
		bool linked = _remote != null;
		foreach (var item in _items)
			if (item.IsHeader) item.RemoteEnabled = linked;
	}

	private async Task DisconnectInboundAsync()
	{
		SessionBridgeClient.InboundClient[] clients;
		// If the client list cannot be fetched, nothing is disconnected. An empty list just resets
		// the count.
		try { clients = (await _bridge.GetInboundClientsAsync()).ToArray(); }
		catch (Exception ex) { SetStatus("Список клиентов не получен: " + ex.Message, error: true); return; }
		if (clients.Length == 0) { SetInboundClients(0); return; }
		// Running sessions of all clients are listed in the question, so the user knows those
		// turns go on without their client.
		var running = clients.SelectMany(item => item.Sessions).Where(item => item.Running).Select(item => item.Title).ToList();
		var question = "Отключить клиентов: " + string.Join(", ", clients.Select(item => item.Client)) + "?";
		if (running.Count > 0) question += "\n\nСейчас идут ходы, они продолжатся без клиента:\n" + string.Join("\n", running);
		var confirm = new ConfirmWindow(question) { Owner = Application.Current.MainWindow };
		confirm.ShowDialog();
		if (!confirm.Confirmed) return;
		// One failing client is reported, and the loop goes on to the others.
		foreach (var client in clients)
		{
			try { await _bridge.DisconnectClientAsync(client.Client); }
			catch (Exception ex) { SetStatus("Клиент не отключился: " + ex.Message, error: true); }
		}
		SetInboundClients(0);
		// SetInboundClients(0) sees a drop from a count above zero and marks InboundLost with a
		// "client disconnected" error. Since this drop was deliberate, the mark and the message
		// are overwritten here.
		InboundLost = false;
		ShowStatusText("Клиенты отключены", error: false);
		ConnectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Канал сессии: запросы идут через сервер, где сессия.</summary>
	public SessionBridgeClient BridgeFor(string sessionId)
	{
		// Without a link, or for an empty id, the result is always local. With a link, only a row
		// found in _sessions whose Server equals _remoteId goes remote. Unknown ids go local.
		if (_remote == null || string.IsNullOrEmpty(sessionId)) return _bridge;
		var row = _sessions.FirstOrDefault(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal));
		return row != null && string.Equals(row.Server, _remoteId, StringComparison.Ordinal)
			? _remote
			: _bridge;
	}

	public bool IsRemoteConnected => _remote != null;
	public SessionBridgeClient? Remote => _remote;
	public string RemoteAddress => _remote?.Address ?? "";

	public async Task ConnectRemoteAsync()
	{
		// The middle value from RemoteStore is not used here. Only the address and token matter.
		var (address, _, token) = RemoteStore.Load();
		_appliedAddress = address;
		_appliedToken = token;
		// The applied values are stored even for an empty address, so a later settings change is
		// compared against what was actually read.
		if (address.Length == 0) return;
		// The same address, ignoring case, keeps the existing link without reconnecting, even if
		// the token changed.
		if (_remote != null && string.Equals(_remote.Address, address, StringComparison.OrdinalIgnoreCase))
		{
			SetConnectionState(LinkState.Ok);
			return;
		}
		// Any old link is dropped before the new client connects. A failed attempt therefore
		// leaves no link at all.
		DisconnectRemote();
		var remote = new SessionBridgeClient(address, token);
		try { _remoteId = await remote.ConnectAsync(); }
		catch (Exception ex)
		{
			remote.Dispose();
			ShowStatusText("Удалённый сервер не ответил: " + ex.Message, error: true);
			return;
		}
		// ConnectAsync returned this server's own id, so the address points back at this machine.
		// An empty id skips this check.
		if (_remoteId.Length > 0 && string.Equals(_remoteId, SessionKeys.ServerId, StringComparison.Ordinal))
		{
			remote.Dispose();
			_remoteId = "";
			ShowStatusText("Адрес указывает на свой же сервер: укажите адрес второй машины", error: true);
			return;
		}
		_remote = remote;
		UpdateConnectButton();
		// Records the link so TryAutoConnectAsync reconnects on the next start.
		LinkStore.SetClient(true);
		SetConnectionState(LinkState.Ok);
		ShowStatusText("Подключено к " + address + " (сервер " + _remoteId + ")", error: false);
		// Forces a new refresh, so remote rows load even if a refresh began before the link
		// existed.
		await RefreshFreshAsync();
	}

	public void DisconnectRemote()
	{
		if (_remote == null) return;
		// The id is captured first. After _remoteId is cleared, CloseSessionOfServer still needs
		// it to match the open session's server.
		var closed = _remoteId;
		_remote.Dispose();
		_remote = null;
		_remoteId = "";
		_remoteRows = Array.Empty<SessionInfo>();
		UpdateConnectButton();
		// Must run before ApplyRows. _sessions still holds the remote rows here, so RowOf can find
		// the open session's Server.
		CloseSessionOfServer(closed);
		// A deliberate disconnect turns auto-connect off. MarkRemoteLost leaves it on, so a lost
		// link is tried again on the next start.
		LinkStore.SetClient(false);
		ApplyRows(_localSessions);
		SetConnectionState(LinkState.Off);
		SessionsRefreshed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Связь оборвалась: строки второй машины уходят сразу,
	/// с видимой причиной.</summary>
	private void MarkRemoteLost(string reason)
	{
		// Without a link this is a no-op. A second failure in the same cycle therefore reports
		// nothing new.
		if (_remote == null) return;
		var closed = _remoteId;
		_remote.Dispose();
		_remote = null;
		_remoteId = "";
		_remoteRows = Array.Empty<SessionInfo>();
		UpdateConnectButton();
		CloseSessionOfServer(closed);
		SetConnectionState(LinkState.Lost);
		ShowStatusText("Связь со второй машиной потеряна: " + reason, error: true);
		ApplyRows(_localSessions);
	}

	/// <summary>Открытая сессия упавшей машины закрывается: выбор снимается.</summary>
	private void CloseSessionOfServer(string serverId)
	{
		// Acts only when the saved selection belongs to the closed server. The panels are then
		// told that no session is open.
		if (serverId.Length == 0) return;
		var saved = RowOf(_savedSelection);
		if (saved is null || !string.Equals(saved.Server, serverId, StringComparison.Ordinal)) return;
		// Not suppressed, but an empty selection produces no SessionSelected from the handler. The
		// explicit null below covers that.
		SessionList.SelectedItems.Clear();
		_savedSelection = null;
		SessionSelected?.Invoke(this, null);
	}

	public async Task LeaveRemoteAsync()
	{
		if (_remote == null) return;
		// Only says goodbye and keeps the link object. The caller decides what happens next.
		await _remote.SayByeAsync();
	}

	/// <summary>Вторая машина закрылась: строки уходят сразу.</summary>
	public void ShowServerClosed(string reason) =>
		MarkRemoteLost(string.IsNullOrWhiteSpace(reason) ? "вторая машина закрывается" : reason);

	/// <summary>Простая проверка связи дешёвым запросом bridge.</summary>
	public async Task CheckRemoteAsync()
	{
		if (_remote is null) return;
		// Any failure of this cheap request is treated as a lost link.
		try { await _remote.GetInboundCountAsync(); }
		catch (Exception ex) { MarkRemoteLost(ex.Message); }
	}

	/// <summary>Автоподключение, если в прошлый раз связь была установлена.</summary>
	public async Task TryAutoConnectAsync()
	{
		// Auto-connect runs only if the last session ended linked, no link or incoming client
		// exists, and an address is stored.
		if (!LinkStore.ClientWasConnected) return;
		if (_remote != null || _inboundClients > 0) return;
		if (RemoteStore.Load().Address.Length == 0) return;
		SetConnectionState(LinkState.Busy);
		await ConnectRemoteAsync();
		// On success ConnectRemoteAsync has already set Ok and shown the address.
		if (_remote is not null) return;
		SetConnectionState(LinkState.Off);
		ShowStatusText("Вторая машина не ответила: автоматическое подключение не удалось", error: true);
	}

	/// <summary>Окно настроек изменило адрес или токен второй машины: активная связь
	/// переподключается, очищенный адрес — отключает.</summary>
	public async Task ApplyRemoteSettingsAsync()
	{
		var (address, _, token) = RemoteStore.Load();
		// Ordinal comparison of both values. Reopening settings without edits changes nothing.
		if (string.Equals(address, _appliedAddress, StringComparison.Ordinal) && string.Equals(token, _appliedToken, StringComparison.Ordinal)) return;
		_appliedAddress = address;
		_appliedToken = token;
		// Without an active link the new values are only recorded, and the next manual connect
		// reads them.
		if (_remote == null) return;
		// Disconnecting also switches auto-connect off. ConnectRemoteAsync switches it back on if
		// the reconnect succeeds. A cleared address leaves the panel disconnected.
		DisconnectRemote();
		if (address.Length == 0) return;
		await ConnectRemoteAsync();
		SetConnectionState(_remote != null ? LinkState.Ok : LinkState.Error);
	}

	/// <summary>Текст (и цвет ошибки) в строке статуса — для действий, идущих снаружи списка.</summary>
	public void ShowStatusText(string text, bool error) => SetStatus(text, error);

	/// <summary>Чтение памяти bridge.</summary>
	public Task<long> GetBridgeMemoryAsync(CancellationToken ct = default) => _bridge.GetBridgeMemoryAsync(ct);

	/// <summary>Отправка хода в сессию: text уходит как есть; сессия, которую держит
	/// другой клиент или процесс, ход не принимает.</summary>
	/// <returns>true — сервер принял текст.</returns>
	public async Task<bool> SendAsync(string sessionId, string text, string mode = "act", string tools = "[]")
	{
		// Two gates come before any request. A row held by another client is read-only, and a row
		// whose worker another process holds cannot take turns. Both return false without
		// contacting the server.
		if (IsReadOnlySession(sessionId))
		{
			ShowStatusText("Сессию держит другой клиент Orchestratus: отсюда только чтение", error: true);
			return false;
		}
		if (IsSessionOccupied(sessionId))
		{
			SetStatus("Сессию ведёт другой процесс Cline: ход отсюда не отправить, только чтение", error: true);
			return false;
		}
		BusyChanged?.Invoke(this, true);
		try
		{
			// The stored send mode is mapped to its wire value and sent with the text. The
			// server's reply says whether the text was queued, steered or started a new turn.
			var action = await BridgeFor(sessionId).SendAsync(
				sessionId, text, mode, tools,
				SendModeStore.WireValue(SendModeStore.Load()));
			// Replies outside the three known actions give empty text, which hides the status
			// line.
			SetStatus(SendStatusText(action));
			return true;
		}
		catch (Exception ex)
		{
			SetStatus("Ход не отправился: " + ex.Message, error: true);
			return false;
		}
		finally
		{
			BusyChanged?.Invoke(this, false);
		}
	}

	/// <summary>Подпись статуса по серверному ответу: что сделала сессия с текстом.</summary>
	private static string SendStatusText(string action) => action switch
	{
		"queued" => "В сессии уже идёт ход: текст встал в очередь и пойдёт после него",
		"steered" => "Идущий ход прерван на мысли: текст вклинился перед следующим шагом",
		"interrupted" => "Идущий ход прерван: текст пошёл новым ходом",
		_ => "",
	};

	/// <summary>Идёт ли сейчас ход в сессии.</summary>
	public bool IsSessionRunning(string sessionId) => RowOf(sessionId)?.IsRunning == true;

	/// <summary>Worker сессии удерживает чужой процесс.</summary>
	public bool IsSessionOccupied(string sessionId) => RowOf(sessionId)?.IsOccupied == true;

	/// <summary>Держатель Worker-а сессии.</summary>
	public string HolderOf(string sessionId) => RowOf(sessionId)?.Holder ?? "none";

	public bool IsOursSession(string sessionId) =>
		RowOf(sessionId)?.Holder is "selected" or "ours";

	/// <summary>
	/// Ordinal id match on the merged list; the first match wins. Null or empty ids give null.
	/// </summary>
	private SessionInfo? RowOf(string? sessionId)
	{
		if (string.IsNullOrEmpty(sessionId)) return null;
		return _sessions.FirstOrDefault(row => string.Equals(row.Id, sessionId, StringComparison.Ordinal));
	}

	/// <summary>Остановка идущего хода сессии.</summary>
	/// <returns>true — остановка прошла.</returns>
	public async Task<bool> StopAsync(string sessionId)
	{
		// BusyChanged brackets the request. The refresh in finally runs after a success and after
		// a failure.
		BusyChanged?.Invoke(this, true);
		try
		{
			await BridgeFor(sessionId).StopAsync(sessionId);
			var row = _items.FirstOrDefault(row => row.IsSession && row.Id == sessionId);
			// The row's running mark is dropped at once, without waiting for the next refresh.
			row?.SetRunning(false);
			SessionsRefreshed?.Invoke(this, EventArgs.Empty);
			SetStatus("Ход остановлен");
			return true;
		}
		catch (Exception ex) { SetStatus("Ход не остановился: " + ex.Message, error: true); return false; }
		finally
		{
			BusyChanged?.Invoke(this, false);
			// Иконка обновится сразу, не на очередном поллинге.
			await RefreshAsync();
		}
	}

	/// <summary>Режим клавиатурного выбора сессии.</summary>
	public bool IsSelecting => _selecting;

	/// <summary>Переименовывается ли строка прямо сейчас.</summary>
	public bool IsEditingName => _items.Any(item => item.IsEditing);
	public event EventHandler? PanelTouched;

	// ---- фильтр по имени. Закрытый поиск фильтра не держит. -------
	private string _nameFilter = "";

	private void NameSearch_Click(object sender, RoutedEventArgs e)
	{
		// Closing the search clears both the text and the filter, because a closed search must not
		// keep filtering.
		bool open = NameSearchToggle.IsChecked == true;
		NameSearchBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
		if (!open)
		{
			NameSearchEdit.Text = "";
			SetNameFilter("");
			PanelTouched?.Invoke(this, EventArgs.Empty);
			return;
		}
		UpdateNameSearchHint();
		// Focus is deferred to the dispatcher, so it is requested after the box's new visibility
		// has taken effect.
		Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
		{
			NameSearchEdit.Focus();
			Keyboard.Focus(NameSearchEdit);
		}));
	}

	private void NameSearchEdit_TextChanged(object sender, TextChangedEventArgs e)
	{
		UpdateNameSearchHint();
		// Clearing the text from code also lands here. SetNameFilter's equality check stops the
		// repeated rebuild.
		SetNameFilter(NameSearchEdit.Text);
	}

	private void NameSearchEdit_KeyDown(object sender, KeyEventArgs e)
	{
		// Escape is handled here so it does not reach outer handlers. Then EditCancelled lets the
		// owner move focus on.
		if (e.Key != Key.Escape) return;
		e.Handled = true;
		NameSearchToggle.IsChecked = false;
		NameSearchBox.Visibility = Visibility.Collapsed;
		NameSearchEdit.Text = "";
		SetNameFilter("");
		EditCancelled?.Invoke(this, EventArgs.Empty);
	}

	private void UpdateNameSearchHint() =>
		NameSearchHint.Visibility = NameSearchEdit.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

	private void SetNameFilter(string? text)
	{
		// Surrounding spaces are trimmed before comparing, so "  abc " and "abc" give the same
		// filter and no extra rebuild.
		var normalized = (text ?? "").Trim();
		if (string.Equals(normalized, _nameFilter, StringComparison.CurrentCulture)) return;
		_nameFilter = normalized;
		Rebuild(preserveSelection: true);
	}

	public void SetSelecting(bool value)
	{
		if (_selecting == value) return;
		_selecting = value;
		// Entering the mode places the cursor and focuses the list. Leaving it removes the cursor
		// mark only and does not restore any selection.
		if (value)
		{
			EnsureCursor();
			FocusList();
		}
		else
		{
			SetCursor(null);
		}
	}

	public void FocusList() => SessionList.Focus();

	/// <summary>Режим выбора: выделение снимается, курсор ставится на прошлую или первую видимую сессию.</summary>
	public void EnsureCursor()
	{
		if (!_selecting) return;
		// Selection mode keeps the real selection empty. Clearing is suppressed so that no session
		// is reported as closed.
		if (SessionList.SelectedItems.Count > 0)
		{
			_restoringSelection = true;
			try { SessionList.SelectedItems.Clear(); }
			finally { _restoringSelection = false; }
		}
		// A cursor that still points at a listed session stays put.
		if (_cursor != null && _items.Contains(_cursor) && _cursor.IsSession) return;
		// If the cursor's item was replaced by the updater, its id still finds the new item.
		// Without a cursor the saved selection is tried, and then the first session.
		var wanted = _cursor?.Id ?? _savedSelection;
		var row = _items.FirstOrDefault(item => item.IsSession && item.Id == wanted)
			  ?? _items.FirstOrDefault(item => item.IsSession);
		SetCursor(row);
		if (row is not null) SessionList.ScrollIntoView(row);
	}

	/// <summary>Шаг курсора по видимым строкам сессий, без оборота.</summary>
	public void CursorStep(int step)
	{
		if (!_selecting) return;
		var rows = _items.Where(item => item.IsSession).ToList();
		if (rows.Count == 0) return;
		// Steps without wrapping. With five rows and the cursor on the last, +1 clamps to the same
		// index and nothing changes. Without a cursor, a positive step starts at the first row and
		// a negative one at the last.
		int current = _cursor is null ? -1 : rows.IndexOf(_cursor);
		int next = current < 0 ? (step > 0 ? 0 : rows.Count - 1) : Math.Clamp(current + step, 0, rows.Count - 1);
		if (next == current) return;
		SetCursor(rows[next]);
		SessionList.ScrollIntoView(rows[next]);
	}

	/// <summary>Курсор выбора выбирает сессию тем же путём, что клик.</summary>
	public void CommitCursor()
	{
		var item = _cursor;
		// The cursor item must still be in _items. A stale cursor from before a rebuild commits
		// nothing.
		if (!_selecting || item is null || !_items.Contains(item)) return;
		// SelectOnly is not suppressed, so SelectionChanged saves the id and raises
		// SessionSelected, just as for a click.
		SelectOnly(item);
		_selectionAnchor = item;
		SessionList.ScrollIntoView(item);
		SelectionClicked?.Invoke(this, EventArgs.Empty);
	}

	public void ReopenSession(string sessionId)
	{
		// Only a visible row can be reopened. A session hidden by the filters is left as it is.
		var item = _items.FirstOrDefault(row => row.IsSession && string.Equals(row.Id, sessionId, StringComparison.Ordinal));
		if (item is null) return;  // сессия не видна в текущем фильтре
		// LeaveSession raises SessionSelected with null first, so listeners see the close before
		// the reselect.
		LeaveSession();
		SelectOnly(item);
		_selectionAnchor = item;
		SessionList.ScrollIntoView(item);
	}

	/// <summary>Закрыть открытую сессию: выбор снимается, курсор остаётся на её строке.</summary>
	public void LeaveSession()
	{
		// Taken before the selection is cleared, so the cursor can land on the row that was open.
		var current = _cursor ?? CurrentSession;
		_savedSelection = null;
		_selectionAnchor = null;
		_restoringSelection = true;
		try { SessionList.SelectedItems.Clear(); }
		finally { _restoringSelection = false; }
		if (current != null && _items.Contains(current)) SetCursor(current);
		SessionSelected?.Invoke(this, null);
	}

	/// <summary>Рамка активной панели.</summary>
	public void SetActiveFrame(bool active)
	{
		if (active)
		{
			// A resource reference follows later changes of the FocusActive brush, unlike a copied
			// brush.
			FocusFrame.SetResourceReference(BorderBrushProperty, "FocusActive");
		}
		else
		{
			FocusFrame.BorderBrush = System.Windows.Media.Brushes.Transparent;
		}
	}

	/// <summary>Установка курсора меняет только отметку на своей строке — без Rebuild.</summary>
	private void SetCursor(SessionItem? item)
	{
		// Only the old and new items change their IsCursor flag. The list is not rebuilt.
		if (ReferenceEquals(_cursor, item)) return;
		if (_cursor != null) _cursor.IsCursor = false;
		_cursor = item;
		if (_cursor != null) _cursor.IsCursor = true;
	}

	/// <summary>Шаг по видимым строкам сессий с оборотом; выбор — тем же путём, что клик.</summary>
	public void SelectSessionStep(int step)
	{
		var rows = _items.Where(item => item.IsSession).ToList();
		if (rows.Count == 0) return;
		var current = SessionList.SelectedItem as SessionItem;
		int index = current is null ? -1 : rows.IndexOf(current);
		// Wraps around. C# % keeps the sign of the dividend, so rows.Count is added before the
		// second %. With five rows, index 0 and step −1: (−1 % 5 + 5) % 5 = 4. With index 4 and
		// step +1: 5 % 5 = 0.
		int next = index < 0 ? (step > 0 ? 0 : rows.Count - 1) : ((index + step) % rows.Count + rows.Count) % rows.Count;
		var item = rows[next];
		// Not suppressed, so the step opens the session through SelectionChanged.
		SessionList.SelectedItems.Clear();
		SessionList.SelectedItems.Add(item);
		SessionList.ScrollIntoView(item);
		SelectionClicked?.Invoke(this, EventArgs.Empty);
	}

	private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_restoringSelection) return;
		var restore = _selectionBeforeContext;
		// Between right-button down and the menu closing, any selection change is undone from the
		// snapshot instead of opening a session.
		if (restore is not null) { ApplySelection(restore); return; }
		var primary = SessionList.SelectedItem as SessionItem;
		// When a header is the primary item, the last selected session stands in. Having no
		// session at all reports nothing.
		if (primary is null || !primary.IsSession) primary = SelectedSessions().LastOrDefault();
		if (primary is null) return;
		// Persisted for the next start and kept as _savedSelection. Pinning and the
		// empty-selection fallback therefore follow the opened session.
		SelectionStore.Save(primary.Id);
		_savedSelection = primary.Id;
		primary.IsNew = false;
		// The read mark is sent without awaiting. SetUnreadAsync reports its own failure in the
		// status line.
		_ = SetUnreadAsync(primary.Id, false);
		SessionSelected?.Invoke(this, primary);
	}

	private void Rebuild(bool preserveSelection)
	{
		// Header positions change during the rebuild, so a visible drop line would point at the
		// wrong place.
		HideGroupDropLine();
		// Ids are captured before Apply, because the updater may replace item objects. Without
		// preservation the snapshot is empty, and RestoreSelection is not called.
		var selected = preserveSelection ? SelectedSessionIds() : new HashSet<string>(StringComparer.Ordinal);
		bool editing = _items.Any(item => item.IsEditing);
		SessionListUpdater.Apply(_items, VisibleSessions(), reorder: !editing, CurrentLayout());
		RefreshRemoteMarks();
		foreach (var row in _items) row.RefreshTime();
		if (preserveSelection) RestoreSelection(selected);
		EmptyText.Text = _groupFavorites ? "Нет избранных сессий" : "Сессий пока нет";
		EmptyText.Visibility = _items.Any(item => item.IsSession) ? Visibility.Collapsed : Visibility.Visible;
		ShowGroupError();
		EnsureCursor();
		SessionsRefreshed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Running, occupied and currently open sessions are pinned. They stay visible under the
	/// archive and favorites filters, and the layout receives their ids.
	/// </summary>
	private bool IsPinned(SessionInfo session) =>
		session.IsRunning
		|| session.IsOccupied
		|| !string.IsNullOrEmpty(_savedSelection) && session.Id == _savedSelection;

	private HashSet<string> PinnedIds() =>
		_sessions.Where(IsPinned).Select(session => session.Id).ToHashSet(StringComparer.Ordinal);

	public void ReapplyFont(double factor)
	{
		var viewer = _listViewer;
		// Remembers the top visible row and its offset, so the same row stays at the same place
		// after the row height changes.
		var anchor = viewer is null ? null : TopRow(viewer);
		_listScroll.Stop();  // inertia in flight would scroll over the restored reveal
		Scale = factor;
		RowHeight = RowHeightFor(factor);
		FontZoom.Apply(this, factor);
		if (anchor.HasValue)
		{
			var (item, offset) = anchor.Value;
			if (viewer is not null) RevealRow(item, offset);
		}
	}

	/// <summary>
	/// Returns the first realized container whose bottom is still below the viewport top. A row at
	/// −10 with height 25 ends at 15, so it is chosen with offset −10. A partly hidden row keeps
	/// its negative offset.
	/// </summary>
	private (SessionItem item, double offset)? TopRow(ScrollViewer viewer)
	{
		foreach (var item in _items)
		{
			if (SessionList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container) continue;
			var offset = container.TranslatePoint(new System.Windows.Point(0, 0), viewer).Y;
			if (offset + container.ActualHeight < 0.5) continue;  // scrolled past entirely
			if (offset > viewer.ViewportHeight) break;              // past the viewport, nothing below is visible
			return (item, offset);
		}
		return null;
	}

	private void RevealRow(SessionItem item, double offset)
	{
		if (_listViewer is null) return;
		// An unrealized row is scrolled into view and laid out first, so its position can be
		// measured.
		if (SessionList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement)
		{
			// Off-stage containers have no measured size; materialize the footprint first.
			SessionList.ScrollIntoView(item);
			SessionList.UpdateLayout();
		}
		if (SessionList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container) return;
		// The delta is the row's new offset minus the wanted one. A row now at 40 that should sit
		// at −10 gives a delta of 50, and the viewer scrolls down by 50.
		var delta = container.TranslatePoint(new System.Windows.Point(0, 0), _listViewer).Y - offset;
		// Shifts under one pixel are left alone.
		if (Math.Abs(delta) < 1.0) return;
		// ScrollToVerticalOffset applies immediately — no animation to fight.
		_listViewer.ScrollToVerticalOffset(_listViewer.VerticalOffset + delta);
	}

	/// <summary>Колёсико над списком — плавный скролл: шаг 12% высоты окна списка.</summary>
	private void SessionList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		// С Ctrl колесо список не скроллит.
		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
		{
			// Marked handled so neither the ListBox nor the eased scroll moves.
			e.Handled = true;
			return;
		}
		var viewer = _listViewer;
		if (viewer is null || viewer.ScrollableHeight <= 0) return;
		// A new gesture starts from the current offset. Notches during an animation add to the
		// pending target instead.
		if (!_listScroll.IsEnabled) _listTarget = viewer.VerticalOffset;
		// The step is 12% of the viewport, at least 24 px. With a 400 px viewport, one notch up
		// (Delta 120) moves the target 48 px up, clamped to 0…ScrollableHeight. With a 150 px
		// viewport, the step is 24.
		var step = Math.Max(24.0, viewer.ViewportHeight * 0.12);
		_listTarget = Math.Clamp(_listTarget - (e.Delta / 120.0) * step, 0, viewer.ScrollableHeight);
		_listScroll.Start();
		e.Handled = true;
	}

	private void ScrollListFrame()
	{
		var viewer = _listViewer;
		if (viewer is null) { _listScroll.Stop(); return; }
		var remaining = _listTarget - viewer.VerticalOffset;
		if (Math.Abs(remaining) < 0.5) { _listScroll.Stop(); return; }
		// Each tick covers 35% of the remaining distance, easing out. From 100 px away the moves
		// are 35, then 22.75, and so on, until less than half a pixel remains and the timer stops.
		viewer.ScrollToVerticalOffset(viewer.VerticalOffset + remaining * 0.35);
	}

	private List<SessionInfo> VisibleSessions()
	{
		// Поиск — подстрока без регистра по именам; архив и избранное для него не действуют.
		if (_nameFilter.Length > 0)
		{
			// Any non-empty name search returns every matching row, including archived rows and
			// rows that are not favorites.
			return _sessions.Where(session => session.Title.Contains(_nameFilter, StringComparison.CurrentCultureIgnoreCase)).ToList();
		}

		// Rows the server marks archived are hidden, unless pinned. Rows archived in this run but
		// not yet pending are hidden too. Rows in _archivePending stay visible until the hide
		// timer fires.
		var source = _showArchived
			? _sessions.ToList()
			: _sessions.Where(session => !ArchivedSession(session) || IsPinned(session)).ToList();
		if (!_groupFavorites) return source;
		// Только помеченные или закреплённые — без закреплённых активная сессия пропадает.
		return source.Where(session => session.IsFavorited || IsPinned(session)).ToList();
	}

	/// <summary>Сессия в архиве по серверу или уже помечена архивной в этом сеансе и не ждёт скрытия.</summary>
	private bool ArchivedSession(SessionInfo session) =>
		session.IsArchived || (!_archivePending.Contains(session.Id) && _items.Any(item => item.IsSession && item.Id == session.Id && item.IsArchived));

	/// <summary>
	/// Headers are dropped. The order follows the ListBox's SelectedItems, and callers take the
	/// last entry as the primary one.
	/// </summary>
	private List<SessionItem> SelectedSessions() =>
		SessionList.SelectedItems.OfType<SessionItem>().Where(item => item.IsSession).ToList();

	/// <summary>Цель контекстного меню: выделенные строки, если под курсором одна из них,
	/// иначе только строка под курсором; на группе — ничего.</summary>
	private List<SessionItem> ContextSessions()
	{
		// A right click on a header or empty space targets nothing. Otherwise the single clicked
		// row is the target, or the whole selection when that row was part of it.
		if (_contextOnGroup) return new List<SessionItem>();
		return _contextTargets ?? SelectedSessions();
	}

	/// <summary>Id выбранных сессий как набор — снимок для Rebuild.</summary>
	private HashSet<string> SelectedSessionIds() => SelectedSessions().Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

	private void RestoreSelection(HashSet<string> ids)
	{
		_restoringSelection = true;
		try
		{
			SessionList.SelectedItems.Clear();
			// When nothing was selected outside selection mode, the saved selection is selected
			// again. Rebuilding after a filter change therefore keeps the open session
			// highlighted.
			var effective = ids;
			// Пустой выбор вне режима выбора — выделяется последняя открытая сессия.
			if (effective.Count == 0 && !_selecting && !string.IsNullOrEmpty(_savedSelection))
				effective = new HashSet<string>(StringComparer.Ordinal) { _savedSelection };
			if (effective.Count == 0) return;
			// Ids that are no longer listed are skipped without error.
			foreach (var item in _items)
				if (item.IsSession && effective.Contains(item.Id))
					SessionList.SelectedItems.Add(item);
		}
		finally { _restoringSelection = false; }
		// The anchor must be a live item, or a later Shift-click would fall back to selecting only
		// the clicked row.
		if (_selectionAnchor is not null && !_items.Contains(_selectionAnchor)) _selectionAnchor = null;
	}

	private void Row_Loaded(object sender, RoutedEventArgs e)
	{
		if (sender is not SessionRow row) return;
		// Detaching before attaching keeps one subscription per row, even when Loaded fires again
		// for the same container.
		row.RenameRequested -= OnRenameRequested;
		row.RenameRequested += OnRenameRequested;
		row.FavoriteToggleRequested -= OnFavoriteToggleRequested;
		row.FavoriteToggleRequested += OnFavoriteToggleRequested;
		row.ArchiveToggleRequested -= OnArchiveToggleRequested;
		row.ArchiveToggleRequested += OnArchiveToggleRequested;
		row.StopRequested -= OnStopRequested;
		row.StopRequested += OnStopRequested;
		row.EditCancelled -= OnEditCancelled;
		row.EditCancelled += OnEditCancelled;
		row.EditCommitted -= OnEditCommitted;
		row.EditCommitted += OnEditCommitted;
	}

	private void Group_Loaded(object sender, RoutedEventArgs e)
	{
		if (sender is not SessionGroupHeader header) return;
		// Same single-subscription pattern as Row_Loaded, covering every header event.
		header.RenameRequested -= OnGroupRenameRequested;
		header.RenameRequested += OnGroupRenameRequested;
		header.CollapseToggleRequested -= OnGroupCollapseRequested;
		header.CollapseToggleRequested += OnGroupCollapseRequested;
		header.ExpandSoloRequested -= OnGroupExpandSolo;
		header.ExpandSoloRequested += OnGroupExpandSolo;
		header.MoveRequested -= OnGroupMoveRequested;
		header.MoveRequested += OnGroupMoveRequested;
		header.SessionDropped -= OnSessionDropped;
		header.SessionDropped += OnSessionDropped;
		header.DeleteRequested -= OnGroupDeleteRequested;
		header.DeleteRequested += OnGroupDeleteRequested;
		header.CreateSessionRequested -= OnCreateSessionRequested;
		header.CreateSessionRequested += OnCreateSessionRequested;
		header.CreateRemoteSessionRequested -= OnCreateRemoteSessionRequested;
		header.CreateRemoteSessionRequested += OnCreateRemoteSessionRequested;
		// Headers ask this panel for the default name of a session they create.
		header.TitleProvider = NextSessionTitle;
		header.GroupDragOver -= OnGroupDragOver;
		header.GroupDragOver += OnGroupDragOver;
		header.GroupDragLeave -= OnGroupDragLeave;
		header.GroupDragLeave += OnGroupDragLeave;
		header.EditCancelled -= OnEditCancelled;
		header.EditCancelled += OnEditCancelled;
		header.EditCommitted -= OnEditCommitted;
		header.EditCommitted += OnEditCommitted;
	}

	private void OnEditCancelled(object? sender, EventArgs e) => EditCancelled?.Invoke(this, EventArgs.Empty);

	private void OnEditCommitted(object? sender, EventArgs e) => EditCommitted?.Invoke(this, EventArgs.Empty);

	private async void OnRenameRequested(SessionItem item, string title)
	{
		var previous = item.Title;
		// The new title shows at once. Any bridge failure puts the previous title back.
		item.ApplyTitle(title);  // оптимистично; откат при отказе бриджа
		try
		{
			await BridgeFor(item.Id).RenameAsync(item.Id, title);
			SetStatus("");
			// Refreshes after a successful rename, so the server's version of the row replaces the
			// optimistic one.
			await RefreshAsync();  // provider filtering: a renamed session may leave a filtered view
		}
		catch (Exception ex)
		{
			item.ApplyTitle(previous);
			SetStatus("Имя не сохранилось: " + ex.Message, error: true);
		}
	}

	private async void OnFavoriteToggleRequested(SessionItem item)
	{
		var value = !item.IsFavorited;
		// Set before the request and reverted on failure. PanelTouched fires in both cases.
		item.IsFavorited = value;  // оптимистично; откат при отказе бриджа
		try
		{
			await BridgeFor(item.Id).SetFavoriteAsync(item.Id, value);
			SetStatus("");
			await RefreshAsync();  // a favorite change moves the grouping-favorites preset
		}
		catch (Exception ex)
		{
			item.IsFavorited = !value;
			SetStatus("Избранное не сохранилось: " + ex.Message, error: true);
		}
		PanelTouched?.Invoke(this, EventArgs.Empty);
	}

	private async void OnArchiveToggleRequested(SessionItem item)
	{
		var value = !item.IsArchived;
		// Not optimistic: the row changes only after the server accepted the archive mark.
		try { await BridgeFor(item.Id).SetArchivedAsync(item.Id, value); }
		catch (Exception ex) { SetStatus("Архив не записался: " + ex.Message, error: true); return; }
		item.IsArchived = value;
		// Archiving while the archive is hidden delays the removal, so the row stays briefly
		// visible. In every other case the list is rebuilt at once.
		if (value && !_showArchived)
		{
			StartArchiveHide(item.Id);  // сессия уходит с задержкой
			return;
		}
		_archivePending.Remove(item.Id);
		Rebuild(preserveSelection: true);
		PanelTouched?.Invoke(this, EventArgs.Empty);
	}

	private void StartArchiveHide(string id)
	{
		_archivePending.Add(id);
		// Restarting the timer makes the delay count from the latest archive, and every pending
		// row disappears together.
		_archiveHide.Stop();
		_archiveHide.Start();
	}

	private async void ArchiveSelected_Click(object sender, RoutedEventArgs e)
	{
		var selected = ContextSessions();
		if (selected.Count == 0) return;
		// Archives all targets if any of them is not archived, and unarchives them all only when
		// all are archived. Three targets with one unarchived row are therefore all archived.
		var archive = selected.Any(item => !item.IsArchived);
		foreach (var item in selected)
		{
			// Stops at the first failure. Targets done before it keep their new mark.
			try { await BridgeFor(item.Id).SetArchivedAsync(item.Id, archive); item.IsArchived = archive; }
			catch (Exception ex) { SetStatus("Архив не записался: " + ex.Message, error: true); return; }
		}
		// Без показа архива уходящие сессии скрываются с задержкой; с показом — список перестраивается сразу.
		if (archive && !_showArchived)
		{
			foreach (var item in selected) _archivePending.Add(item.Id);
			_archiveHide.Stop();
			_archiveHide.Start();
		}
		else
		{
			foreach (var item in selected) _archivePending.Remove(item.Id);
			Rebuild(preserveSelection: true);
		}
	}

	private async void OnStopRequested(SessionItem item)
	{
		await StopAsync(item.Id);
		PanelTouched?.Invoke(this, EventArgs.Empty);
	}

	private string NextSessionTitle()
	{
		// Titles are compared trimmed and case-insensitively. If the base title and "(2)" are
		// taken, the result is "(3)". After 999 attempts the base title is used as it is.
		var taken = new HashSet<string>(_sessions.Select(session => session.Title.Trim()), StringComparer.CurrentCultureIgnoreCase);
		const string baseTitle = "Новая сессия";
		if (!taken.Contains(baseTitle)) return baseTitle;
		for (int n = 2; n < 1000; n++)
		{
			var candidate = $"{baseTitle} ({n})";
			if (!taken.Contains(candidate)) return candidate;
		}
		return baseTitle;
	}

	/// <summary>Создать сессию в группе текущей сессии;
	/// withoutGroup — создать без группы.</summary>
	public void CreateSessionFromKeys(bool withoutGroup)
	{
		// Without a group, or with withoutGroup set, the session goes to the Others header.
		var groupId = withoutGroup ? null : GroupOfCurrentSession();
		var target = string.IsNullOrEmpty(groupId) ? GroupStore.OthersGroupId : groupId;
		if (BeginGroupSession(target)) return;
		ShowStatusText("Поле имени не открылось: заголовок группы не показан", error: true);
	}

	private bool BeginGroupSession(string groupId)
	{
		// Only renamable headers or the Others header can host a new session.
		var header = _items.FirstOrDefault(item => item.IsHeader && (item.CanRename || item.IsOthersGroup)
			&& string.Equals(item.GroupId, groupId, StringComparison.CurrentCultureIgnoreCase));
		if (header is null) return false;
		// The header's container is realized by scrolling and layout before its view is looked up
		// in the visual tree.
		SessionList.ScrollIntoView(header);
		SessionList.UpdateLayout();
		if (SessionList.ItemContainerGenerator.ContainerFromItem(header) is not DependencyObject container) return false;
		var view = FindChild<SessionGroupHeader>(container);
		if (view is null) return false;
		view.BeginCreateSession();
		return true;
	}

	private string? GroupOfCurrentSession()
	{
		// Looks for a session id in the saved selection, then the current session, then the stored
		// selection. It returns null when none has a non-empty group.
		var sessionId = _savedSelection;
		if (string.IsNullOrEmpty(sessionId)) sessionId = CurrentSession?.Id;
		if (string.IsNullOrEmpty(sessionId)) sessionId = SelectionStore.Load();
		if (string.IsNullOrEmpty(sessionId)) return null;
		var group = SessionInfo.NormalizeTitle(
			_sessions.FirstOrDefault(session => string.Equals(session.Id, sessionId, StringComparison.Ordinal))?.Group);
		return group.Length > 0 ? group : null;
	}

	private async void OnCreateSessionRequested(string groupId, string title)
	{
		// The Others id maps to no group at all.
		await CreateSessionAsync(title, GroupOrNone(groupId));
	}

	private async void OnCreateRemoteSessionRequested(string groupId, string title)
	{
		// A remote session needs a link. Without one the user is pointed at the connect button.
		if (_remote == null)
		{
			ShowStatusText("Второй машины нет: нажмите кнопку соединения", error: true);
			return;
		}
		await CreateSessionAsync(title, GroupOrNone(groupId), remote: true);
	}

	private static string? GroupOrNone(string groupId) =>
		groupId == GroupStore.OthersGroupId ? null : groupId;

	private async Task CreateSessionAsync(string title, string? groupId, bool remote = false)
	{
		BusyChanged?.Invoke(this, true);
		try
		{
			// Remote creation falls back to the local bridge if the link dropped after the check.
			var target = remote && _remote != null ? _remote : _bridge;
			var created = await target.CreateSessionAsync(title);
			if (!string.IsNullOrEmpty(groupId))
			{
				_groups.Remember(groupId);
				// The target group is expanded so the new row is visible after the refresh.
				_groups.SetCollapsed(groupId, collapsed: false);
				await target.SetGroupAsync(created.SessionId, groupId);
			}
			else _groups.SetOthersCollapsed(false);
			if (_groupFavorites)
			{
				// В виде «только избранные» новая сессия помечается звёздочкой, чтобы не выпала из вида.
				try { await target.SetFavoriteAsync(created.SessionId, true); }
				catch (Exception ex) { SetStatus("Звёздочка новой сессии не поставилась: " + ex.Message, error: true); }
			}
			await RefreshFreshAsync();
			var item = _items.FirstOrDefault(row => row.IsSession && row.Id == created.SessionId);
			if (item is null)
			{
				// The new row may not be in the first listing. One more refresh after 250 ms is
				// tried before giving up.
				await Task.Delay(250);
				await RefreshFreshAsync();
				item = _items.FirstOrDefault(row => row.IsSession && row.Id == created.SessionId);
			}
			if (item is null)
			{
				SetStatus("Сессия создалась, но не попала в список: " + created.SessionId, error: true);
				return;
			}
			// Not suppressed, so SelectionChanged opens the new session before SessionCreated
			// fires.
			SessionList.SelectedItems.Clear();
			SessionList.SelectedItems.Add(item);
			SessionList.ScrollIntoView(item);
			var groupName = string.IsNullOrEmpty(groupId) ? null : SessionInfo.NormalizeTitle(groupId);
			SetStatus(groupName is null ? "Новая сессия без группы" : "Новая сессия в группе «" + groupName + "»");
			SessionCreated?.Invoke(this, item.Id);
		}
		catch (Exception ex)
		{
			SetStatus("Сессия не создалась: " + ex.Message, error: true);
		}
		finally
		{
			BusyChanged?.Invoke(this, false);
		}
	}

	private async void OnGroupRenameRequested(string groupId, string name)
	{
		var from = SessionInfo.NormalizeTitle(groupId);
		var to = SessionInfo.NormalizeTitle(name);
		// Empty names and a rename to the same name are ignored.
		if (from.Length == 0 || to.Length == 0) return;
		if (string.Equals(from, to, StringComparison.CurrentCulture)) return;
		try
		{
			await _bridge.RenameGroupAsync(from, to);
			// Группа есть у обеих машин.
			if (_remote != null) await _remote.RenameGroupAsync(from, to);
		}
		catch (Exception ex) { SetStatus("Группа не переименована: " + ex.Message, error: true); await RefreshAsync(); return; }
		// The local store is renamed only after the servers accepted.
		_groups.Rename(from, to);
		_groups.Remember(to);
		ShowGroupError();
		await RefreshFreshAsync();
	}

	private void OnGroupCollapseRequested(string groupId, bool collapsed)
	{
		// Favorites and Others keep their collapse state in dedicated fields. Named groups are
		// keyed by name.
		if (groupId == GroupStore.FavoritesGroupId) _groups.SetFavoritesCollapsed(collapsed);
		else if (groupId == GroupStore.OthersGroupId) _groups.SetOthersCollapsed(collapsed);
		else _groups.SetCollapsed(groupId, collapsed);
		Rebuild(preserveSelection: true);
		GroupToggled?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Только эта группа открыта, остальные свёрнуты.</summary>
	private void OnGroupExpandSolo(string groupId)
	{
		// Named groups are compared by name, ignoring case. Favorites and Others are compared by
		// exact id, so exactly one section stays open.
		foreach (var group in _groups.Groups)
			_groups.SetCollapsed(group.Name, !string.Equals(group.Name, groupId, StringComparison.CurrentCultureIgnoreCase));
		_groups.SetFavoritesCollapsed(!string.Equals(groupId, GroupStore.FavoritesGroupId, StringComparison.Ordinal));
		_groups.SetOthersCollapsed(!string.Equals(groupId, GroupStore.OthersGroupId, StringComparison.Ordinal));
		Rebuild(preserveSelection: true);
		GroupToggled?.Invoke(this, EventArgs.Empty);
	}

	private void OnGroupMoveRequested(string sourceId, string targetId, bool after)
	{
		// Rebuilds only when the store reports that the order changed.
		if (_groups.Move(sourceId, targetId, after)) Rebuild(preserveSelection: true);
	}

	private async void OnSessionDropped(string sessionId, string groupId)
	{
		// Группа «Избранное» — отображение членства без записи: не бросаем туда сессию.
		if (groupId == GroupStore.FavoritesGroupId) return;
		// Dropping onto Others assigns the empty group, which removes the session from its group.
		var group = groupId == GroupStore.OthersGroupId ? "" : SessionInfo.NormalizeTitle(groupId);
		try { await BridgeFor(sessionId).SetGroupAsync(SessionKeys.Bare(sessionId), group); }
		catch (Exception ex) { SetStatus("Сессия не перенесена: " + ex.Message, error: true); return; }
		_groups.Remember(group);
		await RefreshFreshAsync();
	}

	private async void OnGroupDeleteRequested(string groupId)
	{
		var name = SessionInfo.NormalizeTitle(groupId);
		if (name.Length == 0) return;
		// The default button is No, so pressing Enter does not delete.
		if (MessageBox.Show(
			Window.GetWindow(this),
			"Удалить группу «" + name + "»?\nСессии останутся в списке без группы.",
			"Удаление группы",
			MessageBoxButton.YesNo,
			MessageBoxImage.Question,
			MessageBoxResult.No) != MessageBoxResult.Yes)
			return;
		// Sessions are matched by normalized group name, ignoring case, on both servers.
		// AssignGroupAsync then sends each batch to its own server.
		var sessionIds = _sessions
			.Where(row => string.Equals(SessionInfo.NormalizeTitle(row.Group), name, StringComparison.CurrentCultureIgnoreCase))
			.Select(row => row.Id)
			.ToList();
		try { await AssignGroupAsync(sessionIds, ""); }
		catch (Exception ex) { SetStatus("Группа не удалена: " + ex.Message, error: true); return; }
		// The group is forgotten locally only after every reassignment went through.
		_groups.Forget(name);
		await RefreshFreshAsync();
	}

	private void OnGroupDragOver(string groupId, bool after)
	{
		// Without a header item or a realized container, the line is hidden rather than drawn at a
		// stale place.
		var header = _items.FirstOrDefault(item => item.IsHeader && item.GroupId == groupId);
		if (header is null) { HideGroupDropLine(); return; }
		if (SessionList.ItemContainerGenerator.ContainerFromItem(header) is not ListBoxItem container)
		{
			HideGroupDropLine();
			return;
		}
		// Позиция берётся по фактическим контейнерам строк.
		var headerTop = container.TranslatePoint(new System.Windows.Point(0, 0), SessionList).Y;
		var headerBottom = headerTop + container.ActualHeight;
		if (after)
		{
			// Низ группы — по её материализованным строкам.
			for (var i = _items.IndexOf(header) + 1; i < _items.Count && !_items[i].IsHeader; i++)
				if (SessionList.ItemContainerGenerator.ContainerFromItem(_items[i]) is ListBoxItem row)
				{
					var rowBottom = row.TranslatePoint(new System.Windows.Point(0, 0), SessionList).Y + row.ActualHeight;
					if (rowBottom > headerBottom) headerBottom = rowBottom;
				}
		}
		// Drawn one pixel above the edge, and never above the top of the canvas.
		System.Windows.Controls.Canvas.SetTop(GroupDropLine, Math.Max(0, (after ? headerBottom : headerTop) - 1));
		GroupDropLine.Width = SessionList.ActualWidth;
		GroupDropLine.Visibility = Visibility.Visible;
	}

	private void OnGroupDragLeave() => HideGroupDropLine();

	private void HideGroupDropLine() => GroupDropLine.Visibility = Visibility.Collapsed;

	private async void MergeSelected_Click(object sender, RoutedEventArgs e)
	{
		var ids = ContextSessions().Select(item => item.Id).ToList();
		if (ids.Count == 0) return;
		var name = NextGroupName();
		// Remembered before the assignment so the new header exists after the refresh.
		_groups.Remember(name);
		try { await AssignGroupAsync(ids, name); }
		catch (Exception ex) { SetStatus("Группа не создана: " + ex.Message, error: true); return; }
		// The merged rows leave the selection, and any pending drag is dropped.
		SessionList.SelectedItems.Clear();
		_selectionAnchor = null;
		_dragArmed = false;
		_dragSession = null;
		await RefreshFreshAsync();
		// Runs after the refresh, when the new header is in _items, so its name editor can open.
		BeginRenameGroup(name);
	}

	private string NextGroupName()
	{
		// Names in use come from both the rows and the stored groups. Numbering works as in
		// NextSessionTitle.
		var taken = new HashSet<string>(_sessions.Select(row => SessionInfo.NormalizeTitle(row.Group)).Where(name => name.Length > 0), StringComparer.CurrentCultureIgnoreCase);
		foreach (var group in _groups.Groups) taken.Add(SessionInfo.NormalizeTitle(group.Name));
		const string baseName = "Новая группа";
		if (!taken.Contains(baseName)) return baseName;
		for (int n = 2; n < 1000; n++)
		{
			var candidate = $"{baseName} ({n})";
			if (!taken.Contains(candidate)) return candidate;
		}
		return baseName;
	}

	private void BeginRenameGroup(string groupName)
	{
		var header = _items.FirstOrDefault(item => item.IsHeader && item.CanRename && string.Equals(item.GroupName, groupName, StringComparison.CurrentCultureIgnoreCase));
		if (header is null) return;
		// The edit flag is set at once. Opening the editor waits for Loaded priority, when the
		// scrolled-to container exists.
		header.IsEditing = true;
		SessionList.ScrollIntoView(header);
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
		{
			if (SessionList.ItemContainerGenerator.ContainerFromItem(header) is not DependencyObject container) return;
			FindChild<SessionGroupHeader>(container)?.BeginEditName();
		}));
	}

	private void SessionList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Any left press ends the right-click selection guard.
		_selectionBeforeContext = null;
		// Клик по списку — ручное действие: авто-раскрытие больше не сворачивает панель.
		_autoExpanded = false;
		// Double clicks are left to the default handling.
		if (e.ClickCount > 1) return;
		// Clicks on buttons, text boxes and scroll bars inside a row keep their own behavior.
		if (IsInteractive(e.OriginalSource as DependencyObject)) return;
		var container = ContainerFor(e.OriginalSource as DependencyObject);
		if (container?.DataContext is not SessionItem item)
		{
			// A click outside any row clears the selection and the anchor.
			ClearSelection();
			return;
		}
		// Headers handle their own clicks.
		if (item.IsHeader) return;
		_pressItem = item;
		_pressCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
		_pressShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
		_dragSession = item;
		_dragStart = e.GetPosition(SessionList);
		_dragArmed = true;
		// Handling the press stops the ListBox from selecting on mouse down. Selection is applied
		// on mouse up, so starting a drag does not change it.
		e.Handled = true;
	}

	private void SelectOnly(SessionItem item)
	{
		SessionList.SelectedItems.Clear();
		SessionList.SelectedItems.Add(item);
	}

	private void ToggleSelection(SessionItem item)
	{
		if (SessionList.SelectedItems.Contains(item)) SessionList.SelectedItems.Remove(item);
		else SessionList.SelectedItems.Add(item);
	}

	private void SelectRange(SessionItem from, SessionItem to, bool add)
	{
		var rows = _items.Where(item => item.IsSession).ToList();
		// Both ends must be session rows in the current list, or only the clicked row is selected.
		// Anchor index 2 and a click on index 5 select rows 2 to 5. With Ctrl held, the earlier
		// selection is kept.
		int a = rows.IndexOf(from), b = rows.IndexOf(to);
		if (a < 0 || b < 0) { SelectOnly(to); return; }
		if (!add) SessionList.SelectedItems.Clear();
		var lo = Math.Min(a, b);
		var hi = Math.Max(a, b);
		for (int i = lo; i <= hi; i++)
			if (!SessionList.SelectedItems.Contains(rows[i])) SessionList.SelectedItems.Add(rows[i]);
	}

	private void ClearSelection()
	{
		_dragArmed = false;
		_dragSession = null;
		_pressItem = null;
		SessionList.SelectedItems.Clear();
		_selectionAnchor = null;
	}

	private void SessionList_PreviewMouseMove(object sender, MouseEventArgs e)
	{
		if (!_dragArmed || _dragSession == null || e.LeftButton != MouseButtonState.Pressed) return;
		var point = e.GetPosition(SessionList);
		// A drag starts only after moving at least 5 px on either axis.
		if (Math.Abs(point.X - _dragStart.X) < 5.0
			&& Math.Abs(point.Y - _dragStart.Y) < 5.0) return;
		var dragged = _dragSession;
		// Press state is cleared before the drag, so the mouse up after a drop selects nothing.
		_dragArmed = false;
		_dragSession = null;
		_pressItem = null;
		// DoDragDrop returns only when the drop has finished. The session id travels under the
		// headers' SessionDragFormat, the name their drop reads.
		DragDrop.DoDragDrop(SessionList, new DataObject(SessionGroupHeader.SessionDragFormat, dragged.Id), DragDropEffects.Move);
	}

	private void SessionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		var item = _pressItem;
		// Modifiers come from the moment of the press, not the release.
		bool ctrl = _pressCtrl, shift = _pressShift;
		_pressItem = null;
		_dragArmed = false;
		_dragSession = null;
		// The pressed item must still be in the list; a refresh in between may have replaced it.
		if (item is null || !SessionList.Items.Contains(item)) return;
		// Shift with an anchor selects a range. Ctrl toggles the row and moves the anchor. A plain
		// click selects only this row, raises SelectionClicked and returns without refocusing the
		// list.
		if (shift && _selectionAnchor is not null) SelectRange(_selectionAnchor, item, ctrl);
		else if (ctrl) { ToggleSelection(item); _selectionAnchor = item; }
		else { SelectOnly(item); _selectionAnchor = item; SelectionClicked?.Invoke(this, EventArgs.Empty); return; }
		SessionList.Focus();
	}

	private void SessionList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
	{
		var item = ContainerFor(e.OriginalSource as DependencyObject)?.DataContext as SessionItem;
		if (item is null)
		{
			// A right click on empty space clears the selection and marks the menu as having no
			// target.
			_contextOnGroup = true;
			_contextTargets = null;
			_selectionBeforeContext = null;
			SessionList.SelectedItems.Clear();
			return;
		}
		if (item.IsHeader) { _contextOnGroup = true; _selectionBeforeContext = null; return; }
		_contextOnGroup = false;
		// The snapshot lets SelectionChanged undo whatever the ListBox does to the selection on
		// this click.
		_selectionBeforeContext = SelectedSessionIds();
		// A row outside the selection becomes the only target, and the selection itself is left
		// alone.
		_contextTargets = SessionList.SelectedItems.Contains(item) ? null : new List<SessionItem> { item };
	}

	private void RestoreSelectionAfterRightClick()
	{
		var before = _selectionBeforeContext;
		_selectionBeforeContext = null;
		// Nothing changes when the selection already matches the snapshot.
		if (before is null || before.SetEquals(SelectedSessionIds())) return;
		ApplySelection(before);
	}

	private void ApplySelection(HashSet<string> ids)
	{
		// An empty snapshot is cleared directly. RestoreSelection would refill it from the saved
		// selection.
		if (ids.Count > 0) { RestoreSelection(ids); return; }
		_restoringSelection = true;
		try { SessionList.SelectedItems.Clear(); }
		finally { _restoringSelection = false; }
	}

	private void SessionList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		_autoExpanded = false;
		RestoreSelectionAfterRightClick();
		var targets = ContextSessions();
		// With no targets the menu is cancelled, for example on a header or empty space.
		if (targets.Count == 0) { e.Handled = true; return; }
		var suffix = targets.Count > 1 ? $" ({targets.Count})" : "";
		// The archive label offers to unarchive only when every target is archived, matching
		// ArchiveSelected_Click.
		ArchiveSelectedItem.Header = (targets.All(item => item.IsArchived) ? "Убрать из архива" : "В архив") + suffix;
		MergeSelectedItem.IsEnabled = true;
		MergeSelectedItem.Header = targets.Count > 1 ? $"Объединить выбранные ({targets.Count}) в группу" : "Объединить в группу";
		// Release is offered only for a single row this client holds, or one selected on the
		// remote side.
		bool runtime = targets.Count == 1 && (targets[0].IsOurs || targets[0].IsRemoteSelected);
		ReleaseSelectedItem.Visibility = runtime ? Visibility.Visible : Visibility.Collapsed;
		DeleteSelectedItem.Header = targets.Count > 1 ? $"Удалить выбранные ({targets.Count})…" : "Удалить сессию…";
	}

	private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
	{
		var selected = ContextSessions();
		if (selected.Count == 0) return;
		// At most six names are listed. With eight targets, six names are followed by "and 2
		// more".
		var names = string.Join("\n", selected.Take(6).Select(item => "· " + item.DisplayTitle));
		if (selected.Count > 6) names += $"\n· и ещё {selected.Count - 6}";
		var confirm = new ConfirmWindow((selected.Count > 1 ? $"Удалить сессий: {selected.Count}?" : "Удалить сессию?")
			+ "\n\n" + names + "\n\n" + (selected.Count > 1 ? "Сессии удалятся безвозвратно." : "Сессия удалится безвозвратно."))
		{ Owner = Window.GetWindow(this) };
		// Deletion requires both a true dialog result and the window's own Confirmed flag.
		if (confirm.ShowDialog() != true || !confirm.Confirmed) return;
		BusyChanged?.Invoke(this, true);
		var failed = new List<string>();
		try
		{
			foreach (var item in selected)
			{
				try { await BridgeFor(item.Id).DeleteAsync(item.Id); }
				catch (Exception ex) { failed.Add(item.DisplayTitle + ": " + ex.Message); }
			}
		}
		finally { BusyChanged?.Invoke(this, false); }
		SessionList.SelectedItems.Clear();
		// A deleted open session is left, as on Esc: the saved selection is dropped so the refresh
		// does not restore it, and the panels are told: an emptied selection raises no SessionSelected.
		if (!string.IsNullOrEmpty(_savedSelection) && selected.Any(item => item.Id == _savedSelection))
		{
			_savedSelection = null;
			SessionSelected?.Invoke(this, null);
		}
		// The refresh drops the deleted rows. The status message is set after it, so the refresh
		// cannot overwrite it.
		await RefreshAsync();
		if (failed.Count == 0) SetStatus(selected.Count == 1 ? "Сессия удалена" : $"Удалено сессий: {selected.Count}");
		else SetStatus("Не удалилось: " + string.Join("; ", failed), error: true);
	}

	private async void ReleaseSelected_Click(object sender, RoutedEventArgs e)
	{
		var targets = ContextSessions();
		// Release works on exactly one target.
		if (targets.Count != 1) return;
		try { await BridgeFor(targets[0].Id).ReleaseAsync(targets[0].Id); SetStatus("Сессия отпущена: её может взять другой клиент"); }
		catch (Exception ex) { SetStatus("Отпустить не вышло: " + ex.Message, error: true); }
	}

	private void SessionsMenu_Closed(object sender, RoutedEventArgs e)
	{
		// Clears all right-click state, so the next selection change is handled normally.
		_contextOnGroup = false;
		_selectionBeforeContext = null;
		_contextTargets = null;
	}

	private void Collapse_Click(object sender, RoutedEventArgs e)
	{
		// A manual collapse ends auto-expand's claim on the panel.
		_autoExpanded = false;  // ручное сворачивание отменяет авто-раскрытие
		SetCollapsed(true);
		PanelTouched?.Invoke(this, EventArgs.Empty);
	}

	private void CollapsedRoot_MouseUp(object sender, MouseButtonEventArgs e)
	{
		// Marked handled so the mouse up does not reach elements behind the collapsed strip.
		e.Handled = true;
		_autoExpanded = false;  // ручное разворачивание: уход мыши панель не сворачивает
		SetCollapsed(false);
	}

	private void SetCollapsed(bool collapsed)
	{
		// Swaps the full and collapsed roots, and reports only real changes.
		if (_collapsed == collapsed) return;
		_collapsed = collapsed;
		ContentRoot.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
		CollapsedRoot.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
		CollapsedChanged?.Invoke(this, collapsed);
	}

	private void ShowGroupError()
	{
		// Without a group store error this clears the status line.
		if (string.IsNullOrWhiteSpace(_groups.LastError))
		{
			SetStatus("");
			return;
		}
		SetStatus("Группы: " + _groups.LastError, error: true);
	}

	private void SetStatus(string text, bool error = false)
	{
		StatusText.Text = text;
		// The brush comes from the "Bad" or "TextMuted" resource. Whitespace-only text hides the
		// line.
		StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "Bad" : "TextMuted");
		StatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// Last seen running state per session id, compared on the next refresh or snapshot.
	/// </summary>
	private readonly Dictionary<string, bool> _wasRunning = new(StringComparer.Ordinal);

	/// <summary>Ход сессии закончился с прошлого опроса — проигрывается звук.</summary>
	private void MarkFinishedTurns(IReadOnlyList<SessionInfo> sessions)
	{
		foreach (var session in sessions)
		{
			bool isRunning = session.IsRunning;
			// A session seen for the first time counts as not running before. A turn already
			// running at the first load therefore plays no sound when it ends only if it was seen
			// running first.
			bool previously = _wasRunning.TryGetValue(session.Id, out var prev) && prev;
			_wasRunning[session.Id] = isRunning;

			// One sound per finished session. Two turns ending in the same refresh play it twice.
			if (previously && !isRunning)
				SoundStore.PlayCurrent();
		}
	}

	private async Task SetUnreadAsync(string sessionId, bool value)
	{
		// Routed per session. A failure shows in the status line and the local IsNew is not
		// reverted.
		try { await BridgeFor(sessionId).SetUnreadAsync(sessionId, value); }
		catch (Exception ex) { SetStatus("Отметка непрочитанного не записалась: " + ex.Message, error: true); }
	}

	/// <summary>Переключить отметку непрочитанного у выбранной сессии.</summary>
	public async Task ToggleUnreadAsync()
	{
		// Uses the same primary-row choice as SelectionChanged. The local mark flips before the
		// request is sent.
		var item = SessionList.SelectedItem as SessionItem;
		if (item is null || !item.IsSession) item = SelectedSessions().LastOrDefault();
		if (item is null) { SetStatus("Отметка непрочитанного: сессия не выбрана", error: true); return; }
		var value = !item.IsNew;
		item.IsNew = value;
		await SetUnreadAsync(item.Id, value);
	}

	private bool IsCurrent(SessionItem item) => IsCurrent(item.Id);

	/// <summary>
	/// True when the id is the saved selection or any selected row.
	/// </summary>
	private bool IsCurrent(string sessionId) =>
		string.Equals(_savedSelection, sessionId, StringComparison.Ordinal)
		|| SessionList.SelectedItems.OfType<SessionItem>().Any(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal));

	public void Stop()
	{
		// Disposes the load service before the local bridge it was built on.
		Loads.Dispose();
		_bridge.Dispose();
	}

	private ListBoxItem? ContainerFor(DependencyObject? source)
	{
		// Content elements are first mapped to a visual parent, and then the containing
		// ListBoxItem is searched upward.
		source = VisualSource(source);
		return source is null ? null : FindAncestor<ListBoxItem>(source);
	}

	// Контентные элементы (Hyperlink) — не визуальные: по ним VisualTreeHelper родителей не находит.
	private static DependencyObject? VisualSource(DependencyObject? source)
	{
		// Tries the content parent first, then the logical Parent of a FrameworkContentElement,
		// and gives null otherwise.
		if (source is System.Windows.ContentElement content)
			return ContentOperations.GetParent(content) ?? (content as System.Windows.FrameworkContentElement)?.Parent;
		return source;
	}

	private static bool IsInteractive(DependencyObject? source)
	{
		source = VisualSource(source);
		// Checks for a Button, TextBox or ScrollBar anywhere above the source. Any of them makes
		// the press interactive.
		return FindAncestor<System.Windows.Controls.Button>(source) != null
			|| FindAncestor<System.Windows.Controls.TextBox>(source) != null
			|| FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(source) != null;
	}

	private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
	{
		// The source itself counts as a match. The walk then follows visual parents to the root.
		for (; source != null; source = VisualTreeHelper.GetParent(source))
			if (source is T match) return match;
		return null;
	}

	private static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
	{
		if (parent is null) return null;
		// Depth-first search: each child's subtree is searched before its next sibling, and the
		// first match found is returned.
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
		{
			var child = VisualTreeHelper.GetChild(parent, i);
			if (child is T match) return match;
			var nested = FindChild<T>(child);
			if (nested != null) return nested;
		}
		return null;
	}

}
