/*
 * Keeps a scrolling feed of a session's blocks in step with its event stream while holding the
 * reader's place. Full snapshots (ApplySnapshotAsync, ReloadAsync) and queued patches (QueuePatch
 * through FlushPatchesAsync) are turned into a StreamSnapshot by Loads and handed to Apply. Apply
 * rebuilds the index of events, compares signatures, and then either trims and extends the shown
 * list or starts a two-step fill: StartFill shows up to ten blocks at once, and FillRest adds the
 * rest at idle. ApplyGrown writes growing text straight into known events and holds text for
 * unknown ones until the next build. After every await, the result is dropped if _sessionId has
 * changed in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Stream;
using Orchestratus.Core.Loading;

namespace Orchestratus.Views;

/// <summary>
/// Лента ответов сессии.
/// </summary>
public partial class StreamPanel : UserControl
{
    private void StreamList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // In delete mode every button press is swallowed, so the list neither selects nor focuses.
        // Only a left press marks the block under the pointer.
        if (_deleteMode)
        {
            if (e.ChangedButton == MouseButton.Left)
                MarkAt(e.OriginalSource as DependencyObject);
            e.Handled = true;
            return;
        }
        // Presses inside a text box keep their default handling, so text can still be selected
        // there. Presses elsewhere move focus to the list and hide the selection pin.
        if (IsInsideTextBox(e.OriginalSource as DependencyObject)) return;

        StreamList.Focus();
        HideSelectionPin();
    }

    private void StreamList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The context menu is suppressed while delete mode is on, matching the swallowed presses.
        if (_deleteMode) e.Handled = true;
    }

    private static bool IsInsideTextBox(DependencyObject? source)
    {
        // Content elements such as text runs are not in the visual tree, so their parent comes
        // from ContentOperations or the logical Parent. Visual elements use VisualTreeHelper. The
        // walk stops at the first TextBox ancestor or at the root.
        while (source != null)
        {
            if (source is System.Windows.Controls.TextBox) return true;
            source = source is ContentElement element
                ? ContentOperations.GetParent(element) ?? (element as FrameworkContentElement)?.Parent
                : VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void Jump_Click(object sender, RoutedEventArgs e) => ScrollToEnd(true);

    private void AttachViewer()
    {
        // Both lookups return null until the list's template is applied. Every caller checks
        // _viewer or _items for null before using them.
        _viewer = FindChild<System.Windows.Controls.ScrollViewer>(StreamList);
        _items = FindChild<VirtualizingStackPanel>(StreamList);
        UpdateJumpButton();
        ApplyScrollBar();
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only a real vertical move of more than half a pixel hides the pin, so horizontal
        // scrolling and tiny layout jitter keep it.
        if (Math.Abs(e.VerticalChange) > 0.5) HideSelectionPin();
        UpdateJumpButton();
    }

    // Верхний видимый блок и его смещение до верха области — по нему после
    // пересборки возвращается прежнее место.
    private (string Key, double Offset)? TopBlock()
    {
        if (_items == null || _viewer == null) return null;
        // The panel's children are only the realized containers, in display order. The returned
        // offset can be negative for a block that is partly scrolled off the top: a top of -30
        // with a height of 100 gives (key, -30).
        foreach (UIElement child in _items.Children)
        {
            if (child is not FrameworkElement element) continue;
            if (element.DataContext is not StreamBlock block) continue;
            var top = element.TranslatePoint(new Point(0, 0), _viewer).Y;
            // A block whose bottom lies within half a pixel of the viewport top counts as already
            // scrolled past.
            if (top + element.ActualHeight < 0.5) continue;
            if (top > _viewer.ViewportHeight) break;
            return (block.Key, top);
        }
        return null;
    }

    // Блок по ключу возвращается на прежнее смещение; если блока нет — к концу ленты.
    private void RevealBlock(string key, double offset)
    {
        if (_viewer == null) return;
        var block = _blocks.FirstOrDefault(item => string.Equals(item.Key, key, System.StringComparison.Ordinal));
        if (block == null)
        {
            ScrollToEnd(false);
            return;
        }
        // A virtualized block has no container yet. ScrollIntoView followed by UpdateLayout forces
        // one to be generated so that its position can be measured.
        if (StreamList.ItemContainerGenerator.ContainerFromItem(block) is not FrameworkElement)
        {
            StreamList.ScrollIntoView(block);
            StreamList.UpdateLayout();
        }
        if (StreamList.ItemContainerGenerator.ContainerFromItem(block) is not FrameworkElement element) return;
        // Delta is the current top minus the wanted offset. A current top of 250 and a wanted
        // offset of 40 scroll the feed down by 210. A gap under one pixel is left alone.
        var delta = element.TranslatePoint(new Point(0, 0), _viewer).Y - offset;
        if (Math.Abs(delta) < 1.0) return;
        _viewer.ScrollToVerticalOffset(_viewer.VerticalOffset + delta);
    }

    private void PersistBadges()
    {
        if (_sessionId == null) return;
        // The dictionaries are copied into the stored entry, so later edits to the live level maps
        // do not change it. The whole _views store is then saved.
        _views[SessionKeys.Key(_sessionId)] = new SessionViewData
        {
            DetailLevel = _detailLevel,
            BlockLevels = new Dictionary<string, int>(_blockLevels, StringComparer.Ordinal),
            TurnLevels = new Dictionary<string, int>(_turnLevels, StringComparer.Ordinal)
        };
        ViewStore.Save(_views);
    }

    private void Message_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Repaints the container each time it is bound to a block, so the painting follows the
        // block rather than the element.
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not StreamBlock block) return;
        PaintBlock(element, block);
    }

    private void OnTextSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Selection changes caused by ClearOtherSelections are ignored here through _restoring. An
        // emptied selection hides the pin.
        if (_restoring) return;
        if (e.OriginalSource is not System.Windows.Controls.TextBox box) return;
        if (_suppressSelectionPin) return;
        if (box.SelectionLength == 0)
        {
            HideSelectionPin();
            return;
        }
        // A box bound to a StreamPart belongs to a part. Its owning block is found up the visual
        // tree, and its pin key comes from PinKeyOf. A box bound to a whole message uses the block
        // key. Boxes bound to anything else, or blocks without a message, leave the pin as it was.
        if (box.DataContext is StreamPart)
        {
            var owner = BlockOf(box);
            if (owner == null) { HideSelectionPin(); return; }
            ClearOtherSelections(box);
            _arrowBox = box;
            _arrowBlock = owner;
            ShowSelectionPin(box, owner, PinKeyOf(box));
            return;
        }
        if (box.DataContext is not StreamBlock block || block.Message == null) return;
        ClearOtherSelections(box);
        _arrowBox = box;
        _arrowBlock = block;
        ShowSelectionPin(box, block, block.Key);
    }

    /// <summary>Блок сообщения, в котором лежит место ввода, по визуальному дереву.</summary>
    private static StreamBlock? BlockOf(DependencyObject source)
    {
        // The walk follows the visual tree only. The first element bound to a StreamBlock is the
        // nearest enclosing block.
        for (DependencyObject? node = source; node != null; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement element && element.DataContext is StreamBlock block) return block;
        return null;
    }

    // Выделение остаётся только в одном месте ввода, в остальных оно снимается.
    private void ClearOtherSelections(System.Windows.Controls.TextBox keep)
    {
        // SelectText raises selection events. The flag makes OnTextSelectionChanged skip them, and
        // the finally block resets it even when an exception is thrown.
        _restoring = true;
        try
        {
            foreach (var block in _blocks)
            {
                // Blocks without a realized container are skipped. Within each container, only the
                // first TextBox that FindChild returns is checked.
                var container = StreamList.ItemContainerGenerator.ContainerFromItem(block);
                if (container == null) continue;
                var box = FindChild<System.Windows.Controls.TextBox>(container);
                if (box != null && !ReferenceEquals(box, keep) && box.SelectionLength != 0)
                    SelectText(box, 0, 0);
            }
        }
        finally
        {
            _restoring = false;
        }
    }

    private void ScrollSelectionIntoView(System.Windows.Controls.TextBox box, int index)
    {
        if (_viewer == null) return;
        var rect = box.GetRectFromCharacterIndex(index);
        if (rect.IsEmpty) return;
        var y = box.TranslatePoint(rect.TopLeft, _viewer).Y;
        // Nothing scrolls when the character's rectangle already lies fully inside the viewport.
        if (y >= 0 && y + rect.Height <= _viewer.ViewportHeight) return;
        // The target puts the character at 40% of the viewport height from the top. For example, y
        // 900, offset 1000 and viewport 500 give 1000 + 900 - 200 = 1700, clamped to
        // ScrollableHeight.
        var target = Math.Clamp(y + _viewer.VerticalOffset - _viewer.ViewportHeight * 0.4,
            0, _viewer.ScrollableHeight);
        // Any running scroll is stopped and its new target is recorded in _scrollTarget before the
        // jump.
        StopScroll();
        _scrollTarget = target;
        _viewer.ScrollToVerticalOffset(target);
    }

    // Стрелка появляется, когда до конца ленты далеко, и уходит у самого низа.
    private void UpdateJumpButton()
    {
        if (_viewer == null) { JumpButton.Visibility = Visibility.Collapsed; return; }
        // With ScrollableHeight 5000, an offset of 4850 leaves 150 below and hides the arrow. An
        // offset of 4700 leaves 300 and shows it.
        var below = _viewer.ScrollableHeight - _viewer.VerticalOffset;
        JumpButton.Visibility = below > 200.0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Готовый снимок. Если пришло иное, чем показано, лента собирается заново;
    /// одинаковый снимок лента не трогает.
    /// </summary>
    public async Task ApplySnapshotAsync(string sessionId, IReadOnlyList<StreamEvent> events)
    {
        var loads = Loads;
        // A snapshot for a session other than the current one, or one arriving without a loader,
        // is ignored.
        if (loads == null || !string.Equals(_sessionId, sessionId, System.StringComparison.Ordinal)) return;
        // Записанный кусок уже в этом снимке — и вторую сборку строить незачем.
        _pendingAppended.Clear();
        _pendingUpdated.Clear();
        // A List is used as is, so DrainGrown writes grown text into the caller's own list.
        var list = events as List<StreamEvent> ?? events.ToList();
        // Накопленный рост кусков кладётся в свои события.
        DrainGrown(list);
        // This is a build without a previous snapshot, unlike FlushPatchAsync, which passes
        // _snapshot along.
        var snapshot = await loads.BuildAsync(list);
        // If the session was switched during the build, the result is dropped.
        if (!string.Equals(_sessionId, sessionId, System.StringComparison.Ordinal)) return;
        _snapshot = snapshot;
        // flashNew is false, so a full snapshot does not flash its events as new.
        Apply(snapshot, false);
        ShowHint(events.Count == 0 ? NoEventsHint : "");
    }

    /// <summary>
    /// Рост текста внутри уже показанных событий. Если событие ещё не известно,
    /// кусок копится до следующей сборки.
    /// </summary>
    public void ApplyGrown(string sessionId, IReadOnlyList<GrownChunk> chunks)
    {
        if (!string.Equals(_sessionId, sessionId, StringComparison.Ordinal)) return;
        if (chunks.Count == 0) return;
        // If _events is null or not a List, every chunk goes to _grownPending.
        var events = _events as List<StreamEvent>;
        var grew = false;
        foreach (var chunk in chunks)
        {
            if (events == null || !_eventIndex.TryGetValue(chunk.Id, out var index)
                || index < 0 || index >= events.Count)
            {
                // Text pending for the same id is concatenated and the latest timestamp is kept:
                // "ab" followed by "c" gives "abc".
                _grownPending[chunk.Id] = ((_grownPending.TryGetValue(chunk.Id, out var pending) ? pending.Text : "") + chunk.Text, chunk.Ts);
                continue;
            }
            var current = events[index];
            if (current.IsThinking)
            {
                // Thinking events grow in place through AppendHint, so no block needs a new
                // message.
                current.AppendHint(chunk.Text);
                grew = true;
                continue;
            }
            // Other events are replaced by a new grown instance. Blocks in _all whose message has
            // the same StableId get the new message.
            var grown = current.Grown(current.Text + chunk.Text, chunk.Ts);
            events[index] = grown;
            grew = true;
            // Блоки с тем же событием получают выросший текст.
            foreach (var block in _all)
            {
                var message = block.Message;
                if (message != null && string.Equals(message.StableId, grown.StableId, StringComparison.Ordinal))
                    block.Message = grown;
            }
        }
        if (!grew) return;
        // The feed follows the new text only when it was already at the bottom; otherwise the
        // position is untouched.
        if (IsAtBottom())
        {
            StreamList.UpdateLayout();
            ScrollToEnd(false);
            UpdateJumpButton();
        }
    }

    private void DrainGrown(List<StreamEvent> events)
    {
        if (_grownPending.Count == 0) return;
        // Each pending chunk goes into the first event with the same Id. The whole map is then
        // cleared, so chunks whose event is not in the list are discarded.
        foreach (var pair in _grownPending)
        {
            var at = events.FindIndex(item => string.Equals(item.Id, pair.Key, StringComparison.Ordinal));
            if (at >= 0)
            {
                if (events[at].IsThinking) events[at].AppendHint(pair.Value.Text);
                else events[at] = events[at].Grown(events[at].Text + pair.Value.Text, pair.Value.Ts);
            }
        }
        _grownPending.Clear();
    }

    /// <summary>
    /// Добавленные в конец события и правки уже показанных. Они копятся и
    /// применяются одной сборкой по прошлому снимку.
    /// </summary>
    public void QueuePatch(string sessionId, IReadOnlyList<StreamEvent> appended,
        IReadOnlyList<StreamEvent> updated, IReadOnlyList<int> indexes)
    {
        if (!string.Equals(_sessionId, sessionId, System.StringComparison.Ordinal)) return;
        // Только копятся: несколько записей подряд склеиваются в одну сборку.
        _pendingAppended.AddRange(appended);
        // Updates are paired with indexes by position. Extra items in the longer list are ignored.
        for (var i = 0; i < updated.Count && i < indexes.Count; i++)
            _pendingUpdated.Add((indexes[i], updated[i]));
        // The flush runs without being awaited. Several patches queued before it starts are
        // applied in one build.
        _ = FlushPatchesAsync();
    }

    // Одна сборка за раз; пришедшее во время сборки применяется следом.
    private async Task FlushPatchesAsync()
    {
        // A call made while a flush is running only sets _flushPending. The running loop then
        // makes another pass, so patches that arrive during a build are applied right after it.
        if (_flushing)
        {
            _flushPending = true;
            return;
        }
        _flushing = true;
        try
        {
            do
            {
                _flushPending = false;
                await FlushPatchAsync();
            } while (_flushPending);
        }
        finally
        {
            _flushing = false;
        }
    }

    // То же событие: тот же вид и тот же стабильный ключ.
    private static bool SameEvent(StreamEvent left, StreamEvent right) =>
        string.Equals(left.Kind, right.Kind, StringComparison.Ordinal)
        && string.Equals(left.StableId, right.StableId, StringComparison.Ordinal);

    private async Task FlushPatchAsync()
    {
        var loads = Loads;
        var sessionId = _sessionId;
        // While a reload is in progress nothing is applied, and the queued patches remain.
        if (loads == null || string.IsNullOrEmpty(sessionId) || _loading) return;
        var events = (_events ?? Array.Empty<StreamEvent>()).ToList();
        var reload = false;
        foreach (var (at, item) in _pendingUpdated)
        {
            // An update is rejected when its index is out of range or points at a different event
            // by kind or stable id. Any rejection forces a full reload; valid updates replace
            // events in place.
            if (at < 0 || at >= events.Count || !SameEvent(events[at], item)) { reload = true; continue; }
            events[at] = item;
        }
        _pendingUpdated.Clear();
        if (reload)
        {
            // Правка не сошлась с показанным — полная пересборка без записанного.
            _pendingAppended.Clear();
            await ReloadAsync();
            return;
        }
        if (_pendingAppended.Count > 0)
        {
            events.AddRange(_pendingAppended);
            _pendingAppended.Clear();
        }
        DrainGrown(events);
        // The previous snapshot is passed along with the patched events to the loader.
        var snapshot = await loads.BuildAsync(events, _snapshot);
        if (!string.Equals(_sessionId, sessionId, System.StringComparison.Ordinal)) return;
        _snapshot = snapshot;
        // The default flashNew is true, so events added by a patch are flashed.
        Apply(snapshot);
    }

    public async Task ReloadAsync()
    {
        var sessionId = _sessionId;
        var loads = Loads;
        // _loading keeps a second reload from starting while one is running; FlushPatchAsync also
        // checks it.
        if (_loading || string.IsNullOrEmpty(sessionId) || loads == null) return;
        _loading = true;
        BusyChanged?.Invoke(this, true);
        try
        {
            // The token comes from _loadCts when it is set, and otherwise nothing cancels the
            // load.
            var snapshot = await loads.LoadStreamAsync(sessionId, _loadCts?.Token ?? System.Threading.CancellationToken.None);
            if (!string.Equals(_sessionId, sessionId, System.StringComparison.Ordinal)) return;
            _snapshot = snapshot;
            Apply(snapshot, false);
            ShowHint(snapshot.Events.Count == 0 ? NoEventsHint : "");
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the feed and the hint as they were.
            return;
        }
        catch (Exception ex)
        {
            // On failure, the error text is shown in the hint and the previous feed remains.
            ShowHint("Поток не получен: " + ex.Message);
        }
        finally
        {
            _loading = false;
            BusyChanged?.Invoke(this, false);
            // The loading indicator is hidden here only when no snapshot has ever been applied.
            if (_snapshot == null) ShowLoading(false);
        }
    }

    private List<StreamBlock> DisplayBlocks()
    {
        // Pins are looked up only for blocks that have a turn key; a parts block hosts the pin of
        // any of its parts, as PinBlock sets it.
        var blocks = TurnSummary.Build(_all, _marksRunning, TurnLevel);
        // Each call builds a fresh list from _all. Pins are assigned before the user-only and
        // pinned-only filters are applied, in that order.
        foreach (var block in blocks)
            if (block.TurnKey.Length > 0)
                block.Pin = _pins.FirstOrDefault(pin => string.Equals(pin.Key, block.Key, StringComparison.Ordinal)
                    || block.Parts.Any(part => string.Equals(pin.Key, part.Key, StringComparison.Ordinal)));
        if (_onlyUser) blocks = OnlyUserBlocks(blocks).ToList();
        if (!_onlyPinned) return blocks;
        return blocks.Where(IsPinnedBlock).ToList();
    }

    private static IEnumerable<StreamBlock> OnlyUserBlocks(IEnumerable<StreamBlock> blocks) =>
        blocks.Where(block => block.Message?.IsUser ?? false);

    private bool IsPinnedBlock(StreamBlock block) =>
        block.IsPinned || block.Parts.Any(part => _pins.Any(pin => string.Equals(pin.Key, part.Key, StringComparison.Ordinal)));

    private void RebuildFeed()
    {
        if (_all.Count == 0) return;
        // The bottom state and the visible blocks are captured before _blocks is cleared, because
        // both are measured from the current containers.
        var atBottom = IsAtBottom();
        var visible = VisibleBlocks();
        // Raising the generation makes any idle FillRest still waiting see a mismatch and do
        // nothing.
        _fillGeneration++;
        _blocks.Clear();
        foreach (var block in DisplayBlocks()) _blocks.Add(Prepare(block));
        // A pending idle fill is cancelled above, and this full list does its work, so its scroll
        // bar and loading indicator are put back here.
        SetScrollBar(true);
        ShowLoading(false);
        StreamList.UpdateLayout();
        if (atBottom) ScrollToEnd(false);
        else
        {
            // The first block that was visible and still exists after the rebuild returns to its
            // old offset. If none survives, the feed stays where the layout leaves it.
            foreach (var spot in visible)
            {
                if (_blocks.Any(item => string.Equals(item.Key, spot.Key, StringComparison.Ordinal)))
                {
                    RevealBlock(spot.Key, spot.Offset);
                    break;
                }
            }
        }
        if (_deleteMode) UpdateDeleteBar();
        PaintMarks();
        UpdateJumpButton();
    }

    private List<(string Key, double Offset)> VisibleBlocks()
    {
        // Unlike TopBlock, this walks _blocks through the container generator, clamps offsets to
        // zero, and returns every visible block in order.
        var result = new List<(string, double)>();
        if (_viewer == null) return result;
        foreach (var block in _blocks)
        {
            if (StreamList.ItemContainerGenerator.ContainerFromItem(block) is not FrameworkElement element) continue;
            var top = element.TranslatePoint(new Point(0, 0), _viewer).Y;
            if (top + element.ActualHeight < 0.5) continue;
            if (top > _viewer.ViewportHeight) break;
            result.Add((block.Key, Math.Max(0.0, top)));
        }
        return result;
    }

    private void Apply(StreamSnapshot snapshot, bool flashNew = true)
    {
        _events = snapshot.Events;
        _eventIndex.Clear();
        // Events with an empty Id are left out of the index. When Ids repeat, the last index wins.
        for (var index = 0; index < _events.Count; index++)
        {
            var id = _events[index].Id;
            if (id.Length > 0) _eventIndex[id] = index;
        }
        MarkFlashes(flashNew);
        var blocks = snapshot.Blocks.ToList();
        SyncPins(blocks);
        // В режиме закреплённых в сигнатуру входят ключи закреплённых блоков.
        var signature = snapshot.Signature;
        if (_onlyPinned) signature += "\n|pins:" + string.Join(",", blocks.Where(block => block.IsPinned).Select(block => block.Key));
        // The events and index above are refreshed even when the signature is unchanged; only the
        // block list is left alone.
        if (signature == _signature) return;
        var watch = Stopwatch.StartNew();
        _signature = signature;
        if (snapshot.Events.Count == 0) ShowHint(NoEventsHint);
        else if (string.Equals(HintText.Text, NoEventsHint, StringComparison.Ordinal)) ShowHint("");
        var atBottom = IsAtBottom();
        (string Key, double Offset)? anchor = atBottom ? null : TopBlock();
        _all = blocks;
        // _turnKeys is reset because _all has just been replaced.
        _turnKeys = null;
        blocks = DisplayBlocks();
        // Index in the new list of the block currently shown first; -1 when the feed is empty or
        // that block is gone, above 0 when blocks now stand before it (a filter switched off).
        // Either forces a full two-step fill, since the diff only appends after that block.
        var first = _blocks.Count == 0 ? -1 : blocks.FindIndex(item => item.Key == _blocks[0].Key);
        if (first != 0)
        {
            StartFill(atBottom, anchor);
        }
        else
        {
            // Counts shown blocks whose signature matches the new block at the same distance from
            // the first. With 8 of 10 shown matching, the last 2 are removed and new blocks are added
            // from index 8 on.
            var prefix = 0;
            while (prefix < _blocks.Count && first + prefix < blocks.Count
                && string.Equals(_blocks[prefix].Signature, blocks[first + prefix].Signature, StringComparison.Ordinal)) prefix++;
            for (var index = _blocks.Count - 1; index >= prefix; index--) _blocks.RemoveAt(index);
            // Appending starts right after the kept prefix, so unchanged blocks keep their
            // containers.
            for (var index = first + _blocks.Count; index < blocks.Count; index++) _blocks.Add(Prepare(blocks[index]));
            if (atBottom)
            {
                StreamList.UpdateLayout();
                ScrollToEnd(false);
                UpdateJumpButton();
            }
            else if (anchor.HasValue)
            {
                StreamList.UpdateLayout();
                RevealBlock(anchor.Value.Key, anchor.Value.Offset);
            }
        }
        // A focus request made earlier is honoured once the list has content.
        if (_focusPending) { _focusPending = false; StreamList.Focus(); }
        // Открытый поиск повторяется по пересобранной ленте.
        if (SearchBar.Visibility == Visibility.Visible && SearchBox.Text.Length > 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Search(true, true, false)));
        // At Loaded priority, after layout, the pin is hidden and the marks and arrow are
        // refreshed for the new containers.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            HideSelectionPin();
            PaintMarks();
            UpdateJumpButton();
        }));
        PerfLog.Write("отрисовка", watch.Elapsed.TotalMilliseconds, $"{_blocks.Count} блоков");
    }

    // Сначала собираются не больше десяти блоков у конца или у якоря, остальное
    // досыпается позже.
    private void StartFill(bool atBottom, (string Key, double Offset)? anchor)
    {
        _fillGeneration++;
        // The captured generation lets FillRest tell whether a newer build has replaced this one.
        var generation = _fillGeneration;
        var blocks = DisplayBlocks();
        _blocks.Clear();
        var tail = Math.Min(blocks.Count, 10);
        // With 35 blocks, tail is 10 and first is 25, which shows the last ten.
        var first = Math.Max(0, blocks.Count - tail);
        if (anchor.HasValue)
        {
            var spot = anchor.Value;
            var at = blocks.FindIndex(item => string.Equals(item.Key, spot.Key, StringComparison.Ordinal));
            // An anchor at index 12 starts the window at 10 and shows blocks 10 to 19. An anchor
            // at 1 clamps to 0, and one at 33 clamps to 25.
            if (at >= 0) first = Math.Clamp(at - 2, 0, Math.Max(0, blocks.Count - tail));
        }
        var last = Math.Min(blocks.Count, first + tail);
        for (var index = first; index < last; index++) _blocks.Add(Prepare(blocks[index]));
        StreamList.UpdateLayout();
        if (!atBottom && anchor.HasValue) RevealBlock(anchor.Value.Key, anchor.Value.Offset);
        else ScrollToEnd(false);
        PaintMarks();
        UpdateJumpButton();
        // When every block already fits in the first pass, no idle fill is scheduled.
        if (first <= 0 && last >= blocks.Count) return;
        ShowLoading(true);
        SetScrollBar(false);
        _fillPending = generation;
        // The remaining blocks are filled at ApplicationIdle. The anchor is passed only when the
        // feed is not at the bottom.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => FillRest(atBottom ? null : anchor)));
    }

    // Полоска прокрутки возвращается только после досыпки.
    private void FillRest((string Key, double Offset)? anchor)
    {
        // A newer Apply, RebuildFeed or StartFill raises _fillGeneration, and a cleared session
        // also stops this pass.
        if (_fillPending != _fillGeneration || _sessionId == null) return;
        var watch = Stopwatch.StartNew();
        var blocks = DisplayBlocks();
        _blocks.Clear();
        // The full list replaces the partial window in one step, so blocks before and after the
        // window both appear.
        foreach (var block in blocks) _blocks.Add(Prepare(block));
        StreamList.UpdateLayout();
        // The anchor the first pass restored is kept; without one the feed follows its end.
        if (anchor is { } spot) RevealBlock(spot.Key, spot.Offset);
        else ScrollToEnd(false);
        SetScrollBar(true);
        PaintMarks();
        UpdateJumpButton();
        ShowLoading(false);
        PerfLog.Write("досыпка", watch.Elapsed.TotalMilliseconds, $"{blocks.Count} блоков");
    }

    private void SetScrollBar(bool shown)
    {
        // ApplyScrollBar reads _scrollBarHidden, so the flag must be set before it is called.
        _scrollBarHidden = !shown;
        ApplyScrollBar();
    }
}
