using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Orchestratus.Core;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

/// <summary>
/// Подсказка со сводкой чтений и кликабельной строкой на файл. Всплывает по наведению на свёрнутую
/// строку (<see cref="Place"/> ставит Popup под ней). Пока курсор внутри подсказки или открыто её меню,
/// она живёт — иначе скрывается с короткой задержкой. Логики чтения в ней нет: готовые
/// <see cref="ReadCall"/> отдаются снаружи.
/// </summary>
public partial class ReadTip : UserControl
{
    /// <summary>
    /// Filled only through Open, always with fresh copies from WithPathTails; cleared by Close so a
    /// hidden tip holds no rows.
    /// </summary>
    private readonly ObservableCollection<ReadCall> _calls = new();
    private readonly DispatcherTimer _close;

    /// <summary>Свёрнутая строка, под которой стоит подсказка; null — указатель с неё ушёл.</summary>
    private FrameworkElement? _anchor;

    /// <summary>Открыто меню строки: оно поверх подсказки, пока оно открыто, курсор на неё не указывает.</summary>
    private bool _menu;

    public ReadTip()
    {
        InitializeComponent();
        Calls.ItemsSource = _calls;
        // Ширина подсказки известна только после укладки — пока она привязана к строке, переставляем её.
        Body.SizeChanged += (_, _) =>
        {
            // Re-placed only while the anchor is set; once the pointer has left the row, later
            // size changes do not move the tip.
            if (_anchor is { } anchor)
                Place(anchor);
        };
        _close = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _close.Tick += (_, _) =>
        {
            _close.Stop();
            // All three must hold: Open re-sets the anchor, an open menu sets _menu, and the
            // pointer may be back inside the body. Any one of them keeps the tip open.
            if (_anchor is null && !_menu && !Body.IsMouseOver)
                Tip.IsOpen = false;
        };
    }

    /// <summary>Показывает подсказку, наполняет её и ставит вплотную под <paramref name="anchor"/>.</summary>
    public void Open(FrameworkElement anchor, IReadOnlyList<ReadCall> calls)
    {
        _close.Stop();
        _anchor = anchor;
        _calls.Clear();
        foreach (var call in WithPathTails(calls))
            _calls.Add(call);
        // Координаты задаёт Place — в экранных единицах.
        Tip.Placement = PlacementMode.Absolute;
        Tip.IsOpen = true;
        // Measures the body now, so Place already knows its width and can keep it off the right
        // edge on the first showing.
        Body.UpdateLayout();
        Place(anchor);
    }

    /// <summary>
    /// Добавляет к подписям строк хвост пути каталожкой-другой, где одного имени файла не хватает. Одинаковые
    /// имена из разных папок — частая вещь, и «README.md, README.md, README.md» ни о чём не говорит. Папок
    /// берём ровно столько, сколько нужно, чтобы отличить от остальных в этом списке. Исходные
    /// <see cref="ReadCall"/> не меняются — подсказка получает копии.
    /// </summary>
    private static List<ReadCall> WithPathTails(IReadOnlyList<ReadCall> calls)
    {
        var all = calls.SelectMany(call => call.Rows).Select(row => row.Path).ToList();
        // No rows at all: the calls go back unchanged in a new list.
        if (all.Count == 0)
            return calls.ToList();
        var tails = PathTails(all);
        var widened = new List<ReadCall>(calls.Count);
        var i = 0;
        foreach (var call in calls)
        {
            var rows = new List<ReadRow>(call.Rows.Count);
            foreach (var row in call.Rows)
            {
                // Relies on the order: `all` was built by SelectMany in this same call-then-row
                // order, so tails[i] belongs to this row.
                var tail = tails[i++];
                rows.Add(tail.Length == 0 ? row : row with { Label = tail + row.Label });
            }
            widened.Add(new ReadCall { Files = call.Files, Rows = rows, Failed = call.Failed });
        }
        return widened;
    }

    /// <summary>
    /// По хвосту для каждого пути: папки добавляются, только если имя файла совпадает с другим путём
    /// в списке, и ровно столько, сколько нужно, чтобы хвосты различались. Без совпадений хвост пуст.
    /// </summary>
    private static string[] PathTails(IReadOnlyList<string> paths)
    {
        var tails = new string[paths.Count];
        for (var i = 0; i < paths.Count; i++)
            tails[i] = "";

        for (var i = 0; i < paths.Count; i++)
        {
            var name = FileName(paths[i]);
            var rivals = new List<int>();
            for (var other = 0; other < paths.Count; other++)
                if (other != i && string.Equals(FileName(paths[other]), name, StringComparison.OrdinalIgnoreCase))
                    rivals.Add(other);
            if (rivals.Count == 0)
                continue;

            var folders = Folders(paths[i]);
            for (var depth = 1; depth <= folders.Length; depth++)
            {
                // Example: "a\docs\README.md" against "b\docs\README.md". Depth 1 gives "docs" for
                // both, and depth 2 gives "a\docs", which the rival lacks, so the tail is
                // "a\docs\".
                var tail = string.Join("\\", folders.Skip(folders.Length - depth));
                if (!rivals.Any(other => string.Equals(TailOf(paths[other], depth), tail, StringComparison.OrdinalIgnoreCase)))
                {
                    // If even the full folder chain matches a rival, as with the same path twice,
                    // the loop ends without a break and the tail stays empty.
                    tails[i] = tail + "\\";
                    break;
                }
            }
        }
        return tails;
    }

    /// <summary>
    /// Blank paths all share the name "", so they count as rivals of one another. They have no
    /// folders, so they still get no tail.
    /// </summary>
    private static string FileName(string? path) => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileName(path);

    private static string TailOf(string? path, int depth)
    {
        var folders = Folders(path);
        // A rival with fewer folders than depth yields its whole chain, which can match only an
        // identical chain.
        return folders.Length == 0 ? "" : string.Join("\\", folders.Skip(Math.Max(0, folders.Length - depth)));
    }

    private static string[] Folders(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return [];
        var parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // The last part is the file name; a single part means there are no folders.
        return parts.Length > 1 ? parts[..^1] : [];
    }

    /// <summary>
    /// Под свёрнутой строкой, левым краем по её левому краю. <c>PointToScreen</c> даёт пиксели устройства,
    /// а смещения Popup — в device-independent единицах, поэтому координаты делятся на масштаб экрана.
    /// Если правый край выходит за рабочую область, подсказка сдвигается влево.
    /// </summary>
    private void Place(FrameworkElement anchor)
    {
        // Identity when the anchor has no presentation source, so coordinates are used undivided.
        var dpi = PresentationSource.FromVisual(anchor)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var location = anchor.PointToScreen(new Point(0, anchor.ActualHeight + 2));
        // Example: at 150% scaling M11 is 1.5, so device pixel 1200 becomes offset 800.
        var x = dpi.M11 > 0 ? location.X / dpi.M11 : location.X;
        var y = dpi.M22 > 0 ? location.Y / dpi.M22 : location.Y;
        var work = SystemParameters.WorkArea;
        // Example: work area right 1920, width 300, x 1800, so x becomes 1612. A zero width (not
        // yet measured) skips the shift.
        if (Body.ActualWidth > 0 && x + Body.ActualWidth > work.Right)
            x = Math.Max(work.Left, work.Right - Body.ActualWidth - 8);
        Tip.HorizontalOffset = x;
        Tip.VerticalOffset = y;
    }

    /// <summary>Указатель ушёл со свёрнутой строки — подсказка скроется, если он не зайдёт в неё (<see cref="Body_MouseEnter"/>).</summary>
    public void AnchorLeft()
    {
        _anchor = null;
        if (Tip.IsOpen)
            _close.Start();
    }

    /// <summary>Закрывает подсказку сразу и очищает её список.</summary>
    public void Close()
    {
        _close.Stop();
        _anchor = null;
        _menu = false;
        Tip.IsOpen = false;
        _calls.Clear();
    }

    private void Body_MouseEnter(object sender, MouseEventArgs e) => _close.Stop();

    private void Body_MouseLeave(object sender, MouseEventArgs e) => _close.Start();

    private void FileMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        // Set first, so a pending tick cannot close the tip under the opening menu.
        _menu = true;
        _close.Stop();
        if (sender is not FrameworkElement { ContextMenu: { } menu } element)
            return;
        // Пункт «вики» — только для путей, у которых есть вики-ссылка.
        if (menu.Items.OfType<MenuItem>().FirstOrDefault(item => item.Tag is "wiki") is { } wiki)
            wiki.Visibility = WikiLink.For((element.DataContext as ReadRow)?.Path ?? "") is null
                ? Visibility.Collapsed
                : Visibility.Visible;
    }

    private void FileMenu_Closed(object sender, RoutedEventArgs e)
    {
        _menu = false;
        // While the pointer is still on the row, the tip stays; AnchorLeft starts the timer later.
        if (_anchor is null)
            _close.Start();
    }

    /// <summary>Открыть файл в редакторе — обрабатывает окно снаружи.</summary>
    public Action<string>? EditorRequested { get; set; }

    private void File_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReadRow row })
            return;
        // Handled even for an empty path, so the click does not bubble further up.
        e.Handled = true;
        if (row.Path.Length == 0)
            return;
        // Closing first hides the tip before the wiki or editor takes focus.
        Close();
        // The editor is asked only when WikiLink.Open reports false.
        if (!WikiLink.Open(row.Path))
            EditorRequested?.Invoke(row.Path);
    }

    private void FileEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReadRow row } || row.Path.Length == 0)
            return;
        // Without a handler the tip stays open and nothing happens.
        if (EditorRequested is null)
            return;
        Close();
        EditorRequested(row.Path);
    }

    private void FileOpenSystem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReadRow row })
            return;
        OpenPath(row.Path);
        Close();
    }

    private void FileWiki_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReadRow row } || row.Path.Length == 0)
            return;
        WikiLink.Open(row.Path);
        Close();
    }

    private void FileCopyName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReadRow row } || row.Path.Length == 0)
            return;
        // Copying leaves the tip open.
        Clipboard.SetText(row.Path);
    }

    /// <summary>Открывает файл программой, связанной с ним в системе.</summary>
    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // UseShellExecute is needed here: without it the path would be started as an
            // executable rather than through its file association.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
