using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Orchestratus.Core;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

public partial class StreamPanel : UserControl
{
    public void ShowNotice(string text)
    {
        NoticeText.Text = text;
        NoticePanel.Visibility = Visibility.Visible;
        _noticeTimer ??= CreateNoticeTimer();
        // Stop then Start restarts the interval, so a notice shown during another stays a full
        // second from the latest call.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private DispatcherTimer CreateNoticeTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer stops itself, so each notice hides once.
        timer.Tick += (_, _) => { timer.Stop(); NoticePanel.Visibility = Visibility.Collapsed; };
        return timer;
    }

    public event EventHandler<string>? StopRequested;

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_sessionId)) return;
        StopRequested?.Invoke(this, _sessionId);
    }

    /// <summary>Opens a diff dialog for an editor badge. The click is marked handled
    /// so it does not travel further up the tree.</summary>
    private void Badge_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamEvent item }) return;
        if (string.IsNullOrWhiteSpace(item.Path)) return;
        // Handled is set only after the path check; a badge without a path lets the click bubble.
        e.Handled = true;

        // A badge without a resolvable call has no edit to show; it opens in the
        // system viewer instead.
        var request = DiffOf(item);
        if (request != null) DiffRequested?.Invoke(this, request);
        else OpenInSystem(item);
    }

    /// <summary>Adjusts the badge menu by its items' tags each time it opens: the
    /// wiki entry is shown only for a path with a wiki link, and the edit entry is
    /// rebuilt for the files this badge covers.</summary>
    private void BadgeMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamEvent item } element) return;
        var menu = element.ContextMenu;
        if (menu == null) return;

        // The wiki entry is meaningful only for paths WikiLink resolves.
        var wiki = menu.Items.OfType<MenuItem>()
            .FirstOrDefault(entry => (entry.Tag as string) == "wiki");
        // The entry is hidden whenever WikiLink.For gives null.
        if (wiki != null) wiki.Visibility = WikiLink.For(item.Path) == null ? Visibility.Collapsed : Visibility.Visible;

        // The edit entry names the file, so it is rebuilt per opening: one entry
        // for a write call, one per file for a read call that loaded several.
        var edit = menu.Items.OfType<MenuItem>()
            .FirstOrDefault(entry => (entry.Tag as string) == "edit");
        if (edit == null) return;
        FillEditMenu(edit, EditorPaths(item));
    }

    /// <summary>Points the edit entry at the files a badge's edit covers. A single
    /// file keeps one direct entry; a badge that spans several files gets one entry
    /// per file, each naming its file and opening that file.</summary>
    private void FillEditMenu(MenuItem target, IReadOnlyList<string> paths)
    {
        // Entries from an earlier opening are cleared first. With several paths the parent carries
        // no handler and no CommandParameter, only the per-file children.
        target.Items.Clear();
        // The handler is detached before the single-file case may attach it again; repeated
        // openings would otherwise stack handlers and open the file once per earlier opening.
        target.Click -= EditItem_Click;
        target.Visibility = paths.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (paths.Count == 1)
        {
            target.CommandParameter = paths[0];
            target.Click += EditItem_Click;
            return;
        }

        target.CommandParameter = null;
        foreach (var path in paths)
        {
            var entry = new MenuItem
            {
                Header = System.IO.Path.GetFileName(path),
                Style = (Style)FindResource("BadgeMenuItem"),
                // Aero2 draws a submenu's popup in its own light colours whatever the theme, so
                // its entries take the system's menu text rather than the theme's.
                Foreground = SystemColors.MenuTextBrush
            };
            var open = path;
            entry.Click += (_, _) => OpenFile(open);
            target.Items.Add(entry);
        }
    }

    /// <summary>Sends the badge's resolved file to the Orchestratus editor.</summary>
    private void EditItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { CommandParameter: string path }) OpenFile(path);
    }

    /// <summary>Every file a badge may edit: the call's own path, or the files a
    /// read call loaded, in stream order. A read call names its files in the result
    /// rather than one target path, so its Path is empty and ReadCallInfo supplies
    /// the list. A blank path is skipped rather than opened.</summary>
    private static IReadOnlyList<string> EditorPaths(StreamEvent item)
    {
        // ReadCallInfo is consulted only when the call has no path of its own.
        if (!string.IsNullOrWhiteSpace(item.Path)) return new[] { item.Path! };
        var call = ReadCallInfo.From(item);
        if (call == null) return Array.Empty<string>();
        return call.Files.Select(file => file.Path).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
    }

    /// <summary>The paths of several calls in stream order, without repeats,
    /// compared case-insensitively.</summary>
    private static IReadOnlyList<string> ReadPaths(IReadOnlyList<StreamEvent> calls)
    {
        var paths = new List<string>();
        foreach (var call in calls)
            foreach (var path in EditorPaths(call))
                if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    paths.Add(path);
        return paths;
    }

    /// <summary>Opens a badge's file in the system's default application. Only the
    /// call's own path is opened: a read call's Path is empty, so the click is
    /// ignored there.</summary>
    private void BadgeOpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StreamEvent item }) OpenInSystem(item);
    }

    /// <summary>Asks the owner to open the Araxis comparison for an editor badge
    /// whose edit can be shown. A badge without a resolvable call does nothing.</summary>
    private void BadgeAraxis_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamEvent item }) return;
        var request = DiffOf(item);
        if (request != null) AraxisRequested?.Invoke(this, request);
    }

    /// <summary>Copies a badge's file name to the clipboard, or the badge's name
    /// when it has no file.</summary>
    private void BadgeCopyName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamEvent item }) return;
        var name = System.IO.Path.GetFileName(item.Path);
        if (string.IsNullOrWhiteSpace(name)) name = item.BadgeName;
        // When neither a file name nor a badge name exists, the clipboard is left untouched.
        if (string.IsNullOrWhiteSpace(name)) return;
        Clipboard.SetText(name);
    }

    /// <summary>Opens the wiki page linked to a badge's path.</summary>
    private void BadgeWiki_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StreamEvent item }) WikiLink.Open(item.Path);
    }

    /// <summary>Builds the diff request for an editor badge, or null when the badge
    /// has no path, no call id, or is not an editor or patch call.</summary>
    private DiffRequest? DiffOf(StreamEvent item)
    {
        if (!item.IsEditor || string.IsNullOrWhiteSpace(item.Path)) return null;
        // Without a call id there is nothing to gather siblings by or to load.
        if (item.CallId.Length == 0) return null;

        // The dialog must show the file as the whole turn left it, so it is handed
        // every call of the same tool family and file in the same turn, not the
        // clicked one alone. An apply_patch badge and an editor badge are different
        // tools that may both write the same path, so a badge matches only calls
        // of its own family.
        var editor = item.Tool is "editor" or "apply_patch";
        // IsEditor alone is not enough; only these two tools produce a request.
        if (!editor) return null;
        var patch = item.Tool == "apply_patch";
        var siblings = new List<string>();
        foreach (var ev in TurnEvents(item))
        {
            if (!ev.IsTool || ev.CallId.Length == 0) continue;
            if (ev.Tool is not ("editor" or "apply_patch")) continue;
            // This parses as (ev.Tool == "apply_patch") != patch, so only calls of the clicked
            // badge's own family pass.
            if (ev.Tool == "apply_patch" != patch) continue;
            if (!string.Equals(ev.Path, item.Path, StringComparison.OrdinalIgnoreCase)) continue;
            // Ids are deduplicated while stream order is kept.
            if (!siblings.Contains(ev.CallId)) siblings.Add(ev.CallId);
        }
        // The clicked call is always included, appended last only when the turn scan did not find
        // it.
        if (!siblings.Contains(item.CallId)) siblings.Add(item.CallId);

        // A missing session becomes an empty id, and RemoteCheck also receives that empty id.
        var sessionId = _sessionId ?? "";
        return new DiffRequest
        {
            SessionId = sessionId,
            Path = item.Path!,
            Tool = item.Tool,
            CallIds = siblings,
            // Every matching write in the stream after this badge's turn.
            LaterCallIds = LaterCallIds(item),
            Loader = LoadCallAsync,
            FileLoader = FileReader,
            FileSaver = FileWriter,
            Remote = RemoteCheck?.Invoke(sessionId) ?? false
        };
    }

    /// <summary>The call ids of the edits to the same file that follow the end of a
    /// badge's turn, in order; the turn ends before the next user event.</summary>
    private IReadOnlyList<string> LaterCallIds(StreamEvent item)
    {
        var events = _events ?? Array.Empty<StreamEvent>();
        var index = -1;
        for (int k = 0; k < events.Count; k++)
            if (ReferenceEquals(events[k], item) || item.CallId.Length > 0 &&
                string.Equals(events[k].CallId, item.CallId, StringComparison.Ordinal))
            { index = k; break; }
        if (index < 0) return Array.Empty<string>();
        while (index + 1 < events.Count && !events[index + 1].IsUser) index++;

        // Matched like siblings, by tool family then path, so a later call of the
        // other tool that happens to touch the same file is not counted.
        var patch = item.Tool == "apply_patch";
        var later = new List<string>();
        for (int k = index + 1; k < events.Count; k++)
        {
            var ev = events[k];
            if (!ev.IsTool || ev.CallId.Length == 0) continue;
            if (ev.Tool is not ("editor" or "apply_patch")) continue;
            if (ev.Tool == "apply_patch" != patch) continue;
            if (!string.Equals(ev.Path, item.Path, StringComparison.OrdinalIgnoreCase)) continue;
            if (!later.Contains(ev.CallId)) later.Add(ev.CallId);
        }
        return later;
    }

    private async Task<ToolCall?> LoadCallAsync(string sessionId, string callId, CancellationToken ct)
    {
        foreach (var ev in _events ?? Array.Empty<StreamEvent>())
        {
            if (!ev.IsTool || !string.Equals(ev.CallId, callId, StringComparison.Ordinal)) continue;
            // Only the first event with this call id is considered. Without Input it stops looking
            // and falls through to CallLoader, which gives null when unset.
            if (ev.Input.ValueKind == System.Text.Json.JsonValueKind.Undefined) break;
            return new ToolCall { CallId = ev.CallId, Tool = ev.Tool, Path = ev.Path, Input = ev.Input, Result = ev.Result };
        }
        return CallLoader == null ? null : await CallLoader(sessionId, callId, ct);
    }

    /// <summary>The events of the user turn that contains the clicked item, bounded
    /// by the user events before and after it.</summary>
    private IReadOnlyList<StreamEvent> TurnEvents(StreamEvent item)
    {
        var events = _events ?? Array.Empty<StreamEvent>();
        var index = -1;
        for (int k = 0; k < events.Count; k++)
            if (ReferenceEquals(events[k], item) || item.CallId.Length > 0 &&
                string.Equals(events[k].CallId, item.CallId, StringComparison.Ordinal))
            { index = k; break; }
        // An item that is not in the window forms a turn by itself.
        if (index < 0) return new[] { item };

        var start = index;
        while (start > 0 && !events[start - 1].IsUser) start--;
        var end = index;
        while (end + 1 < events.Count && !events[end + 1].IsUser) end++;

        var turn = new List<StreamEvent>(end - start + 1);
        for (int k = start; k <= end; k++) turn.Add(events[k]);
        return turn;
    }

    private static void OpenInSystem(StreamEvent item)
    {
        if (string.IsNullOrWhiteSpace(item.Path)) return;
        // UseShellExecute is required for a document path to open in its default application.
        // Failures such as a missing file or no association are swallowed.
        try { Process.Start(new ProcessStartInfo(item.Path!) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Copies a block's full text and briefly swaps the copy glyph for a
    /// confirmation.</summary>
    private async void MessageCopy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamBlock block } element) return;
        var text = block.FullText;
        if (text.Length == 0) return;
        // If the clipboard throws, the handler ends before the glyph swap, so no confirmation is
        // shown.
        try { Clipboard.SetText(text); } catch { return; }

        var glyph = FindNamed<Path>(element, "CopyGlyph");
        var done = FindNamed<TextBlock>(element, "CopiedGlyph");
        if (glyph != null) glyph.Visibility = Visibility.Collapsed;
        if (done != null) done.Visibility = Visibility.Visible;
        // The await resumes on the UI thread, so the glyphs are restored directly 1200 ms later.
        await Task.Delay(1200);
        if (glyph != null) glyph.Visibility = Visibility.Visible;
        if (done != null) done.Visibility = Visibility.Collapsed;
    }

    /// <summary>Raises QuoteRequested with a block's full text.</summary>
    private void MessageQuote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamBlock block }) return;
        var text = block.FullText;
        if (text.Length == 0) return;
        QuoteRequested?.Invoke(this, text);
    }

    /// <summary>Steps a badges block's level up or down by one.</summary>
    private void BadgesMore_Click(object sender, RoutedEventArgs e) => StepBlockLevel(sender, 1);
    private void BadgesLess_Click(object sender, RoutedEventArgs e) => StepBlockLevel(sender, -1);

    /// <summary>Steps a badges block one level up or down. Moving to or from level 3
    /// moves the whole turn instead. Otherwise the block alone changes, and its
    /// override is dropped when it matches its turn's level.</summary>
    private void StepBlockLevel(object? sender, int step)
    {
        if (sender is not FrameworkElement { DataContext: StreamBlock block }) return;
        if (!block.IsBadges) return;
        var next = DetailLevel.Fit(block.Level + step);
        // When Fit leaves the level where it is, nothing is stored or persisted.
        if (next == block.Level) return;
        // Level 3 belongs to the whole turn. The block's own override is not written;
        // StepTurnLevel removes it with the others.
        if (next == 3 || block.Level == 3)
        {
            StepTurnLevel(TurnKeyOf(block), next);
            return;
        }
        block.Level = next;
        // Only a level that differs from its turn's level is kept as an override; otherwise the
        // block falls back to that level.
        if (next == TurnLevel(TurnKeyOf(block))) _blockLevels.Remove(block.Key);
        else _blockLevels[block.Key] = next;
        // Changing Level may reload the block's badges. Marking every stamp flashed keeps pending
        // flashes from firing on them.
        MarkAllFlashed();
        PersistBadges();
    }

    /// <summary>Sets the level of a whole turn, dropping the per-badge overrides of
    /// its rows. A level equal to the default clears the turn's override. An empty
    /// key means no turn, and nothing changes.</summary>
    private void StepTurnLevel(string turnKey, int level)
    {
        if (turnKey.Length == 0) return;
        // The per-badge overrides of the turn are dropped so the new turn level reaches every row,
        // including ones stepped one by one before.
        foreach (var row in RowsOfTurn(turnKey)) _blockLevels.Remove(row.Key);
        if (level == _detailLevel) _turnLevels.Remove(turnKey);
        else _turnLevels[turnKey] = level;
        // This runs before RebuildFeed, so the rebuilt badges do not flash again.
        MarkAllFlashed();
        RebuildFeed();
        PersistBadges();
    }

    /// <summary>The badges blocks of a turn, in feed order.</summary>
    private IEnumerable<StreamBlock> RowsOfTurn(string turnKey)
    {
        foreach (var turn in TurnSummary.Turns(_all))
        {
            if (!string.Equals(turn.Key, turnKey, StringComparison.Ordinal)) continue;
            for (int k = turn.Start; k <= turn.End; k++)
                if (_all[k].IsBadges) yield return _all[k];
            // Only the first turn with the key is used.
            break;
        }
    }

    /// <summary>Sets every badges block of the current build to its resolved level.</summary>
    private void ApplyBadgesState()
    {
        foreach (var block in _blocks) ApplyLevel(block);
    }

    private void ApplyLevel(StreamBlock block)
    {
        if (!block.IsBadges) return;
        // Absent key means the badge takes its turn's level, so a turn step reaches
        // an untouched badge; both are overridden by a per-badges selection.
        block.Level = _blockLevels.TryGetValue(block.Key, out var level)
            ? level
            : TurnLevel(TurnKeyOf(block));
    }

    /// <summary>The level of a turn's whole fold, default when untouched.</summary>
    private int TurnLevel(string turnKey) =>
        _turnLevels.TryGetValue(turnKey, out var level) ? level : _detailLevel;

    /// <summary>The key of the turn a block belongs to: its own when set, else
    /// resolved through this build's mapping, created on first use.</summary>
    private string TurnKeyOf(StreamBlock block)
    {
        if (block.TurnKey.Length > 0) return block.TurnKey;
        // The map is built once from _all and then reused; a block not in it has the empty key,
        // which StepTurnLevel ignores.
        _turnKeys ??= MapTurns();
        return _turnKeys.TryGetValue(block, out var key) ? key : "";
    }

    /// <summary>Every block of the current build with its turn key.</summary>
    private Dictionary<StreamBlock, string> MapTurns()
    {
        var map = new Dictionary<StreamBlock, string>();
        foreach (var turn in TurnSummary.Turns(_all))
            for (int k = turn.Start; k <= turn.End; k++) map[_all[k]] = turn.Key;
        return map;
    }

    /// <summary>Flashes a badge once when it is loaded, if its event has a flash
    /// still pending.</summary>
    private void Badge_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamEvent item } element) return;
        if (!TakeFlash(item)) return;
        FlashBadge(element);
        PerfLog.Write("вспышка", element.ActualWidth, item.IsThinking ? "thinking" : item.Tool);
    }

    /// <summary>Same as Badge_Loaded, for a merge badge: it flashes when any of its
    /// calls has a flash pending.</summary>
    private void GroupBadge_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BadgeGroup group } element) return;
        if (!TakeGroupFlash(group)) return;
        FlashBadge(element);
        PerfLog.Write("вспышка", element.ActualWidth, $"группа {group.Name}");
    }

    /// <summary>True exactly once per flash stamp. The key is the event's stable
    /// identity, so a rebuild of the same turn does not re-flash a badge the stream
    /// already showed.</summary>
    private bool TakeFlash(StreamEvent item)
    {
        var key = item.StableId;
        if (key.Length == 0 || !_flashStamps.TryGetValue(key, out var stamp)) return false;
        // Flashes only when the stamp differs from the one last shown. For example, stamp 7
        // already flashed and a signature change gives stamp 9: 9 differs from 7, so the badge
        // flashes again.
        if (_flashedStamps.TryGetValue(key, out var flashed) && flashed == stamp) return false;
        _flashedStamps[key] = stamp;
        return true;
    }

    /// <summary>True when any call of the merge had a flash pending; every call's
    /// pending flash is taken.</summary>
    private bool TakeGroupFlash(BadgeGroup group)
    {
        var flash = false;
        foreach (var call in group.Calls)
            if (TakeFlash(call)) flash = true;
        return flash;
    }

    /// <summary>Diffs the current events against the signatures already seen. A key
    /// seen before with an unchanged signature gets no new stamp; any other event
    /// gets one, marked as already flashed unless new events should flash.
    /// Signatures of events that left the window are dropped with their stamps.</summary>
    private void MarkFlashes(bool flashNew)
    {
        var alive = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in _events ?? Array.Empty<StreamEvent>())
        {
            var key = item.StableId;
            // Events without a stable id are never tracked and so never flash.
            if (key.Length == 0) continue;
            alive.Add(key);
            if (_seenSignatures.TryGetValue(key, out var previous) &&
                string.Equals(previous, item.Signature, StringComparison.Ordinal)) continue;
            _seenSignatures[key] = item.Signature;
            // _flashSeq only grows, so a changed signature always gets a stamp different from any
            // it had before.
            _flashStamps[key] = ++_flashSeq;
            // With flashNew false, the new stamp is recorded as flashed at once, so the event is
            // tracked without lighting up.
            if (!flashNew) _flashedStamps[key] = _flashSeq;
        }
        // The keys are copied with ToList because removing from a dictionary while enumerating its
        // Keys throws.
        foreach (var key in _seenSignatures.Keys.Where(key => !alive.Contains(key)).ToList())
        {
            _seenSignatures.Remove(key);
            // The stamps go with the signature, so an event that comes back into the window counts
            // as unseen and gets a fresh stamp.
            _flashStamps.Remove(key);
            _flashedStamps.Remove(key);
        }
    }

    /// <summary>Marks every current stamp as already flashed, so a rebuild that will
    /// flash nothing does not leave stamps pending for the next one to pick up.</summary>
    private void MarkAllFlashed()
    {
        foreach (var pair in _flashStamps) _flashedStamps[pair.Key] = pair.Value;
    }

    /// <summary>Colors the badge's flash layer from its surface brush and fades the
    /// layer out over 1000 ms. A dark surface flares toward white, a light one
    /// toward black.</summary>
    private static void FlashBadge(FrameworkElement element)
    {
        // A missing template, missing template part or non-solid surface brush skips the flash
        // silently.
        if (element is not Control badge || badge.Template == null) return;
        if (badge.Template.FindName("Surface", badge) is not Border surface) return;
        if (badge.Template.FindName("Flash", badge) is not Border flash) return;
        if (surface.Background is not SolidColorBrush original) return;

        flash.Background = new SolidColorBrush(Flare(original.Color));
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(1000),
            FillBehavior = FillBehavior.HoldEnd
        };
        // The layer holds full opacity for the first 100 ms, is at half by 300 ms and is gone at
        // 1000 ms.
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(0.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
        flash.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>Flash counterpart of a surface color: darker on light surfaces,
    /// lighter on dark ones.</summary>
    private static Color Flare(Color source)
    {
        // These are the 0.299/0.587/0.114 luma weights on a 0 to 1 scale. White gives 1.0, so it
        // mixes 0.3 toward black: 255 − 76.5 = 178.5, which rounds to even as 178. (32,32,32)
        // gives 0.125, so it mixes 0.55 toward white: 32 + 122.65 rounds to 155.
        var lum = (0.299 * source.R + 0.587 * source.G + 0.114 * source.B) / 255;
        return lum > 0.6 ? Mix(source, Colors.Black, 0.3) : Mix(source, Colors.White, 0.55);
    }

    private static Color Mix(Color source, Color other, double part)
    {
        // With part in 0 to 1, each channel stays between the two source channels, so the byte
        // cast cannot wrap. Alpha is always the source's.
        part = Math.Clamp(part, 0.0, 1.0);
        return Color.FromArgb(source.A,
            (byte)Math.Round(source.R + (other.R - source.R) * part),
            (byte)Math.Round(source.G + (other.G - source.G) * part),
            (byte)Math.Round(source.B + (other.B - source.B) * part));
    }

    /// <summary>A merge badge of editor calls with a path opens the diff of its first
    /// call, or that file in the system viewer when no diff can be built.</summary>
    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BadgeGroup { IsEditor: true, HasPath: true } group })
        {
            // Only editor merges with a path mark the click handled; others pass it up.
            e.Handled = true;
            // Only the first call is clicked; DiffOf still gathers that file's other calls of the
            // same family in the turn.
            var request = DiffOf(group.First);
            if (request != null) DiffRequested?.Invoke(this, request);
            else OpenInSystem(group.First);
        }
    }
}
