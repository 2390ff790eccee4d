/*
 * Edits one session file through delegates set by the owner: LoadAsync reads it with Loader and
 * SaveAsync writes it with Saver. The text last loaded or saved is the baseline that sets IsDirty
 * and raises DirtyChanged. Markdown files get a colorizer on the editor's text view. A search bar
 * finds every case-insensitive match, moves between matches and marks them in the text and on a
 * map beside the scrollbar.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Orchestratus.Core.Diff;
using Orchestratus.Services;

namespace Orchestratus.Views;

/// <summary>
/// Файл сессии во вкладке ленты: читается и пишется через мост сессии, Ctrl+S сохраняет,
/// markdown раскрашивается.
/// </summary>
public partial class FileEditor : UserControl
{
    /// <summary>
    /// Only this many matches are highlighted in the text; the map still gets all of them.
    /// </summary>
    private const int MarkLimit = 400;

    private readonly string _sessionId;
    private readonly string _path;
    /// <summary>
    /// Cancels a pending load only; Close triggers it.
    /// </summary>
    private readonly CancellationTokenSource _close = new();
    private readonly MarkdownColorizer? _colorizer;
    /// <summary>
    /// Start offsets of every match, in ascending order.
    /// </summary>
    private readonly List<int> _positions = new();
    /// <summary>
    /// -1 means there is no current match.
    /// </summary>
    private int _positionIndex = -1;
    /// <summary>
    /// Text as last loaded or saved; the editor is dirty when its text differs from this.
    /// </summary>
    private string _saved = "";
    /// <summary>
    /// Set while LoadAsync replaces the text, so the replacement isn't taken as a user edit.
    /// </summary>
    private bool _loading;

    public FileEditor(string sessionId, string path)
    {
        InitializeComponent();
        _sessionId = sessionId;
        _path = path;
        Editor.WordWrap = true;
        if (path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            _colorizer = new MarkdownColorizer(this);
            Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
        }
        Editor.TextChanged += Editor_TextChanged;
        Editor.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => PaintSearchMarks()));
        // Brushes are read from the resources again whenever the editor is shown in a window.
        Loaded += (_, _) =>
        {
            _colorizer?.Refresh();
            Editor.TextArea.TextView.Redraw();
        };
    }

    public Func<string, string, CancellationToken, Task<SessionFile?>>? Loader { get; init; }

    public Func<string, string, string, CancellationToken, Task>? Saver { get; init; }

    public event EventHandler? DirtyChanged;

    public bool IsDirty { get; private set; }

    public bool IsContentLoaded { get; private set; }

    public bool WordWrap
    {
        get => Editor.WordWrap;
        set => Editor.WordWrap = value;
    }

    public bool IsSearchOpen => SearchBar.Visibility == Visibility.Visible;

    public async Task LoadAsync()
    {
        if (Loader == null)
        {
            ShowStatus("Нет связи с мостом: файл не прочитать.", true);
            return;
        }
        ShowStatus("Читаю файл…", false);
        try
        {
            var file = await Loader(_sessionId, _path, _close.Token);
            _loading = true;
            // A null file, or one that doesn't exist yet, opens as empty text.
            Editor.Text = file?.Text ?? "";
            _loading = false;
            _saved = Editor.Text;
            IsContentLoaded = true;
            SetDirty(false);
            ShowStatus(file is { Exists: true } ? "" : "Файла пока нет: он появится при сохранении.", false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            ShowStatus("Файл не прочитан: " + error.Message, true);
        }
    }

    public async Task SaveAsync()
    {
        // Before the content arrived there is nothing of the user's to write over the file.
        if (!IsContentLoaded) return;
        if (Saver == null)
        {
            ShowStatus("Нет связи с мостом: файл не записать.", true);
            return;
        }
        var text = Editor.Text;
        try
        {
            // Not cancelled by Close: a save asked for before a session switch still finishes.
            await Saver(_sessionId, _path, text, CancellationToken.None);
            _saved = text;
            // Compared again, since typing during the await leaves the editor still dirty.
            SetDirty(Editor.Text != _saved);
            ShowStatus("Записано: " + Path.GetFileName(_path), false);
        }
        catch (Exception error)
        {
            ShowStatus("Файл не записан: " + error.Message, true);
        }
    }

    public void FocusEditor() => Editor.Focus();

    public void Close() => _close.Cancel();

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The fence cache is rebuilt only when the line count changes; typing a fence on an
        // existing line needs this.
        _colorizer?.Invalidate();
        if (_loading) return;
        SetDirty(Editor.Text != _saved);
        // An open search rescans without moving the selection, keeping the current index within
        // range.
        if (IsSearchOpen) Search(true, true, false);
    }

    private void SetDirty(bool dirty)
    {
        // The event is raised only on an actual change.
        if (IsDirty == dirty) return;
        IsDirty = dirty;
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStatus(string text, bool error)
    {
        Status.Text = text;
        Status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Bad" : "TextMuted");
    }

    private void FileEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl counts, so Ctrl+Shift+S is not caught here.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            _ = SaveAsync();
        }
    }

    // ---------- Поиск ----------

    /// <summary>false — искать нечего: файл пуст.</summary>
    public bool OpenSearch()
    {
        if (Editor.Text.Length == 0) return false;
        SearchBar.Visibility = Visibility.Visible;
        SearchBox.Focus();
        SearchBox.SelectAll();
        Search(true, true, true);
        return true;
    }

    public void CloseSearch()
    {
        if (!IsSearchOpen) return;
        SearchBar.Visibility = Visibility.Collapsed;
        _positions.Clear();
        _positionIndex = -1;
        PaintSearchMarks();
    }

    private void SearchClose_Click(object sender, RoutedEventArgs e)
    {
        CloseSearch();
        FocusEditor();
    }

    private void SearchNext_Click(object sender, RoutedEventArgs e) => Search(true, false, true);

    private void SearchPrev_Click(object sender, RoutedEventArgs e) => Search(false, false, true);

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Search(true, true, true);

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseSearch();
            FocusEditor();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Search(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), false, true);
        }
    }

    private void Search(bool forward, bool restart, bool move)
    {
        var query = SearchBox.Text;
        if (restart)
        {
            _positions.Clear();
            // Scanning resumes after each match, so matches never overlap. Example: "aa" in "aaaa"
            // gives 0 and 2.
            for (int index = query.Length == 0 ? -1 : Editor.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
                 index >= 0;
                 index = Editor.Text.IndexOf(query, index + query.Length, StringComparison.CurrentCultureIgnoreCase))
                _positions.Add(index);
            // The current match is the first at or after the caret.
            var at = _positions.FindIndex(position => position >= Editor.CaretIndex);
            // When moving, the current match is the first at or after the caret, or the first
            // match when none follow (FindIndex gives -1); when not moving, the old index is kept
            // within range.
            _positionIndex = _positions.Count == 0 ? -1 : move ? Math.Max(0, at) : Math.Clamp(_positionIndex, 0, _positions.Count - 1);
        }
        else if (_positions.Count > 0)
        {
            // Steps with wraparound. Example: with 3 matches, going back from index 0 gives (0 − 1
            // + 3) % 3 = 2.
            _positionIndex = (_positionIndex + (forward ? 1 : -1) + _positions.Count) % _positions.Count;
        }
        if (move && _positionIndex >= 0)
        {
            Editor.Select(_positions[_positionIndex], query.Length);
            Editor.ScrollToLine(Editor.GetLineIndexFromCharacterIndex(_positions[_positionIndex]));
        }
        // An empty query shows nothing, no matches shows "нет", and otherwise a 1-based place such
        // as 2/5.
        SearchCounter.Text = query.Length == 0 ? "" : _positions.Count == 0 ? "нет" : $"{_positionIndex + 1}/{_positions.Count}";
        PaintSearchMarks();
    }

    private void PaintSearchMarks()
    {
        var marks = new List<TextMark>();
        var length = SearchBox.Text.Length;
        if (IsSearchOpen && length > 0)
            for (var i = 0; i < _positions.Count && i < MarkLimit; i++)
                marks.Add(new TextMark(_positions[i], length, i == _positionIndex ? MarkKind.SearchCurrent : MarkKind.Search));
        TextMarks.Paint(Editor, Marks, marks,
            kind => (Brush)FindResource(kind == MarkKind.SearchCurrent ? "FindMarkCurrent" : "FindMark"));

        // The map places each match by its line among all the lines.
        FindMarks.Bar ??= FindMap.BarOf(Editor.Template?.FindName("PART_ContentHost", Editor) as ScrollViewer);
        var lines = Math.Max(1, Editor.LineCount);
        FindMarks.Positions = marks.Count == 0 ? null : _positions.Select(position => (double)Editor.GetLineIndexFromCharacterIndex(position) / lines).ToList();
        FindMarks.Current = marks.Count == 0 || _positionIndex < 0 ? double.NaN : (double)Editor.GetLineIndexFromCharacterIndex(_positions[_positionIndex]) / lines;
    }
}
