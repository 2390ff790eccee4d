/*
 * Builds a side-by-side view of a file's edits from a request, using content it already carries or
 * loading it, and lets the user rewrite the right half row by row. Text documents become grids of
 * rows, and patch documents become single colored lines. Manual edits, chunk copies and reverts
 * all go through Apply, which rewrites DiffRow.Right, repaints the drawn row and records the
 * change for undo and redo. Changed rows leave ticks on a side map that scrolls the view, and Save
 * joins the right half back into the file when the request allows it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

/// <summary>
/// Дифф правок файла за ход: строки бок о бок, патч по строкам. Правая половина правится вручную
/// и записывается в файл сессии.
/// </summary>
public partial class DiffWindow : Window
{
    // A long diff shows this many rows until «показать остальное».
    private const int FirstRows = 400;

    private readonly DiffRequest _request;
    /// <summary>
    /// Cancelled when the window closes, stopping a load or save still in flight.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Remembers whether the window was maximized; read in the constructor and written on Closing.
    /// </summary>
    private readonly DiffWindowStore _store = new();
    /// <summary>
    /// One entry per edit call, in load order, pairing the raw content with the rows built from it.
    /// </summary>
    private readonly List<(DiffContent Content, DiffDocument Document)> _documents = new();
    /// <summary>
    /// Only rows drawn by the latest Render have a view, so rows past the limit change in data but
    /// are not repainted.
    /// </summary>
    private readonly Dictionary<DiffRow, RowView> _views = new();
    /// <summary>
    /// Tick positions as a 0–1 fraction of all rows; rebuilt on each Render and drawn by PaintMap.
    /// </summary>
    private readonly List<(double Place, Brush Brush)> _marks = new();
    /// <summary>
    /// Each entry is one user action, possibly covering many rows (revert all), and is undone as a
    /// whole.
    /// </summary>
    private readonly Stack<List<Change>> _undo = new();
    private readonly Stack<List<Change>> _redo = new();
    /// <summary>
    /// Total rows or patch lines across all documents, used as the denominator for map ticks.
    /// </summary>
    private int _rowCount;
    private double _zoom = 1;
    /// <summary>
    /// NaN means no eased scroll is running; otherwise it is the offset the view is easing towards.
    /// </summary>
    private double _scrollTarget = double.NaN;
    private bool _scrolling;
    /// <summary>
    /// True while the middle button drags on the map with the mouse captured.
    /// </summary>
    private bool _mapDrag;

    /// <summary>
    /// Before and After are copies of the right side, so replaying either one restores it exactly.
    /// </summary>
    private sealed record Change(DiffRow Row, DiffSide Before, DiffSide After);

    /// <summary>
    /// Controls of one drawn row, kept so that a change to the row's right side can repaint it.
    /// </summary>
    private sealed class RowView
    {
        public required DiffRow Row { get; init; }
        public required TextBlock Right { get; init; }
        public required TextBox Edit { get; init; }
        public required Border Back { get; init; }
        public required Button Revert { get; init; }
    }

    /// <summary>
    /// Loading starts on Loaded, so the controls exist and the window shows before content arrives;
    /// Save stays off until LoadAsync has checked the request.
    /// </summary>
    public DiffWindow(DiffRequest request)
    {
        InitializeComponent();
        _request = request;
        Title = "Дифф — " + System.IO.Path.GetFileName(request.Path);
        TitleBox.Text = request.Path;
        OpenButton.IsEnabled = !request.Remote;
        SaveButton.IsEnabled = false;
        if (_store.Load()) WindowState = WindowState.Maximized;
        Loaded += async (_, _) => await LoadAsync();
        Closing += (_, _) => _store.Save(WindowState == WindowState.Maximized);
        Closed += (_, _) =>
        {
            // Cancels a pending load or save and unhooks the per-frame scroll handler, which would
            // otherwise still be called after the window is gone.
            _closed.Cancel();
            StopScroll();
        };
    }

    private async Task LoadAsync()
    {
        ShowStatus("Загружаю дифф…", false);
        try
        {
            // A request carrying ready content is shown as a single call without loading.
            var contents = _request.Ready is { } ready ? [ready] : await DiffLoader.LoadAsync(_request, _closed.Token);
            if (contents.Count == 0)
            {
                ShowStatus("Вызовы правок не найдены: сравнивать нечего.", true);
                return;
            }
            foreach (var content in contents) _documents.Add((content, DiffDocumentBuilder.Build(content)));
            // The title sums added and removed lines over all calls.
            TitleBox.Text = $"{_request.Path}   +{_documents.Sum(d => d.Document.Added)} −{_documents.Sum(d => d.Document.Removed)}";
            // With later calls on the file the right side is the file as this turn left it, and
            // writing it would take those later edits back: only the file as it is now is saved.
            SaveButton.IsEnabled = !_request.Remote && _request.FileSaver != null && _request.LaterCallIds.Count == 0
                && _documents.Any(d => d.Content.WholeFile);
            ShowStatus("", false);
            Render(FirstRows);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            ShowStatus("Дифф не загружен: " + error.Message, true);
        }
    }

    private void ShowStatus(string text, bool error)
    {
        Status.Text = text;
        // Empty text hides the status bar.
        Status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Bad" : "TextMuted");
    }

    // ---- drawing ----

    private void Render(int limit)
    {
        // Redraws everything from the row data, so manual edits survive; views and marks are
        // cleared first so stale rows are neither repainted nor put on the map.
        Body.Children.Clear();
        _views.Clear();
        _marks.Clear();
        _rowCount = _documents.Sum(d => d.Document.IsPatch ? d.Document.PatchLines.Count : d.Document.Rows.Count);
        int index = 0;
        foreach (var (content, document) in _documents)
        {
            // With several calls, each call gets a heading numbered from 1.
            if (_documents.Count > 1) Body.Children.Add(new TextBlock { Text = "Вызов " + (_documents.IndexOf((content, document)) + 1), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 10, 4, 4) });
            if (document.IsPatch)
            {
                foreach (var line in document.PatchLines)
                {
                    // After the increment, index is 1-based. Once it reaches the limit the loop
                    // stops, and that extra increment shows there is more. Example: with limit 400
                    // and 401 rows, the 401st row finds index 400, breaks and leaves index at 401.
                    if (index++ >= limit) break;
                    Body.Children.Add(PatchLineView(line, index));
                }
            }
            else
            {
                foreach (var row in document.Rows)
                {
                    if (index++ >= limit) break;
                    Body.Children.Add(RowViewOf(row, index));
                }
            }
        }
        // index exceeds limit only when a row was skipped; with exactly 400 rows it ends at 400
        // and no button appears.
        if (index > limit)
        {
            var more = new Button { Content = "показать остальное", Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 1, 8, 1) };
            more.Click += (_, _) => Render(int.MaxValue);
            Body.Children.Add(more);
        }
        // New rows are built at default size, so the current zoom is applied again.
        FontZoom.Apply(Body, _zoom);
        PaintMap();
    }

    private FrameworkElement PatchLineView(PatchLine line, int index)
    {
        var text = new TextBlock { Text = line.Text.Length == 0 ? " " : line.Text, Padding = new Thickness(6, 0, 6, 0) };
        switch (line.Kind)
        {
            case PatchLineKind.Added: text.Background = Brush("Diff.Added"); Mark(index, "Diff.Added.Strong"); break;
            case PatchLineKind.Removed: text.Background = Brush("Diff.Removed"); Mark(index, "Diff.Removed.Strong"); break;
            case PatchLineKind.Hunk: text.SetResourceReference(TextBlock.ForegroundProperty, "FocusActive"); break;
            case PatchLineKind.Header: text.FontWeight = FontWeights.SemiBold; break;
        }
        return text;
    }

    private FrameworkElement RowViewOf(DiffRow row, int index)
    {
        var grid = new Grid();
        // Columns are left number, left text, revert button, right number and right text; NaN
        // marks a star column, so both texts share the free width equally.
        foreach (var width in new[] { row.NumberWidth, double.NaN, 26, row.NumberWidth, double.NaN })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(width) ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });

        var leftBack = new Border { Background = SideBrush(row.Left.Kind), Child = LeftText(row) };
        var right = new TextBlock { TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(6, 0, 6, 0), Cursor = Cursors.IBeam };
        var edit = new TextBox { Visibility = Visibility.Collapsed, BorderThickness = new Thickness(0), Padding = new Thickness(4, 0, 4, 0) };
        var rightBack = new Border { Child = new Grid { Children = { right, edit } } };
        var revert = new Button { Content = "↩", ToolTip = "Откатить строку целиком", Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(2, 0, 2, 0) };
        var view = new RowView { Row = row, Right = right, Edit = edit, Back = rightBack, Revert = revert };
        _views[row] = view;

        // Clicking the right text swaps it for a TextBox, and leaving the box commits it.
        right.MouseLeftButtonDown += (_, _) => BeginEdit(view);
        edit.LostFocus += (_, _) => CommitEdit(view);
        // Revert puts back the old line for this row only, as one undoable step.
        revert.Click += (_, _) => Apply([new Change(row, Copy(row.Right), RevertedSide(row))]);

        var cells = new FrameworkElement[] { Number(row.Left.Number), leftBack, revert, Number(row.Right.Number), rightBack };
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        // A row marks the map once, and red wins when the old line was removed.
        if (row.Left.Kind == DiffLineKind.Removed) Mark(index, "Diff.Removed.Strong");
        else if (row.Right.Kind == DiffLineKind.Added) Mark(index, "Diff.Added.Strong");
        Paint(view);
        return grid;
    }

    private static TextBlock Number(int? number) => new()
    {
        Text = number?.ToString() ?? "",
        TextAlignment = TextAlignment.Right,
        Padding = new Thickness(0, 0, 6, 0),
        Opacity = 0.6,
    };

    // The old line, with each changed chunk bright red; a click on a chunk puts it in the same
    // place on the right.
    private TextBlock LeftText(DiffRow row)
    {
        // Blocks are taken in order: text between them is plain, and `at` follows the end of the
        // last block.
        var text = new TextBlock { Padding = new Thickness(6, 0, 6, 0) };
        var line = row.Left.Text;
        int at = 0;
        foreach (var block in row.Blocks)
        {
            if (block.LeftStart > at) text.Inlines.Add(new Run(line[at..block.LeftStart]));
            if (block.LeftCount > 0)
            {
                var chunk = new Run(line.Substring(block.LeftStart, block.LeftCount)) { Background = Brush("Diff.Removed.Strong"), Cursor = Cursors.Hand };
                chunk.ToolTip = "Поставить этот кусок справа";
                chunk.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    var after = Copy(row.Right);
                    // Replaces the block's span on the right with the old chunk; Math.Min keeps
                    // the cut inside a right line that manual edits made shorter. Example: right
                    // text "abc" with RightStart 5 is cut at 3 and the chunk is appended.
                    after.Text = row.Right.Text[..Math.Min(block.RightStart, row.Right.Text.Length)] + line.Substring(block.LeftStart, block.LeftCount)
                                 + row.Right.Text[Math.Min(block.RightStart + block.RightCount, row.Right.Text.Length)..];
                    // The old segment highlights no longer match the text, so the line is drawn
                    // plain.
                    after.Segments = null;
                    Apply([new Change(row, Copy(row.Right), after)]);
                };
                text.Inlines.Add(chunk);
            }
            at = block.LeftStart + block.LeftCount;
        }
        if (at < line.Length) text.Inlines.Add(new Run(line[at..]));
        return text;
    }

    private void Paint(RowView view)
    {
        // When segments are known, changed ones are highlighted; otherwise the whole text is one
        // run. The row background follows the side's kind.
        var side = view.Row.Right;
        view.Right.Inlines.Clear();
        if (side.Segments is { } segments)
        {
            foreach (var segment in segments)
                view.Right.Inlines.Add(new Run(segment.Text) { Background = segment.Changed ? Brush("Diff.Added.Strong") : null });
        }
        else
        {
            view.Right.Inlines.Add(new Run(side.Text));
        }
        view.Back.Background = SideBrush(side.Kind);
        // The revert button hides when the right already equals the left in both text and kind,
        // since there is nothing to revert; Hidden keeps its column width.
        view.Revert.Visibility = side.Kind == view.Row.Left.Kind && side.Text == view.Row.Left.Text
            ? Visibility.Hidden : Visibility.Visible;
    }

    private Brush? SideBrush(DiffLineKind kind) => kind switch
    {
        DiffLineKind.Added => Brush("Diff.Added"),
        DiffLineKind.Removed => Brush("Diff.Removed"),
        DiffLineKind.Imaginary => Brush("Back.Input"),
        _ => null,
    };

    /// <summary>
    /// Looks the brush up in the window's resources; FindResource throws if the key is absent.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);

    // ---- manual edits ----

    private static DiffSide Copy(DiffSide side) => new() { Number = side.Number, Text = side.Text, Kind = side.Kind, Segments = side.Segments };

    // The right side as БЫЛО: a line added by the turn goes away, a removed one comes back.
    private static DiffSide RevertedSide(DiffRow row) => new()
    {
        Number = row.Right.Number,
        Text = row.Left.Text,
        Kind = row.Left.Kind == DiffLineKind.Imaginary ? DiffLineKind.Imaginary : DiffLineKind.Unchanged,
    };

    /// <summary>
    /// The right side exactly as the diff was built, before any manual edit; Reset uses it to drop
    /// all hand changes while keeping the turn's own.
    /// </summary>
    private static DiffSide OriginalSide(DiffRow row) => new()
    {
        Number = row.Right.Number,
        Text = row.OriginalText,
        Kind = row.OriginalKind,
        Segments = row.OriginalSegments,
    };

    /// <summary>
    /// Rows of text documents only; patch lines have no right side to edit.
    /// </summary>
    private IEnumerable<DiffRow> TextRows => _documents.Where(d => !d.Document.IsPatch).SelectMany(d => d.Document.Rows);

    private void Apply(List<Change> changes, bool record = true)
    {
        // Drops changes whose text and kind stay the same, so a click that changes nothing adds no
        // undo step; differences in segments alone are dropped too.
        changes = changes.Where(change => change.Before.Text != change.After.Text || change.Before.Kind != change.After.Kind).ToList();
        if (changes.Count == 0) return;
        foreach (var change in changes) SetRight(change.Row, change.After);
        // With record false, rows change but history is left alone.
        if (!record) return;
        _undo.Push(changes);
        // A new action makes the redo chain invalid.
        _redo.Clear();
    }

    private void SetRight(DiffRow row, DiffSide side)
    {
        // Stores its own copy, so the row shares no DiffSide object with undo entries or the
        // caller.
        row.Right = Copy(side);
        if (_views.TryGetValue(row, out var view)) Paint(view);
    }

    private void Undo()
    {
        if (!_undo.TryPop(out var changes)) return;
        // Undo restores each row's Before and moves the action onto redo; Redo mirrors this with
        // After.
        foreach (var change in changes) SetRight(change.Row, change.Before);
        _redo.Push(changes);
    }

    private void Redo()
    {
        if (!_redo.TryPop(out var changes)) return;
        foreach (var change in changes) SetRight(change.Row, change.After);
        _undo.Push(changes);
    }

    private void BeginEdit(RowView view)
    {
        // The box starts from the current right text, not from the drawn runs.
        view.Edit.Text = view.Row.Right.Text;
        view.Right.Visibility = Visibility.Collapsed;
        view.Edit.Visibility = Visibility.Visible;
        view.Edit.Focus();
    }

    private void CommitEdit(RowView view)
    {
        // Only an open edit commits; a later LostFocus on the hidden box does nothing.
        if (view.Edit.Visibility != Visibility.Visible) return;
        view.Edit.Visibility = Visibility.Collapsed;
        view.Right.Visibility = Visibility.Visible;
        var after = Copy(view.Row.Right);
        after.Text = view.Edit.Text;
        after.Segments = null;
        // A line typed where the turn left none becomes an added line.
        if (after.Kind == DiffLineKind.Imaginary && after.Text.Length > 0) after.Kind = DiffLineKind.Added;
        Apply([new Change(view.Row, Copy(view.Row.Right), after)]);
    }

    /// <summary>
    /// Reverts every text row in one undo step; Apply filters out rows that are already reverted.
    /// </summary>
    private void RevertAll_Click(object sender, RoutedEventArgs e) =>
        Apply(TextRows.Select(row => new Change(row, Copy(row.Right), RevertedSide(row))).ToList());

    private void Reset_Click(object sender, RoutedEventArgs e) =>
        Apply(TextRows.Select(row => new Change(row, Copy(row.Right), OriginalSide(row))).ToList());

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveAsync();

    // Only a whole file of a local session is written: the right half, line by line.
    private async Task SaveAsync()
    {
        // Ctrl+S calls this directly, so the button's enabled state is checked again here.
        if (!SaveButton.IsEnabled || _request.FileSaver is not { } save) return;
        // LoadAsync enables saving only when some content is a whole file, so First finds one.
        var (_, document) = _documents.First(d => d.Content.WholeFile);
        // Imaginary rows are placeholders for lines absent on this side and are not written.
        // Example: rows "a", imaginary, "b" with FinalNewline give "a\nb\n".
        var lines = document.Rows.Where(row => row.Right.Kind != DiffLineKind.Imaginary).Select(row => row.Right.Text);
        var text = string.Join("\n", lines) + (document.FinalNewline ? "\n" : "");
        try
        {
            await save(_request.SessionId, _request.Path, text, _closed.Token);
            ShowStatus("Ручные правки записаны в файл.", false);
        }
        catch (Exception error)
        {
            ShowStatus("Файл не записан: " + error.Message, true);
        }
    }

    // ---- outside programs ----

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The shell opens the path with its associated program; the button is disabled for
            // remote sessions.
            Process.Start(new ProcessStartInfo(_request.Path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            ShowStatus("Файл не открыт: " + error.Message, true);
        }
    }

    private void Araxis_Click(object sender, RoutedEventArgs e) => OpenAraxis();

    private void OpenAraxis()
    {
        try
        {
            // Errors such as a missing compare program show in the status bar.
            Araxis(_request.Path, _documents.Select(d => d.Content).ToList());
        }
        catch (Exception error)
        {
            ShowStatus(error.Message, true);
        }
    }

    /// <summary>Сравнение из ленты без окна: загрузить и открыть в Araxis Merge.</summary>
    public static async Task AraxisAsync(DiffRequest request)
    {
        // Used without a window, so errors go to the caller.
        var contents = request.Ready is { } ready ? [ready] : await DiffLoader.LoadAsync(request);
        Araxis(request.Path, contents);
    }

    // БЫЛО and СТАЛО go to two temporary files named after the file, and Araxis Merge's compare
    // program opens them.
    private static void Araxis(string path, IReadOnlyList<DiffContent> contents)
    {
        // The first non-patch content is compared; the message tells an empty list apart from one
        // holding only patches.
        var content = contents.FirstOrDefault(item => !item.IsPatch)
                      ?? throw new InvalidOperationException(contents.Count == 0 ? "Сравнивать нечего." : "У патча нет сторон «было» и «стало»: сравнить в Araxis нечего.");
        // Looks for the compare program under Program Files first, then under Program Files (x86).
        var compare = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(folder => System.IO.Path.Combine(Environment.GetFolderPath(folder), "Araxis", "Araxis Merge", "Compare.exe"))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("Araxis Merge не найден.");
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Orchestratus");
        // Both files are overwritten on each call, so comparing the same file name again reuses
        // them.
        Directory.CreateDirectory(folder);
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        var extension = System.IO.Path.GetExtension(path);
        var before = System.IO.Path.Combine(folder, name + ".было" + extension);
        var after = System.IO.Path.Combine(folder, name + ".стало" + extension);
        File.WriteAllText(before, content.Before);
        File.WriteAllText(after, content.After);
        // ArgumentList passes each path as its own argument, so spaces in paths need no quoting.
        Process.Start(new ProcessStartInfo(compare) { ArgumentList = { before, after }, UseShellExecute = false });
    }

    // ---- the map ----

    private void Mark(int index, string key) => _marks.Add(((index - 1) / (double)Math.Max(1, _rowCount), Brush(key)));

    /// <summary>
    /// Each tick sits at its fraction of the map height less its own 3 px, so the last row still
    /// fits. Example: place 0.5 on a 603 px map puts the tick at 300.
    /// </summary>
    private void PaintMap()
    {
        Map.Children.Clear();
        foreach (var (place, brush) in _marks)
        {
            var tick = new Rectangle { Width = Map.ActualWidth, Height = 3, Fill = brush };
            Canvas.SetTop(tick, place * Math.Max(0, Map.ActualHeight - 3));
            Map.Children.Add(tick);
        }
    }

    /// <summary>
    /// A new ActualHeight moves every tick, so they are redrawn.
    /// </summary>
    private void Map_SizeChanged(object sender, SizeChangedEventArgs e) => PaintMap();

    private void Map_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            // The middle button starts a drag only if capture succeeds; the left button jumps
            // once.
            _mapDrag = Map.CaptureMouse();
        }
        else if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        ScrollToMap(e.GetPosition(Map).Y);
        e.Handled = true;
    }

    private void Map_MouseMove(object sender, MouseEventArgs e)
    {
        if (_mapDrag) ScrollToMap(e.GetPosition(Map).Y);
    }

    private void Map_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || !_mapDrag) return;
        _mapDrag = false;
        Map.ReleaseMouseCapture();
    }

    private void ScrollToMap(double y)
    {
        StopScroll();
        // Stops easing first, then centres the clicked fraction of the content in the view.
        // Example: a click halfway down, with extent 10000 and viewport 800, scrolls to 4600.
        Viewer.ScrollToVerticalOffset(Math.Clamp(y / Math.Max(1, Map.ActualHeight), 0, 1) * Viewer.ExtentHeight - Viewer.ViewportHeight / 2);
    }

    // ---- keys, wheel and zoom ----

    /// <summary>Шрифт окна крупнее (+1) или мельче (−1) на десятую.</summary>
    public void Zoom(int step)
    {
        // Rounded to one decimal so repeated steps don't drift, and kept between 0.6 and 2.5.
        // Example: 1.0 and +1 gives 1.1; at 2.5 further steps stay at 2.5.
        _zoom = Math.Clamp(Math.Round(_zoom + step * 0.1, 1), 0.6, 2.5);
        FontZoom.Apply(Body, _zoom);
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Always handled, so the ScrollViewer's own wheel scroll doesn't run as well.
        e.Handled = true;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Zoom(e.Delta > 0 ? 1 : -1);
            return;
        }
        // The wheel moves a target; frames ease the view towards it.
        var from = double.IsNaN(_scrollTarget) ? Viewer.VerticalOffset : _scrollTarget;
        // Each wheel notch of 120 moves the target 60 px, clamped to the scrollable range;
        // starting from the previous target lets quick notches add up.
        _scrollTarget = Math.Clamp(from - e.Delta / 120d * 60, 0, Viewer.ScrollableHeight);
        if (_scrolling) return;
        _scrolling = true;
        // Only one frame handler is attached while easing runs.
        CompositionTarget.Rendering += ScrollFrame;
    }

    private void ScrollFrame(object? sender, EventArgs e)
    {
        // Each frame covers 35% of the remaining distance, and under half a pixel the view snaps
        // and stops. Example: 100 px away moves 35, then 22.75, and so on.
        var delta = _scrollTarget - Viewer.VerticalOffset;
        if (Math.Abs(delta) < 0.5)
        {
            Viewer.ScrollToVerticalOffset(_scrollTarget);
            StopScroll();
            return;
        }
        Viewer.ScrollToVerticalOffset(Viewer.VerticalOffset + delta * 0.35);
    }

    private void StopScroll()
    {
        // Clearing the target makes the next wheel notch start from the real offset.
        _scrollTarget = double.NaN;
        if (!_scrolling) return;
        _scrolling = false;
        CompositionTarget.Rendering -= ScrollFrame;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // A TextBox other than the title box is a row being edited.
        var editing = Keyboard.FocusedElement is TextBox box && box != TitleBox;
        var handled = true;
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            // Order matters: Enter while editing only moves focus, which commits the edit through
            // LostFocus; otherwise Enter opens the external compare.
            case Key.Enter when editing:
                Viewer.Focus();
                break;
            case Key.Enter:
                OpenAraxis();
                break;
            case Key.S when ctrl:
                // Focus leaves the edit first so its text is committed before the save reads the
                // rows.
                if (editing) Viewer.Focus();
                _ = SaveAsync();
                break;
            // Ctrl+Shift+Z has to come before plain Ctrl+Z, which would otherwise take it.
            case Key.Z when ctrl && shift:
            case Key.Y when ctrl:
                Redo();
                break;
            case Key.Z when ctrl:
                Undo();
                break;
            case Key.Up or Key.Down:
                StopScroll();
                Viewer.ScrollToVerticalOffset(Viewer.VerticalOffset + (e.Key == Key.Up ? -40 : 40));
                break;
            case Key.PageUp or Key.PageDown:
                StopScroll();
                Viewer.ScrollToVerticalOffset(Viewer.VerticalOffset + (e.Key == Key.PageUp ? -1 : 1) * Viewer.ViewportHeight);
                break;
            // While a row is being edited, Home and End stay in the box.
            case Key.Home or Key.End when !editing:
                StopScroll();
                Viewer.ScrollToVerticalOffset(e.Key == Key.Home ? 0 : Viewer.ScrollableHeight);
                break;
            default:
                handled = false;
                break;
        }
        // Keys not handled here go on to the focused control.
        if (handled) e.Handled = true;
    }
}
