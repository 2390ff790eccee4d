/*
 * Joins the session list, stream and editor panels inside the main window. The constructor
 * subscribes to panel events and gives the stream and editor delegates that reach session data
 * through the list's bridges. OnLoaded starts the local feed and the scheduler. Feed callbacks are
 * queued to the UI thread and passed into the panels. Picking a session flows through ShowSession
 * to the stream, the editor and the bridge that serves it. Splitter moves and filter changes write
 * the layout store, and closing saves the window placement, then stops the panels, the remote
 * link, the feeds and the scheduler, in that order.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Stream;
using Orchestratus.Views;

namespace Orchestratus;

/// <summary>
/// The program's one main window: it hosts the session list, the stream and the editor, joins them
/// to each other and to the bridges, and keeps the layout.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once; splitter drags and filter changes modify it and save it back whole.
    /// </summary>
    private readonly LayoutData _layout = LayoutStore.Load();
    private readonly LoadScheduler _scheduler = new();
    private StreamFeed? _localFeed;
    private StreamFeed? _remoteFeed;
    /// <summary>
    /// The bridge the remote feed was made for, compared by reference in FollowRemote to detect a
    /// changed link.
    /// </summary>
    private SessionBridgeClient? _remoteFeedBridge;
    /// <summary>
    /// The bridge last asked to stream a session, kept so it can be told to stop when another
    /// bridge takes over.
    /// </summary>
    private SessionBridgeClient? _selectedBridge;
    private string? _sessionId;
    private bool _applyingFilters;
    /// <summary>
    /// Makes sure the local rules problem reaches the status line only once per run.
    /// </summary>
    private bool _rulesShown;
    /// <summary>
    /// Set on the first pass of OnClosing, so that its own later Close call goes through.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Counts busy operations from the list, the stream and transfers; the busy cursor shows while
    /// the count is above zero.
    /// </summary>
    private int _busy;
    // The panel that fills the window, or null.
    private FrameworkElement? _screen;
    // The panel the keys act on, and which of the stream and the editor was active last.
    private FrameworkElement? _active;
    private FrameworkElement? _lastWork;
    /// <summary>
    /// Zoom factor per panel; a panel with no entry counts as 1.0.
    /// </summary>
    private readonly Dictionary<FrameworkElement, double> _zoom = new();
    /// <summary>
    /// Ids of approvals that currently have an open window.
    /// </summary>
    private readonly HashSet<string> _approvals = new(StringComparer.Ordinal);
    /// <summary>
    /// Open diff windows, kept so Ctrl+plus and Ctrl+minus zoom them along with the panels.
    /// </summary>
    private readonly List<DiffWindow> _diffs = new();

    public MainWindow()
    {
        InitializeComponent();
        RestorePlacement();
        ApplyLayout();

        _applyingFilters = true;
        List.ApplyFilters(_layout.ShowArchived, _layout.ShowFavoriteGroup, _layout.ShowTime, _layout.AutoExpand);
        _applyingFilters = false;
        List.FiltersChanged += (_, _) => SaveFilters();
        List.CollapsedChanged += (_, collapsed) => ApplyLayout();
        List.SessionSelected += (_, item) => ShowSession(item?.Id);
        List.SelectionClicked += (_, _) => { List.SetSelecting(false); Stream.FocusStream(); };
        List.SessionCreated += (_, id) => { ShowSession(id); Editor.FocusEditor(); };
        List.SessionsRefreshed += (_, _) => RefreshMarks();
        // A changed link may need a remote feed made or dropped, and the button text follows the
        // link state.
        List.ConnectionChanged += (_, _) => { FollowRemote(); UpdateConnectButton(); };
        List.PanelTouched += (_, _) => SetActive(List);
        List.EditCommitted += (_, _) => List.FocusList();
        List.EditCancelled += (_, _) => List.FocusList();
        List.BusyChanged += (_, busy) => SetBusy(busy);

        // The stream reaches calls, files and open-file lists through the list, which picks the
        // bridge for each session.
        Stream.Loads = List.Loads;
        Stream.CallLoader = List.GetCallAsync;
        Stream.FileReader = List.ReadFileAsync;
        Stream.FileWriter = List.WriteFileAsync;
        Stream.OpenFilesReader = List.ReadOpenFilesAsync;
        Stream.OpenFilesWriter = List.WriteOpenFilesAsync;
        Stream.RemoteCheck = List.RunsRemote;
        // A session counts as free only when it is not running, not occupied and not read-only.
        Stream.FreeCheck = id => !List.IsSessionRunning(id) && !List.IsSessionOccupied(id) && !List.IsReadOnlySession(id);
        Stream.RemoteLinkCheck = () => List.IsRemoteConnected;
        Stream.StopRequested += (_, id) => _ = List.StopAsync(id);
        Stream.QuoteRequested += (_, text) => Editor.InsertQuote(text);
        Stream.DeleteRequested += (_, refs) => _ = EraseAsync(refs);
        Stream.TransferRequested += (_, toLocal) => _ = TransferAsync(toLocal);
        Stream.ScreenRequested += (_, _) => ToggleScreen(Stream);
        Stream.BusyChanged += (_, busy) => SetBusy(busy);
        Stream.DiffRequested += (_, request) => ShowDiff(request);
        Stream.AraxisRequested += (_, request) => _ = AraxisAsync(request);

        // Drafts go through the bridge that owns the session id, whether local or remote.
        Editor.DraftReader = id => List.BridgeFor(id).GetDraftAsync(id);
        Editor.DraftWriter = (id, text) => List.BridgeFor(id).SaveDraftAsync(id, text);
        Editor.SendRequested += (_, text) => _ = SendAsync(text);
        Editor.DraftSaved += (_, _) => MarkDraft();
        Editor.ScreenRequested += (_, _) => ToggleScreen(Editor);

        // Periodic jobs for sessions, inbound clients and the remote link; they start in OnLoaded.
        _scheduler.Add("sessions", List.RefreshAsync);
        _scheduler.Add("inbound", List.RefreshInboundAsync);
        _scheduler.Add("remote", List.CheckRemoteAsync);
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateConnectButton();
        SetActive(Stream);
        // Only the local feed is made here; a remote feed appears through FollowRemote when a link
        // is up.
        _localFeed = Feed(List.Bridge, remote: false);
        _scheduler.Start();
        // Auto-connect skips a machine that already serves inbound clients, so count them first.
        await List.RefreshInboundAsync();
        await List.TryAutoConnectAsync();
    }

    // ---- the bridges' streams ----

    private StreamFeed Feed(SessionBridgeClient bridge, bool remote)
    {
        var feed = List.CreateFeed(bridge);
        // Every callback is queued with OnUi, so panel updates run on the UI thread in the order
        // they arrive.
        feed.Sessions += rows => OnUi(() => List.ApplyRows(rows));
        feed.Snapshot += (id, events) => OnUi(() => _ = Stream.ApplySnapshotAsync(id, events));
        feed.Patch += (id, appended, updated, indexes) => OnUi(() => Stream.QueuePatch(id, appended, updated, indexes));
        feed.Grown += (id, chunks) => OnUi(() => Stream.ApplyGrown(id, chunks));
        feed.Draft += (id, text) => OnUi(() => Editor.ApplyDraftFromServer(id, text));
        feed.Open += (id, path) => OnUi(() => Stream.OpenFileFrom(id, path));
        feed.Approval += (id, approval, tool, text) => OnUi(() => ShowApproval(id, approval, tool, text));
        // Only a remote feed reports the server's reason for closing.
        if (remote) feed.Bye += reason => OnUi(() => List.ShowServerClosed(reason));
        feed.Start();
        return feed;
    }

    /// <summary>
    /// BeginInvoke queues the action and returns without waiting for it.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.BeginInvoke(action);

    // A link to the second machine gets its own feed while it lasts.
    private void FollowRemote()
    {
        // If the link is unchanged, including both values being null, the current feed is kept;
        // otherwise the old feed is disposed before any new one is made.
        if (ReferenceEquals(List.Remote, _remoteFeedBridge)) return;
        _remoteFeed?.Dispose();
        _remoteFeed = null;
        _remoteFeedBridge = List.Remote;
        if (_remoteFeedBridge == null) return;
        _remoteFeed = Feed(_remoteFeedBridge, remote: true);
        // The remote rules problem is shown each time a feed is made for a new link.
        if (_remoteFeedBridge.RulesProblem.Length > 0) List.ShowStatusText(_remoteFeedBridge.RulesProblem, error: true);
    }

    // A pending approval is sent again on each selection; one window stands for it.
    private void ShowApproval(string sessionId, string id, string tool, string text)
    {
        // Add fails for an id that already has a window, so repeated pushes open nothing new.
        // Closed removes the id, so a later push can open a window again.
        if (!_approvals.Add(id)) return;
        var window = new ApprovalWindow(tool, text, answer => List.AnswerApprovalAsync(sessionId, id, answer)) { Owner = this };
        window.Closed += (_, _) => _approvals.Remove(id);
        SoundStore.PlayApprovalCurrent();
        window.Show();
    }

    private void ShowDiff(Core.Diff.DiffRequest request)
    {
        var window = new DiffWindow(request) { Owner = this };
        // Listed for zoom and removed again when the window closes.
        _diffs.Add(window);
        window.Closed += (_, _) => _diffs.Remove(window);
        window.Show();
    }

    private async Task AraxisAsync(Core.Diff.DiffRequest request)
    {
        try
        {
            await DiffWindow.AraxisAsync(request);
        }
        catch (Exception error)
        {
            // The call at the wiring site discards the task, so the failure is reported here
            // instead of being thrown.
            List.ShowStatusText("Araxis не открыт: " + error.Message, error: true);
        }
    }

    // ---- the bar ----

    private void UpdateConnectButton()
    {
        // Link states are checked first; only when none matches do the inbound client count or a
        // lost inbound client pick the text.
        ConnectButton.Content = List.ConnectionState switch
        {
            SessionListPanel.LinkState.Busy => "Подключаюсь…",
            SessionListPanel.LinkState.Ok => "Отключиться от " + List.RemoteAddress,
            SessionListPanel.LinkState.Lost => "Связь потеряна: подключиться",
            SessionListPanel.LinkState.Error => "Не подключились: ещё раз",
            _ when List.InboundClients > 0 => $"Клиентов: {List.InboundClients} — отключить",
            _ when List.InboundLost => "Клиент отключился: подключиться",
            _ => "Подключиться ко второй машине",
        };
        // Only shown while a remote link is live.
        RemoteServerButton.Visibility = List.IsRemoteConnected ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e) => await List.ToggleConnectionAsync();

    private void Server_Click(object sender, RoutedEventArgs e) => new ServerWindow(List.Bridge) { Owner = this }.Show();

    private void RemoteServer_Click(object sender, RoutedEventArgs e)
    {
        if (List.Remote is { } remote) new ServerWindow(remote) { Owner = this }.Show();
    }

    private void Hotkeys_Click(object sender, RoutedEventArgs e) => new HotkeysWindow { Owner = this }.Show();

    // ---- the active panel ----

    private void SetActive(FrameworkElement panel)
    {
        _active = panel;
        if (panel != List) _lastWork = panel;
        // The focused panel is Active. When focus is in the list, the work panel that was active
        // last stays marked as Last. For example, moving from the editor to the list gives Editor
        // Last and Stream Idle.
        Stream.SetFrame(panel == Stream ? PanelFrame.Active : _lastWork == Stream ? PanelFrame.Last : PanelFrame.Idle);
        Editor.SetFrame(panel == Editor ? PanelFrame.Active : _lastWork == Editor ? PanelFrame.Last : PanelFrame.Idle);
        List.SetActiveFrame(panel == List);
    }

    private FrameworkElement? PanelOf(DependencyObject? element)
    {
        if (element is not Visual visual) return null;
        // Returns the first panel that is the element itself or contains it.
        foreach (var panel in new FrameworkElement[] { List, Stream, Editor })
            if (panel == visual || panel.IsAncestorOf(visual)) return panel;
        return null;
    }

    private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus that lands outside all three panels leaves the active panel as it was.
        if (PanelOf(e.NewFocus as DependencyObject) is { } panel) SetActive(panel);
    }

    // A press outside an open name edit commits it.
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The click's source is passed on so the list can tell whether the press was inside the
        // edit box.
        if (List.IsEditingName) List.CommitActiveEdit(e.OriginalSource as DependencyObject);
    }

    // ---- keys and zoom ----

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms the panel under the mouse, and marking the event handled keeps
        // that panel from scrolling.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        if (new FrameworkElement[] { List, Stream, Editor }.FirstOrDefault(panel => panel.IsMouseOver) is not { } under) return;
        e.Handled = true;
        Zoom(under, e.Delta > 0 ? 1 : -1);
    }

    // Each step is a tenth of the base size, from 0.6 to 2.5 of it.
    private void Zoom(FrameworkElement panel, int step)
    {
        // Rounding to one decimal stops repeated 0.1 steps from drifting: 1.0 after three steps up
        // is 1.3, and a step past 2.5 stays at 2.5.
        var factor = Math.Clamp(Math.Round(_zoom.GetValueOrDefault(panel, 1.0) + step * 0.1, 1), 0.6, 2.5);
        _zoom[panel] = factor;
        switch (panel)
        {
            case SessionListPanel list: list.ReapplyFont(factor); break;
            case StreamPanel stream: stream.ReapplyFont(factor); break;
            case EditorPanel editor: editor.ReapplyFont(factor); break;
        }
    }

    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var handled = true;
        switch (key)
        {
            // Case order matters: Ctrl+Tab is matched here first, and the plain Tab case below
            // requires no modifiers at all.
            case Key.Tab when ctrl:
                List.SelectSessionStep(shift ? -1 : 1);
                break;
            case Key.PageDown when ctrl:
                List.SelectSessionStep(1);
                break;
            case Key.PageUp when ctrl:
                List.SelectSessionStep(-1);
                break;
            // Plain Tab switches focus between the editor and the stream, unless a list name is
            // being edited.
            case Key.Tab when Keyboard.Modifiers == ModifierKeys.None && !List.IsEditingName:
                if (_active == Editor) Stream.FocusStream();
                else Editor.FocusEditor();
                break;
            // The digit gives the tab number, so Ctrl+3 shows tab 3.
            case >= Key.D0 and <= Key.D9 when ctrl:
                Stream.ShowTab(key - Key.D0);
                break;
            case Key.F when ctrl:
                if (_active == Editor) Editor.OpenSearch();
                else if (!Stream.OpenFileSearch()) Stream.OpenSearch();
                break;
            // Plus and minus share one body, which reads the direction from the key and steps all
            // three panels and every open diff window together.
            case Key.OemPlus or Key.Add when ctrl:
            case Key.OemMinus or Key.Subtract when ctrl:
                foreach (var panel in new FrameworkElement[] { List, Stream, Editor })
                    Zoom(panel, key is Key.OemPlus or Key.Add ? 1 : -1);
                foreach (var diff in _diffs) diff.Zoom(key is Key.OemPlus or Key.Add ? 1 : -1);
                break;
            case Key.P when ctrl:
                // Marked before the await: routing goes on as soon as the handler yields.
                e.Handled = true;
                // ShowDialog blocks until the window closes, and the remote settings are applied
                // after it.
                new SettingsWindow(List.IsRemoteConnected) { Owner = this }.ShowDialog();
                await List.ApplyRemoteSettingsAsync();
                break;
            case Key.U when ctrl:
                e.Handled = true;
                await List.ToggleUnreadAsync();
                break;
            case Key.F11:
                // With a panel already filling the window, F11 brings everything back; otherwise
                // it fills the editor if it is active, else the stream.
                ToggleScreen(_screen ?? (_active == Editor ? Editor : Stream));
                break;
            case Key.F1:
                new HotkeysWindow { Owner = this }.Show();
                break;
            // Escape is left alone while renaming or typing in a list text box. Otherwise each
            // press undoes one thing, in this order: full screen, stream searches, editor search,
            // delete mode, and finally leaving the session for list selection.
            case Key.Escape when !List.IsEditingName && !(Keyboard.FocusedElement is TextBox box && List.IsAncestorOf(box)):
                if (_screen != null) ToggleScreen(_screen);
                else if (Stream.IsSearchOpen || Stream.IsFileSearchOpen) Stream.CloseSearch();
                else if (Editor.IsSearchOpen) Editor.CloseSearch();
                else if (Stream.IsDeleteMode) Stream.EndDeleteMode();
                else if (_sessionId != null)
                {
                    List.LeaveSession();
                    List.SetSelecting(true);
                    List.FocusList();
                }
                else handled = false;
                break;
            // Arrows and Enter move and pick in the list only in selecting mode, with no
            // modifiers, and not while typing in a list box.
            case Key.Up or Key.Down when List.IsSelecting && Keyboard.Modifiers == ModifierKeys.None && !TypingInList():
                List.CursorStep(key == Key.Up ? -1 : 1);
                break;
            case Key.Enter when List.IsSelecting && Keyboard.Modifiers == ModifierKeys.None && !TypingInList():
                List.CommitCursor();
                break;
            // Ctrl+V while the stream is active pastes clipboard text into the editor and focuses
            // it; without text the key routes normally.
            case Key.V when ctrl && _active == Stream && Clipboard.ContainsText():
                Editor.InsertText(Clipboard.GetText());
                Editor.FocusEditor();
                break;
            default:
                handled = false;
                break;
        }
        // The awaited cases already set Handled before their first await, since this line runs
        // only after they resume.
        if (handled) e.Handled = true;
    }

    // A create or rename box inside the list keeps Enter and the arrows; the name search box is the
    // one meant to move and pick in the list.
    private bool TypingInList() =>
        Keyboard.FocusedElement is TextBox box && box != List.NameSearchEdit && List.IsAncestorOf(box);

    // ---- the open session ----

    private void ShowSession(string? id)
    {
        // An empty id is treated as no session, and the stream is then given an empty string.
        _sessionId = string.IsNullOrEmpty(id) ? null : id;
        Stream.LoadSession(_sessionId ?? "");
        Editor.ShowSession(_sessionId);
        RefreshMarks();
        // Not awaited; SelectAsync reports its own failures in the status line.
        _ = SelectAsync(_sessionId);
    }

    // The bridge pushes the events of the session this client shows; another bridge that was
    // showing one is told to stop.
    private async Task SelectAsync(string? id)
    {
        var bridge = id == null ? null : List.BridgeFor(id);
        try
        {
            // A different bridge is told to stop with an empty id before the new one starts. The
            // same bridge simply receives the new id.
            if (_selectedBridge != null && !ReferenceEquals(_selectedBridge, bridge)) await _selectedBridge.SelectAsync("stream", "");
            _selectedBridge = bridge;
            if (bridge != null) await bridge.SelectAsync("stream", id!);
        }
        catch (Exception error)
        {
            List.ShowStatusText("Сессия не выбрана на сервере: " + error.Message, error: true);
        }
    }

    private void RefreshMarks()
    {
        // The remote bridge's problem is shown from FollowRemote instead.
        if (!_rulesShown && List.Bridge.RulesProblem.Length > 0)
        {
            _rulesShown = true;
            List.ShowStatusText(List.Bridge.RulesProblem, error: true);
        }
        // Marks apply only to an open session.
        if (_sessionId is not { } id) return;
        var running = List.IsSessionRunning(id);
        var readOnly = List.IsReadOnlySession(id);
        Stream.SetSessionMarks(running, List.IsSessionOccupied(id));
        Stream.SetReadOnly(readOnly);
        Editor.SetSessionRunning(running);
        Editor.SetReadOnly(readOnly);
    }

    private void MarkDraft()
    {
        // The draft flag is set only on the list row of the open session, and is true when the
        // editor holds any text.
        if (List.CurrentSession is { } row && row.Id == _sessionId) row.HasDraft = Editor.Text.Length > 0;
    }

    private async Task SendAsync(string text)
    {
        if (_sessionId is not { } id) return;
        // The draft is cleared only when the send reports success; on failure it stays in the
        // editor.
        if (await List.SendAsync(id, text, Editor.Mode, Stream.ToolsPayload)) Editor.ClearDraft(id, text);
    }

    private async Task EraseAsync(IReadOnlyList<DeleteRef> refs)
    {
        if (_sessionId is not { } id) return;
        try
        {
            // Delete mode ends and the stream reloads only after the bridge has erased; on failure
            // the status line explains why.
            await List.BridgeFor(id).EraseMessagesAsync(id, refs);
            Stream.FinishErase();
            await Stream.ReloadAsync();
        }
        catch (Exception error)
        {
            List.ShowStatusText("Сообщения не удалены: " + error.Message, error: true);
        }
    }

    // Moves the open session to the other machine: packed on its bridge, imported on the other,
    // then retired where it was.
    private async Task TransferAsync(bool toLocal)
    {
        if (_sessionId is not { } id) return;
        var source = List.BridgeFor(id);
        var target = toLocal ? List.Bridge : List.Remote;
        // Without a remote link the target is null. A target equal to the source means the session
        // is already on that machine, so nothing happens.
        if (target == null || ReferenceEquals(source, target)) return;
        try
        {
            SetBusy(true);
            // Packed on the source and imported on the target. The source is retired only after
            // the import succeeds, so a failed import leaves it as it was.
            var created = await target.ImportAsync(await source.PackAsync(id));
            await source.RetireAsync(id);
            await List.RefreshAsync();
            // Reopened under the id the target assigned.
            List.ReopenSession(created.SessionId);
        }
        catch (Exception error)
        {
            List.ShowStatusText("Сессия не перенесена: " + error.Message, error: true);
        }
        finally
        {
            // Pairs with SetBusy(true) so the count drops even when a step throws.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Clamped at zero so an unmatched false cannot push the count below it. Two starts and one
        // end leave 1, and the cursor stays busy.
        _busy = Math.Max(0, _busy + (busy ? 1 : -1));
        Cursor = _busy > 0 ? Cursors.AppStarting : null;
    }

    // ---- layout ----

    private void ApplyLayout()
    {
        // 0.22 is the default when no positive share has been saved.
        var listShare = _layout.SessionShare > 0 ? _layout.SessionShare : 0.22;
        ListColumn.Width = List.IsCollapsed ? GridLength.Auto : new GridLength(listShare, GridUnitType.Star);
        ListSplitter.Visibility = List.IsCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // Star widths keep the saved ratio: a share of 0.22 gives 0.22* to the list and 0.78* to
        // the work area. A collapsed list takes Auto, and the work area gets 1*.
        WorkColumn.Width = new GridLength(List.IsCollapsed ? 1 : 1 - listShare, GridUnitType.Star);

        var share = _layout.Tall ? _layout.TallShare : _layout.WideShare;
        Work.RowDefinitions.Clear();
        Work.ColumnDefinitions.Clear();
        // Three tracks: the stream's share, Auto for the splitter, and the rest for the editor.
        // They become rows when tall and columns when wide, and both collections are cleared first
        // so a change of orientation leaves no old tracks.
        foreach (var size in new[] { new GridLength(share, GridUnitType.Star), GridLength.Auto, new GridLength(1 - share, GridUnitType.Star) })
        {
            if (_layout.Tall) Work.RowDefinitions.Add(new RowDefinition { Height = size });
            else Work.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
        }
        foreach (var (element, index) in new (UIElement, int)[] { (Stream, 0), (WorkSplitter, 1), (Editor, 2) })
        {
            Grid.SetRow(element, _layout.Tall ? index : 0);
            Grid.SetColumn(element, _layout.Tall ? 0 : index);
        }
        WorkSplitter.ResizeDirection = _layout.Tall ? GridResizeDirection.Rows : GridResizeDirection.Columns;
        // NaN lets the splitter stretch along the edge, while 4 sets its thickness across it.
        WorkSplitter.Width = _layout.Tall ? double.NaN : 4;
        WorkSplitter.Height = _layout.Tall ? 4 : double.NaN;
    }

    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Math.Max(1, ...) avoids dividing by zero before layout; widths of 220 and 780 give 0.22.
        if (!List.IsCollapsed) _layout.SessionShare = List.ActualWidth / Math.Max(1, List.ActualWidth + Work.ActualWidth);
        var stream = _layout.Tall ? Stream.ActualHeight : Stream.ActualWidth;
        var editor = _layout.Tall ? Editor.ActualHeight : Editor.ActualWidth;
        // Skipped when both sizes are zero, which would otherwise divide by zero.
        if (stream + editor > 0)
        {
            if (_layout.Tall) _layout.TallShare = stream / (stream + editor);
            else _layout.WideShare = stream / (stream + editor);
        }
        LayoutStore.Save(_layout);
    }

    private void SaveFilters()
    {
        // Filters pushed into the list at startup are not written back.
        if (_applyingFilters) return;
        _layout.ShowArchived = List.IsShowingArchived;
        _layout.ShowFavoriteGroup = List.IsGroupingFavorites;
        _layout.ShowTime = List.IsShowingTime;
        _layout.AutoExpand = List.IsAutoExpanding;
        LayoutStore.Save(_layout);
    }

    // One panel fills the window, or all come back.
    private void ToggleScreen(FrameworkElement panel)
    {
        // When a panel already fills the window, any call brings all panels back, whatever panel
        // is passed.
        var fill = _screen == null;
        _screen = fill ? panel : null;
        foreach (var element in new FrameworkElement[] { List, ListSplitter, WorkSplitter, Stream, Editor })
            element.Visibility = !fill || element == panel ? Visibility.Visible : Visibility.Collapsed;
        if (fill)
        {
            // The list column and every work track except the panel's own drop to zero, and that
            // includes the splitter's track.
            ListColumn.Width = new GridLength(0);
            foreach (var line in Work.RowDefinitions) line.Height = Grid.GetRow(panel) == Work.RowDefinitions.IndexOf(line) ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            foreach (var line in Work.ColumnDefinitions) line.Width = Grid.GetColumn(panel) == Work.ColumnDefinitions.IndexOf(line) ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
        else
        {
            // ApplyLayout rebuilds the tracks from the saved shares.
            ApplyLayout();
        }
        Stream.SetScreen(fill && panel == Stream);
        Editor.SetScreen(fill && panel == Editor);
    }

    // ---- placement and closing ----

    private void RestorePlacement()
    {
        // Without a saved placement of positive size, the window keeps its default startup
        // location.
        if (WindowPlacementStore.Load() is not { Width: > 0, Height: > 0 } placement) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        if (placement.Maximized) WindowState = WindowState.Maximized;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // The second pass, started by the Close call at the end, returns without cancelling, so
        // the window closes.
        if (_closing) return;
        var running = List.RunningTurnTitles();
        if (running.Count > 0)
        {
            var ask = new ConfirmWindow("Идут ходы:\n" + string.Join("\n", running) + "\n\nЗакрыть всё?") { Owner = this };
            // If the user does not confirm, the close is cancelled and nothing is stopped.
            if (ask.ShowDialog() != true || !ask.Confirmed)
            {
                e.Cancel = true;
                return;
            }
        }
        // Saying goodbye to the second machine is awaited, so the window closes once more after it.
        e.Cancel = true;
        _closing = true;
        // RestoreBounds gives the normal size and position even when maximized, so the saved
        // values are the unmaximized ones.
        var bounds = RestoreBounds;
        WindowPlacementStore.Save(new WindowPlacement
        {
            Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
            Maximized = WindowState == WindowState.Maximized
        });
        // Panels stop first; leaving the remote link is awaited before the list, the feeds and the
        // scheduler are stopped.
        Editor.Stop();
        Stream.Stop();
        await List.LeaveRemoteAsync();
        List.Stop();
        _localFeed?.Dispose();
        _remoteFeed?.Dispose();
        _scheduler.Dispose();
        Close();
    }
}
