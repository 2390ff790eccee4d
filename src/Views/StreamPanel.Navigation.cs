/*
 * Drives navigation inside the stream panel: stepping the detail level, cycling tool policies,
 * switching between the stream tab and file-editor tabs, changing sessions, and smooth keyboard
 * and wheel scrolling. File tabs are kept in _fileTabs, and each tab's FileTabItem is mirrored in
 * _fileTabItems for the tab strip. ShowStream and ActivateFileTab keep _streamTab, the active
 * flags and editor visibility consistent, and opening a new tab or closing one persists the path
 * list through StoreTabsAsync. LoadSession clears per-session state, restores the saved view, then
 * starts file-tab and feed loading; generation counters and a fresh cancellation source let stale
 * async results be dropped. Wheel, arrow and page keys only move _scrollTarget, and a per-frame
 * CompositionTarget.Rendering handler eases the viewer toward it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Orchestratus.Core;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

public partial class StreamPanel
{
    // Кнопки детализации меняют уровень ровно на один шаг.
    private void DetailLess_Click(object sender, RoutedEventArgs e) => StepDetailLevel(-1);
    private void DetailMore_Click(object sender, RoutedEventArgs e) => StepDetailLevel(1);

    private void StepDetailLevel(int step)
    {
        // DetailLevel.Fit normalises the stepped value, so a step past a boundary can yield the
        // current level again.
        int target = DetailLevel.Fit(_detailLevel + step);
        // At a boundary nothing changes, so flashes, overrides and persistence are left untouched.
        if (target == _detailLevel) return;
        // Level 3 is treated differently from the others: moving into it or out of it rebuilds the
        // whole feed, while any other step only reapplies levels to existing blocks.
        bool rebuild = target == 3 || _detailLevel == 3;
        _detailLevel = target;
        // Per-block and per-turn overrides are dropped so the new global level applies everywhere.
        _blockLevels.Clear();
        _turnLevels.Clear();
        MarkAllFlashed();
        if (rebuild) RebuildFeed();
        else
        {
            ApplyBadgesState();
            foreach (StreamBlock block in _all) ApplyLevel(block);
        }
        PaintDetail();
        PersistBadges();
    }

    private void PaintDetail()
    {
        DetailText.Text = _detailLevel.ToString();
        // The buttons are disabled at 2 and at 5, so clicks cannot request steps beyond that
        // range.
        DetailLess.IsEnabled = _detailLevel > 2;
        DetailMore.IsEnabled = _detailLevel < 5;
    }

    private void ToolPolicy_Click(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive while RestoreToolBar is repainting are ignored.
        if (_toolsLoading) return;
        // The button's Tag carries the row id; the mcp row never cycles.
        if (sender is not Button button || button.Tag as string is not { } row || row == "mcp") return;
        // The policy cycles auto, approve, off and back to auto; any unrecognised stored value
        // restarts at auto.
        string next = _tools.Get(_sessionId, row) switch { "auto" => "approve", "approve" => "off", _ => "auto" };
        _tools.Set(_sessionId, row, next);
        PaintToolButton(row);
    }

    private void RestoreToolBar()
    {
        _toolsLoading = true;
        try { foreach (ToolStore.Row row in ToolStore.Rows) PaintToolButton(row.Id); }
        finally { _toolsLoading = false; }
    }

    private void PaintToolButton(string row)
    {
        // The mcp row and rows without a registered button with a TextBlock glyph are not painted.
        if (!_toolButtons.TryGetValue(row, out Button? button) || button.Content is not TextBlock glyph || row == "mcp") return;
        // The row id must exist in ToolStore.Rows, because First throws when nothing matches.
        ToolStore.Row entry = ToolStore.Rows.First(item => item.Id == row);
        string policy = _tools.Get(_sessionId, row);
        // The glyph colour comes from a resource per policy, and unknown policies paint as auto.
        glyph.Foreground = (Brush)FindResource(policy switch { "approve" => "Warn", "off" => "Bad", _ => "Ok" });
        button.ToolTip = entry.Chip + ": " + entry.Tools + " - " + (policy switch { "approve" => "ask", "off" => "off", _ => "auto" });
    }

    /// <summary>Политика инструментов в JSON: массив {row, policy} по всем строкам, кроме mcp.</summary>
    public string ToolsPayload => JsonSerializer.Serialize(ToolStore.Rows.Where(row => row.Id != "mcp")
        .Select(row => new Dictionary<string, string> { ["row"] = row.Id, ["policy"] = _tools.Get(_sessionId, row.Id) }).ToArray());

    /// <summary>Открыть файл во вкладке. sessionId -- адресат сообщения: если он не этой вкладки, это не относится.</summary>
    public void OpenFileFrom(string? sessionId, string path)
    {
        // A null or empty sessionId is addressed to every tab; otherwise it must equal this tab's
        // session exactly (ordinal).
        if (!string.IsNullOrEmpty(sessionId) && !string.Equals(sessionId, _sessionId, StringComparison.Ordinal)) return;
        OpenFile(path);
    }

    /// <summary>Открыть файл во вкладке-редакторе. Повторное открытие -- активирует вкладку, не дублирует.</summary>
    public void OpenFile(string path)
    {
        // Without a session nothing can be opened.
        if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrWhiteSpace(path)) return;
        string clean = path!.Trim();
        // Paths match case-insensitively, so two spellings that differ only in case share one tab.
        FileTab? existing = _fileTabs.FirstOrDefault(item => string.Equals(item.Path, clean, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = new FileTab(clean);
            _fileTabs.Add(existing);
            _fileTabItems.Add(existing.Item);
            // The list is persisted only when a tab is actually added; the write is not awaited.
            _ = StoreTabsAsync();
        }
        ActivateFileTab(existing);
    }

    private void StreamTab_Click(object sender, RoutedEventArgs e)
    {
        ShowStream();
        FocusStream();
    }

    /// <summary>Открыт ли поиск активной вкладки редактора.</summary>
    public bool IsFileSearchOpen => ActiveEditor()?.IsSearchOpen == true;

    /// <summary>Ctrl+F по открытому файлу. False -- вкладка потока: хост откроет поиск по потоку.</summary>
    public bool OpenFileSearch() => ActiveEditor()?.OpenSearch() == true;

    /// <summary>Закрыть поиск во всех редакторах.</summary>
    private void ForgetFileSearch()
    {
        foreach (FileTab tab in _fileTabs) tab.Editor?.CloseSearch();
    }

    /// <summary>Alt+1: переключиться на вкладку потока.</summary>
    /// <returns>False, когда вкладка потока уже активна -- сочетание обрабатывает хост.</returns>
    public bool ShowStreamTab()
    {
        if (_streamTab) return false;
        ShowStream();
        FocusStream();
        return true;
    }

    private void ShowStream()
    {
        ForgetFileSearch();
        _streamTab = true;
        foreach (FileTab tab in _fileTabs)
        {
            tab.Item.SetActive(false);
            if (tab.Editor != null) tab.Editor.Visibility = Visibility.Collapsed;
        }
        EditorHost.Visibility = Visibility.Collapsed;
        StreamContent.Visibility = Visibility.Visible;
        PaintTabs();
    }

    private void ActivateFileTab(FileTab tab)
    {
        ForgetFileSearch();
        FileEditor? editor = tab.Editor;
        if (editor == null)
        {
            // The editor is created lazily on first activation, so restored tabs cost nothing
            // until shown.
            editor = new FileEditor(_sessionId ?? "", tab.Path) { Loader = FileReader, Saver = FileWriter };
            FileEditor created = editor;
            // The handler captures the non-null local so the tab's changed marker follows the
            // editor's dirty state.
            created.DirtyChanged += (_, _) => tab.Item.SetChanged(created.IsDirty);
            tab.Editor = created;
            EditorHost.Children.Add(created);
        }
        _streamTab = false;
        // Leaving the stream also closes the stream search.
        CloseSearch(false);
        foreach (FileTab item in _fileTabs)
        {
            item.Item.SetActive(item == tab);
            if (item.Editor != null) item.Editor.Visibility = item == tab ? Visibility.Visible : Visibility.Collapsed;
        }
        StreamContent.Visibility = Visibility.Collapsed;
        EditorHost.Visibility = Visibility.Visible;
        PaintTabs();
        SyncWrap();
        // Content is loaded only once per editor and the load is not awaited; later activations
        // reuse what is already loaded.
        if (!editor.IsContentLoaded) editor.LoadAsync();
        editor.FocusEditor();
    }

    /// <summary>Alt+1..0 -- "показать вкладку N": 1 поток, 2..10 открытые файлы по порядку.</summary>
    /// <returns>False, когда такой вкладки нет.</returns>
    public bool ShowTab(int slot)
    {
        if (slot == 1) { ShowStream(); FocusStream(); return true; }
        // Slot 0 stands for 10, so slot 2 gives index 0 (the first file) and slot 0 gives index 8
        // (the ninth file).
        int index = (slot == 0 ? 10 : slot) - 2;
        if (index < 0 || index >= _fileTabs.Count) return false;
        ActivateFileTab(_fileTabs[index]);
        return true;
    }

    private void FileTab_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the FileTabItem, and it is mapped back to its
        // FileTab by reference.
        if (sender is not FrameworkElement b || b.DataContext is not FileTabItem item) return;
        FileTab? tab = _fileTabs.FirstOrDefault(open => open.Item == item);
        if (tab != null) ActivateFileTab(tab);
    }

    // A middle click on a tab closes it.
    private void FileTab_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle) FileTabClose_Click(sender, e);
    }

    private void FileTabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement b || b.DataContext is not FileTabItem item) return;
        FileTab? tab = _fileTabs.FirstOrDefault(open => open.Item == item);
        if (tab == null) return;
        // This must be captured before removal: only closing the visible tab requires choosing
        // another one.
        bool wasActive = !_streamTab && tab.Item.IsActive;
        if (tab.Editor is { IsDirty: true })
        {
            Window? window = Window.GetWindow(this);
            // With no owning window, a dirty tab closes without asking.
            if (window != null)
            {
                var ask = new ConfirmWindow("В файле «" + Path.GetFileName(tab.Path) + "» есть несохранённые правки. Закрыть без сохранения?") { Owner = window };
                // Крестик окна -- отмена: закрытия не случилось.
                if (ask.ShowDialog() != true || !ask.Confirmed) return;
            }
        }
        _fileTabs.Remove(tab);
        _fileTabItems.Remove(tab.Item);
        if (tab.Editor != null)
        {
            tab.Editor.Close();
            EditorHost.Children.Remove(tab.Editor);
        }
        if (wasActive)
        {
            // Focus falls back to the first remaining tab, not to a neighbour, and to the stream
            // when none remain.
            FileTab? next = _fileTabs.FirstOrDefault();
            if (next != null) ActivateFileTab(next);
            else { ShowStream(); FocusStream(); }
        }
        _ = StoreTabsAsync();
    }

    private void PaintTabs()
    {
        StreamTab.Style = (Style)FindResource(_streamTab ? "WorkTabActive" : "WorkTab");
        // The wrap toggle is shown only while a file tab is in front.
        WrapArea.Visibility = _streamTab ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The result is null on the stream tab and also when the active tab has no editor yet.
    /// </summary>
    private FileEditor? ActiveEditor() => _streamTab ? null : _fileTabs.FirstOrDefault(tab => tab.Item.IsActive)?.Editor;

    private void SyncWrap()
    {
        // _wrapSync stops WrapToggle_Changed from writing the programmatic value back into the
        // editor; with no editor the toggle shows checked.
        _wrapSync = true;
        WrapToggle.IsChecked = ActiveEditor()?.WordWrap ?? true;
        _wrapSync = false;
    }

    private void WrapToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_wrapSync) return;
        FileEditor? editor = ActiveEditor();
        if (editor != null) editor.WordWrap = WrapToggle.IsChecked == true;
    }

    /// <summary>Запомнить открытые файлы сессии.</summary>
    private async Task StoreTabsAsync()
    {
        // Nothing is written when no writer delegate is set or there is no session.
        if (OpenFilesWriter is not { } write || string.IsNullOrEmpty(_sessionId)) return;
        // The paths are copied before the await, so tabs opened or closed meanwhile do not alter
        // this write.
        string[] paths = _fileTabs.Select(tab => tab.Path).ToArray();
        // A failed write is swallowed; the tabs stay open and only the stored list is stale.
        try { await write(_sessionId!, paths, CancellationToken.None); }
        catch { /* запомнить не получилось */ }
    }

    private void ResetFileTabs()
    {
        // Bumping the generation makes any LoadFileTabsAsync still in flight discard its result.
        _tabsGeneration++;
        foreach (FileTab tab in _fileTabs)
        {
            tab.Editor?.Close();
            if (tab.Editor != null) EditorHost.Children.Remove(tab.Editor);
        }
        _fileTabs.Clear();
        _fileTabItems.Clear();
        // Editors are closed first, then every remaining host child is cleared as well.
        EditorHost.Children.Clear();
        _streamTab = true;
        EditorHost.Visibility = Visibility.Collapsed;
        StreamContent.Visibility = Visibility.Visible;
        PaintTabs();
    }

    /// <summary>Восстановить открытые файлы сессии. Поздний ответ отброшен: поколение и сессия должны совпадать.</summary>
    private async Task LoadFileTabsAsync(string sessionId)
    {
        if (OpenFilesReader is not { } read) return;
        // The generation and token are captured before awaiting so the result can be checked
        // against what is current afterwards.
        int generation = _tabsGeneration;
        CancellationToken token = _loadCts?.Token ?? CancellationToken.None;
        IReadOnlyList<string> paths;
        try { paths = await read(sessionId, token); }
        catch { return; }
        // A result is applied only if no reset happened and the panel still shows the same
        // session.
        if (generation != _tabsGeneration || !string.Equals(_sessionId, sessionId, StringComparison.Ordinal)) return;
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Paths already open, compared case-insensitively, are skipped, so duplicates in the
            // stored list yield one tab.
            if (_fileTabs.Any(tab => string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            // Restored tabs get no editor and are not activated; the stream stays in front.
            var tab = new FileTab(path);
            _fileTabs.Add(tab);
            _fileTabItems.Add(tab.Item);
        }
    }

    // Несохранённые правки открытых файлов: перед сменой сессии спросить, записать ли их.
    private void AskAboutUnsaved()
    {
        // Only tabs whose editor exists and is dirty count; never-activated tabs cannot hold
        // edits.
        FileEditor[] dirty = _fileTabs.Where(tab => tab.Editor is { IsDirty: true }).Select(tab => tab.Editor!).ToArray();
        if (dirty.Length == 0) return;
        Window? window = Window.GetWindow(this);
        if (window == null) return;
        var ask = new ConfirmWindow("В открытых файлах есть несохранённые правки. Записать их?") { Owner = window };
        // The dialog result itself is ignored; only an explicit Confirmed triggers saving.
        ask.ShowDialog();
        if (!ask.Confirmed) return;
        // Saves are started but not awaited, so the session switch goes on while they run.
        foreach (FileEditor editor in dirty) editor.SaveAsync();
    }

    public void LoadSession(string sessionId)
    {
        // Reloading the same session is a no-op, which keeps its scroll and state intact.
        if (string.Equals(_sessionId, sessionId, StringComparison.Ordinal)) return;
        // This runs before any state is cleared so that the dirty editors still exist.
        AskAboutUnsaved();
        EndDeleteMode();
        CloseSearch(false);
        CloseReadPopup();
        HideSelectionPin();
        _fillGeneration++;
        _all = [];
        _turnKeys = null;
        _arrowBox = null;
        _arrowBlock = null;
        ShowLoading(false);
        SetScrollBar(true);
        _sessionId = sessionId;
        RestoreToolBar();
        SessionMenuButton.IsEnabled = !string.IsNullOrEmpty(sessionId);
        _blocks.Clear();
        _signature = "";
        _events = null;
        _snapshot = null;
        _pendingAppended.Clear();
        _pendingUpdated.Clear();
        _eventIndex.Clear();
        _grownPending.Clear();
        _flushPending = false;
        _seenSignatures.Clear();
        _flashStamps.Clear();
        _flashedStamps.Clear();
        _pins.Clear();
        // Pins are loaded from the pin store only for a real session.
        if (!string.IsNullOrEmpty(sessionId)) _pins.AddRange(_pinStore.Get(sessionId));
        RefreshPinBar();
        HideSelectionPin();
        // Level 3 is the default and is kept unless a saved view for the session overrides it.
        _detailLevel = 3;
        _blockLevels.Clear();
        _turnLevels.Clear();
        _onlyUser = false;
        OnlyUserToggle.IsChecked = false;
        if (!string.IsNullOrEmpty(sessionId) && _views.TryGetValue(SessionKeys.Key(sessionId), out SessionViewData? view))
        {
            // Stored levels pass through DetailLevel.Fit again in case saved values are outside
            // the accepted range.
            _detailLevel = DetailLevel.Fit(view.DetailLevel);
            foreach (KeyValuePair<string, int> pair in view.BlockLevels) _blockLevels[pair.Key] = DetailLevel.Fit(pair.Value);
            foreach (KeyValuePair<string, int> pair in view.TurnLevels) _turnLevels[pair.Key] = DetailLevel.Fit(pair.Value);
            // Blocks recorded as collapsed become level 2 unless an explicit block level was
            // already restored.
            foreach (string key in view.CollapsedBlocks)
                if (!_blockLevels.ContainsKey(key)) _blockLevels[key] = 2;
        }
        PaintDetail();
        // The previous load is cancelled, and the new source must exist before LoadFileTabsAsync
        // reads its token.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        // With no session, tabs are reset, scrolling stops and the no-session hint is shown
        // instead of loading.
        if (string.IsNullOrEmpty(sessionId))
        {
            ResetFileTabs();
            StopScroll();
            ShowHint(NoSessionHint);
            return;
        }
        ShowHint("");
        ResetFileTabs();
        _ = LoadFileTabsAsync(sessionId);
        _ = ReloadAsync();
    }

    public void Stop()
    {
        _marksRefresh.Stop();
        StopScroll();
        PersistBadges();
    }

    private void Frame_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel is swallowed here and never scrolls the stream.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; return; }
        // Only the stream tab scrolls here; file editors handle their own wheel events.
        if (!_streamTab) return;
        if (_viewer == null) return;
        // When nothing can scroll, the event is consumed so no parent scrolls instead.
        if (_viewer.ScrollableHeight <= 0) { e.Handled = true; return; }
        // Scrolling down at the bottom (within half a pixel) stops any animation and consumes the
        // event.
        if (e.Delta < 0 && _viewer.VerticalOffset >= _viewer.ScrollableHeight - 0.5) { StopScroll(); e.Handled = true; return; }
        if (e.Delta > 0 && _viewer.VerticalOffset <= 0.5 && !_scrollRunning) { e.Handled = true; return; }
        // When idle, or when no frame has run for over 120 ms, the target restarts from the real
        // offset instead of an old leftover value.
        if (!_scrollRunning || (DateTime.UtcNow - _lastScrollFrame).TotalMilliseconds > 120) _scrollTarget = _viewer.VerticalOffset;
        DateTime now = DateTime.UtcNow;
        // Notches arriving within 120 ms of each other form a burst and triple the step.
        bool burst = (now - _lastWheelMoment).TotalMilliseconds <= 120;
        _lastWheelMoment = now;
        double multiplier = 34d * (burst ? 3 : 1);
        // One downward notch (Delta -120) moves the target 34 px down, or 102 px during a burst;
        // the result is clamped to the scrollable range.
        _scrollTarget = Math.Clamp(_scrollTarget - e.Delta / 120d * multiplier, 0, _viewer.ScrollableHeight);
        StartScroll();
        e.Handled = true;
    }

    private void ScrollFrame(object? sender, EventArgs e)
    {
        long frameStart = Stopwatch.GetTimestamp();
        _lastScrollFrame = DateTime.UtcNow;
        if (_viewer == null) { StopScroll(); return; }
        // The target is re-clamped each frame because ScrollableHeight can shrink while content
        // changes.
        _scrollTarget = Math.Clamp(_scrollTarget, 0, _viewer.ScrollableHeight);
        double remaining = _scrollTarget - _viewer.VerticalOffset;
        // Within half a pixel, the offset snaps to the exact target and the frame handler is
        // detached.
        if (Math.Abs(remaining) < 0.5)
        {
            if (Math.Abs(_viewer.VerticalOffset - _scrollTarget) > 0.01) _viewer.ScrollToVerticalOffset(_scrollTarget);
            StopScroll();
            return;
        }
        // Each frame covers 35% of the remaining distance: 100 px left becomes 35 px, then 22.75
        // px, and so on, easing out.
        _viewer.ScrollToVerticalOffset(_viewer.VerticalOffset + remaining * 0.35);
        WriteScrollFrame(frameStart);
    }

    private void WriteScrollFrame(long started)
    {
        DateTime now = DateTime.UtcNow;
        // Timing is logged at most once per 100 ms so per-frame logging stays cheap.
        if ((now - _perfScrollWritten).TotalMilliseconds < 100) return;
        _perfScrollWritten = now;
        PerfLog.Write("прокрутка", Stopwatch.GetElapsedTime(started).TotalMilliseconds, "кадр");
    }

    private void StartScroll()
    {
        // The flag keeps the frame handler from being attached twice.
        if (_scrollRunning) return;
        _scrollRunning = true;
        CompositionTarget.Rendering += ScrollFrame;
    }

    private void StopScroll()
    {
        // The same flag makes stopping safe to call repeatedly.
        if (!_scrollRunning) return;
        _scrollRunning = false;
        CompositionTarget.Rendering -= ScrollFrame;
    }

    private void ScrollBy(double pixels)
    {
        if (_viewer == null) return;
        // As for the wheel, the target resyncs with the real offset when no animation frame has
        // run recently, here 200 ms.
        if (!_scrollRunning || (DateTime.UtcNow - _lastScrollFrame).TotalMilliseconds > 200) _scrollTarget = _viewer.VerticalOffset;
        _scrollTarget = Math.Clamp(_scrollTarget + pixels, 0, _viewer.ScrollableHeight);
        StartScroll();
    }

    public void ReapplyFont(double factor)
    {
        // The reading position is kept across a font change: at the bottom it stays at the bottom,
        // otherwise the top block and its offset are restored.
        bool atEnd = IsAtBottom();
        (string Key, double Offset)? anchor = atEnd ? null : TopBlock();
        StopScroll();
        FontZoom.Apply(this, factor);
        if (anchor is { } point) RevealBlock(point.Key, point.Offset);
        else if (atEnd) ScrollToEnd(false);
    }

    private void ScrollToEnd(bool animate)
    {
        if (_viewer == null) return;
        // A non-animated jump sets the offset at once and refreshes the jump button, which the
        // animated path leaves alone.
        if (!animate) { StopScroll(); _scrollTarget = _viewer.ScrollableHeight; _viewer.ScrollToVerticalOffset(_viewer.ScrollableHeight); UpdateJumpButton(); return; }
        _scrollTarget = _viewer.ScrollableHeight;
        StartScroll();
    }

    private bool IsAtBottom()
    {
        // Within 60 px of the end counts as the bottom; with no viewer the answer is also true.
        return _viewer == null || _viewer.ScrollableHeight - _viewer.VerticalOffset <= 60;
    }

    private void StreamList_PreviewKeyDown(object sender, KeyEventArgs e) => HandleScrollKeys(e);

    private void Message_PreviewKeyDown(object sender, KeyEventArgs e) => HandleScrollKeys(e);

    private void HandleScrollKeys(KeyEventArgs e)
    {
        if (_viewer == null) return;
        switch (e.Key)
        {
            // Стрелки влево/вправо двигают край выделения в поле блока.
            case Key.Left or Key.Right:
                bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                // The focused TextBox keeps the arrow when Shift is held or there is no active
                // tracked selection; otherwise the selection is moved here.
                if (Keyboard.FocusedElement is TextBox && (shift || _arrowBox == null || _arrowBox.SelectionLength <= 0)) return;
                MoveSelection(e.Key == Key.Right, shift);
                e.Handled = true;
                break;
            case Key.Home or Key.End:
                StopScroll();
                _scrollTarget = e.Key == Key.Home ? 0 : _viewer.ScrollableHeight;
                _viewer.ScrollToVerticalOffset(_scrollTarget);
                UpdateJumpButton();
                e.Handled = true;
                break;
            case Key.Up or Key.Down:
                // Holding a key is measured from the first non-repeat press.
                if (!e.IsRepeat) _arrowHoldStarted = DateTime.UtcNow;
                double heldFor = (DateTime.UtcNow - _arrowHoldStarted).TotalMilliseconds;
                // The speed grows with hold time and is capped at 8: after 1 s the multiplier is
                // 3.5, giving 140 px per repeat, and the cap is reached at 2.8 s.
                double multiplier = Math.Min(8d, 1 + heldFor / 400);
                double step = 40 * multiplier * (e.Key == Key.Up ? -1 : 1);
                ScrollBy(step);
                e.Handled = true;
                break;
            case Key.PageUp or Key.PageDown:
                // A page is 90% of the viewport, but never less than 60 px.
                double page = Math.Max(60, _viewer.ViewportHeight * 0.9);
                ScrollBy(e.Key == Key.PageUp ? -page : page);
                e.Handled = true;
                break;
        }
    }

    private void MoveSelection(bool right, bool shift)
    {
        TextBox? box = _arrowBox;
        StreamBlock? block = _arrowBlock;
        if (box == null || block == null || box.SelectionLength <= 0) return;
        string text = box.Text;
        int caret = box.SelectionStart;
        // The selection start acts as the caret and its end as the anchor.
        int anchor = caret + box.SelectionLength;
        bool byWord = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        int start = caret, end = anchor;
        // With Shift the end moves; without it the start moves, which shrinks or grows the
        // selection from the left.
        if (shift) end = MovePoint(text, anchor, right, byWord); else start = MovePoint(text, caret, right, byWord);
        // The start may not pass the end; they can meet, which collapses the selection.
        if (start > end) start = end;
        if (start == caret && end == anchor) return;
        // A collapsed selection hides the pin instead of showing it for empty text.
        if (end - start <= 0) { SelectText(box, start, 0); HideSelectionPin(); return; }
        SelectText(box, start, end - start);
        box.Focus();
        ShowSelectionPin(box, block, PinKeyOf(box));
    }

    /// <summary>Ключ закрепления по контексту данных поля: ключ блока или части, иначе пустая строка.</summary>
    private static string PinKeyOf(TextBox box) => box.DataContext switch
    {
        StreamBlock block => block.Key,
        StreamPart part => part.Key,
        _ => ""
    };

    /// <summary>Следующее положение курсора выделения: посимвольно или до конца соседнего слова (Ctrl<-/->).</summary>
    private static int MovePoint(string text, int index, bool right, bool byWord)
    {
        // Character steps are clamped to 0..text.Length.
        if (!byWord) return Math.Clamp(right ? index + 1 : index - 1, 0, text.Length);
        if (right)
        {
            // Moving right skips the rest of the word and then the whitespace after it: in "ab cd"
            // from 0 the result is 3.
            int next = index;
            while (next < text.Length && !char.IsWhiteSpace(text[next])) next++;
            while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
            return next;
        }
        // Moving left skips whitespace backward and then the word: in "ab cd" from 5 the result is
        // 3.
        int previous = index;
        while (previous > 0 && char.IsWhiteSpace(text[previous - 1])) previous--;
        while (previous > 0 && !char.IsWhiteSpace(text[previous - 1])) previous--;
        return previous;
    }
}
