/*
 * Implements search over the "Поток" tab. It finds case-insensitive matches of the search box text
 * in each block's text, or in each part of a multi-part block. It steps through them in a loop,
 * scrolls to and selects the current match, and paints marks inside rendered blocks and as a
 * height map beside the scroll bar. The shared state is _hits and _hitIndex: Search rebuilds or
 * advances them, while UpdateSearchCounter, PaintMarks and PaintSearchMap only read them.
 * OpenSearch and CloseSearch show or hide the bar and reset that state, bracketing the layout
 * change with BottomGap and KeepBottom. A few small helpers also sit here: scroll bar thumb
 * visibility, hint and loading display, and visual-tree lookups.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

// Панель потока: вкладка "Поток" + вкладки открытых файлов.
public partial class StreamPanel : UserControl
{
    // Ручка полосы прокрутки потока: скрыта или видна по _scrollBarHidden
    private void ApplyScrollBar()
    {
        // When _viewer is not set yet, the ScrollViewer is looked up in StreamList's visual tree
        // instead.
        var viewer = _viewer ?? FindChild<ScrollViewer>(StreamList);

        // The scroll bar and its track are template parts, so if a template is not applied yet or
        // lacks the named part, the method quietly does nothing.
        if (viewer?.Template?.FindName("PART_VerticalScrollBar", viewer) is not ScrollBar bar)
            return;

        if (bar.Template?.FindName("PART_Track", bar) is not Track track || track.Thumb is not { } thumb)
            return;

        // Hidden, unlike Collapsed, keeps the thumb's layout space, so the track does not reflow
        // when the thumb disappears.
        thumb.Visibility = _scrollBarHidden ? Visibility.Hidden : Visibility.Visible;
    }

    // Подготовка блока к показу в потоке: уровень и метки
    private StreamBlock Prepare(StreamBlock block)
    {
        // The same instance is returned so the call can wrap a block inline where it is added.
        ApplyLevel(block);
        PaintMarks(block);
        return block;
    }

    // Вывод сообщения консоли (не блока); пустой текст — скрыть
    private void ShowHint(string text)
    {
        HintText.Text = text;
        // Whitespace-only text counts as empty and hides the hint.
        HintText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Пока идет загрузка сессии, поток заменен индикатором — подсказка виднелась бы поверх него
    private void ShowLoading(bool loading)
    {
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // Only the showing path touches the hint; when loading ends its visibility is left as it
        // was.
        if (loading)
            HintText.Visibility = Visibility.Collapsed;
    }

    #region Поиск по вкладке "Поток"

    // Открытие полосы поиска; только на вкладке "Поток" и при непустой сессии
    public bool OpenSearch()
    {
        if (!_streamTab)
            return false;

        if (_all.Count == 0)
            return false; // в сессии ничего нет — зажигать пустую полосу незачем

        // The gap is taken before the bar appears, so KeepBottom can restore the stream's position
        // after the layout grows.
        var bottom = BottomGap();

        SearchBar.Visibility = Visibility.Visible;
        ShowScreenButton(false);
        SearchBox.Focus();
        SearchBox.SelectAll(); // текст остается в поле — новый набор заменяет его, Enter ищет сразу по нему

        // With an empty field the counter is cleared without searching; otherwise a full rebuild
        // runs and, since move defaults to true, jumps to the first match.
        if (SearchBox.Text.Length == 0)
        {
            _hits.Clear();
            _hitIndex = -1;
            UpdateSearchCounter(); // пустая строка — пустой счетчик
        }
        else
            Search(forward: true, restart: true);

        PaintMarks(); // метки совпадений потока — сразу с полосой поиска
        KeepBottom(bottom);

        return true;
    }

    private void SearchClose_Click(object sender, RoutedEventArgs e) => CloseSearch(true);

    private void SearchNext_Click(object sender, RoutedEventArgs e) => Search(forward: true, restart: false);

    private void SearchPrev_Click(object sender, RoutedEventArgs e) => Search(forward: false, restart: false);

    // Закрытие полосы: совпадения сбрасываются, метки снимаются; фокус по желанию отдается потоку
    /// <summary>Esc окна: закрыть поиск по потоку и по файлам вкладок.</summary>
    public void CloseSearch()
    {
        // File-tab search is forgotten on every call, while the stream bar is closed only if it is
        // open.
        ForgetFileSearch();
        if (IsSearchOpen) CloseSearch(true);
    }

    private void CloseSearch(bool focusStream)
    {
        var bottom = BottomGap();

        SearchBar.Visibility = Visibility.Collapsed;
        // The screen button comes back only if the pointer is over the frame right now; otherwise
        // hover shows it later.
        ShowScreenButton(Frame.IsMouseOver); // кнопка снова по наведению
        _hits.Clear();
        _hitIndex = -1;
        // With _hits empty, this repaint drops search marks and the map, but pin marks are painted
        // again.
        PaintMarks(); // без полосы — без меток совпадений

        if (focusStream)
            StreamList.Focus();

        KeepBottom(bottom);
    }

    /// <summary>
    /// Every edit rebuilds the match list and moves to the first match.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Search(forward: true, restart: true);

    // Подсказка видна лишь на пустом поле без фокуса
    private void SearchBox_FocusChanged(object sender, KeyboardFocusChangedEventArgs e) => UpdateSearchHint();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape закрывает полосу
            case Key.Escape:
                // Handling in the preview stage keeps the key from reaching the TextBox and outer
                // handlers, such as the window's own Esc.
                e.Handled = true;
                CloseSearch(true);
                break;

            // Enter — следующее совпадение, Shift+Enter — предыдущее
            case Key.Enter:
                e.Handled = true;
                Search(forward: !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), restart: false);
                break;
        }
    }

    // restart — собрать совпадения заново по тексту поля; иначе — шаг к следующему/предыдущему по кругу.
    // move — показать текущее совпадение; без него после пересборки сохраняется прежний номер
    private void Search(bool forward, bool restart, bool move = true)
    {
        var query = SearchBox.Text;

        // Each search resumes after the end of the previous match, so matches never overlap: "aa"
        // in "aaaa" gives starts 0 and 2. Each match is stored under the key of the block or part
        // it came from.
        void Collect(string key, string? text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            for (var at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                 at >= 0;
                 at = text.IndexOf(query, at + query.Length, StringComparison.OrdinalIgnoreCase))
                _hits.Add(new SearchHit(key, at, query.Length));
        }

        if (query.Length == 0)
        {
            _hits.Clear();
            _hitIndex = -1;
            UpdateSearchCounter();
            return;
        }

        if (restart)
        {
            // The old number is kept for move = false and clamped to the new count: 7 with 5
            // matches becomes 4, and -1 becomes 0.
            var previous = _hitIndex;
            _hits.Clear();

            // Match order follows block order, then part order, then position in the text;
            // stepping and the "n/m" counter rely on this.
            foreach (var block in _blocks)
            {
                if (block.IsParts)
                {
                    foreach (var part in block.Parts)
                        Collect(part.Key, part.Text);
                }
                else
                    Collect(block.Key, block.Message?.Text);
            }

            if (_hits.Count == 0)
                _hitIndex = -1;
            else
                _hitIndex = move ? 0 : Math.Clamp(previous, 0, _hits.Count - 1);
        }
        else if (_hits.Count > 0)
        {
            var step = forward ? 1 : -1;
            // The double modulo wraps in both directions: with 5 matches, stepping back from 0
            // gives ((0-1)%5+5)%5 = 4, and stepping forward from -1 gives 0.
            _hitIndex = ((_hitIndex + step) % _hits.Count + _hits.Count) % _hits.Count;
        }

        if (move && _hitIndex >= 0)
            ShowHit(_hits[_hitIndex]);

        UpdateSearchCounter();
        PaintMarks();
    }

    // Прокрутка к блоку совпадения и выделение найденного текста в нем
    private void ShowHit(SearchHit hit)
    {
        // The match key is tried first as a block key, then as the key of one of a block's parts.
        var block = _blocks.FirstOrDefault(item => string.Equals(item.Key, hit.Key, StringComparison.Ordinal))
                    ?? _blocks.FirstOrDefault(item => item.Parts.Any(part => string.Equals(part.Key, hit.Key, StringComparison.Ordinal)));
        if (block == null)
            return;

        StreamList.ScrollIntoView(block);
        // Forcing layout builds the container of the block just scrolled to, so BoxOf can find its
        // TextBox.
        StreamList.UpdateLayout();

        var box = BoxOf(block, hit.Key);
        if (box == null || box.Text.Length == 0)
            return;

        // The box text may have changed since matches were collected, so the range is clamped:
        // with text length 10, start 8 and length 5, the length is cut to 2.
        var start = Math.Clamp(hit.Start, 0, box.Text.Length - 1);
        var length = Math.Clamp(hit.Length, 0, box.Text.Length - start);
        if (length <= 0)
            return;

        SelectText(box, start, length);
        ScrollSelectionIntoView(box, start);
    }

    private void UpdateSearchCounter()
    {
        var hasQuery = SearchBox.Text.Length > 0;
        // The counter is 1-based, for example "3/12"; when a query matches nothing it shows "нет".
        SearchCounter.Text = !hasQuery ? "" : _hits.Count == 0 ? "нет" : $"{_hitIndex + 1}/{_hits.Count}";
        UpdateSearchHint();
    }

    private void UpdateSearchHint()
    {
        var show = SearchBox.Text.Length == 0 && !SearchBox.IsKeyboardFocusWithin;
        SearchHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // Метки совпадений и закреплений на всех отрисованных блоках, плюс карта совпадений у полосы прокрутки
    private void PaintMarks()
    {
        PaintSearchMap();

        if (_items == null)
            return;

        foreach (var child in _items.Children)
        {
            if (child is FrameworkElement container && container.DataContext is StreamBlock block)
                PaintBlock(container, block);
        }
    }

    // Положения совпадений по высоте потока; неотрисованные блоки считаются средней высоты
    private void PaintSearchMap()
    {
        // The scroll bar for the map is resolved once and then reused.
        FindMarks.Bar ??= FindMap.BarOf(_viewer);

        // The map is cleared whenever the bar is hidden or there is nothing to place.
        if (SearchBar.Visibility != Visibility.Visible || _hits.Count == 0 || _blocks.Count == 0)
        {
            FindMarks.Positions = null;
            FindMarks.Current = double.NaN;
            return;
        }

        var heights = new double[_blocks.Count];
        var measuredTotal = 0d;
        var measured = 0;

        for (var i = 0; i < heights.Length; i++)
        {
            // Only realized containers with a height are measured; virtualized blocks have no
            // container and get the average below.
            if (StreamList.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container && container.ActualHeight > 0)
            {
                heights[i] = container.ActualHeight;
                measuredTotal += container.ActualHeight;
                measured++;
            }
        }

        if (measured == 0)
        {
            FindMarks.Positions = null;
            FindMarks.Current = double.NaN;
            return;
        }

        // Example: measured heights 20, 40 and 60 give an average of 40 for every unmeasured
        // block.
        var average = measuredTotal / measured;
        var total = 0d;
        var tops = new double[heights.Length];

        for (var i = 0; i < heights.Length; i++)
        {
            if (heights[i] <= 0)
                heights[i] = average;
            tops[i] = total;
            total += heights[i];
        }

        var order = BlockOrder();
        var positions = new List<double>(_hits.Count);
        var current = double.NaN;

        for (var i = 0; i < _hits.Count; i++)
        {
            if (!order.TryGetValue(_hits[i].Key, out var index))
                continue;

            // A position is the block's top as a fraction of the whole height, in the range 0 to
            // under 1. Example: tops 0, 20 and 60 with a total of 120 put block 2 at 0.5. A match
            // in a part takes its parent block's top.
            var position = tops[index] / total;
            positions.Add(position);
            // Current stays NaN when _hitIndex is -1 or the current match's key was not found in
            // the order map.
            if (i == _hitIndex)
                current = position;
        }

        FindMarks.Positions = positions;
        FindMarks.Current = current;
    }

    // Номер блока по ключу блока или его части
    private Dictionary<string, int> BlockOrder()
    {
        // Part keys map to their parent block's index; a duplicate key keeps the last index
        // written.
        var order = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var i = 0; i < _blocks.Count; i++)
        {
            var block = _blocks[i];
            order[block.Key] = i;

            if (block.IsParts)
            {
                foreach (var part in block.Parts)
                    order[part.Key] = i;
            }
        }

        return order;
    }

    private void PaintBlock(FrameworkElement container, StreamBlock block)
    {
        if (block.IsParts)
        {
            PaintParts(container, block);
            return;
        }

        // The "Marks" canvas and the first TextBox in depth-first order must both exist in the
        // container, or the block is skipped.
        var canvas = FindNamed<Canvas>(container, "Marks");
        var box = FindChild<TextBox>(container);
        if (canvas == null || box == null)
            return;

        var marks = new List<TextMark>();

        // A single-part block carries its own pin, while parts look up their pins in _pins by key.
        var pin = block.Pin;
        if (pin != null && pin.HasText)
            marks.Add(new TextMark(pin.Start, pin.Length, MarkKind.Pinned, pin.Key));

        if (SearchBar.Visibility == Visibility.Visible && SearchBox.Text.Length > 0)
        {
            for (var i = 0; i < _hits.Count; i++)
            {
                var hit = _hits[i];
                if (string.Equals(hit.Key, block.Key, StringComparison.Ordinal))
                    marks.Add(new TextMark(hit.Start, hit.Length, i == _hitIndex ? MarkKind.SearchCurrent : MarkKind.Search, ""));
            }
        }

        TextMarks.Paint(box, canvas, marks, BrushOfKind, UnpinFromSelection);
    }

    private void PaintParts(FrameworkElement container, StreamBlock block)
    {
        var partsItems = FindNamed<ItemsControl>(container, "PartsItems");
        if (partsItems == null)
            return;

        var searching = SearchBar.Visibility == Visibility.Visible && SearchBox.Text.Length > 0;

        for (var i = 0; i < block.Parts.Count; i++)
        {
            // Part containers that have not been generated have no visuals to paint and are
            // skipped.
            var partContainer = partsItems.ItemContainerGenerator.ContainerFromIndex(i);
            if (partContainer == null)
                continue;

            var canvas = FindNamed<Canvas>(partContainer, "PartMarks");
            var box = FindChild<TextBox>(partContainer);
            if (canvas == null || box == null)
                continue;

            var key = block.Parts[i].Key;
            var marks = new List<TextMark>();

            var pin = _pins.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
            if (pin != null && pin.HasText)
                marks.Add(new TextMark(pin.Start, pin.Length, MarkKind.Pinned, pin.Key));

            if (searching)
            {
                for (var h = 0; h < _hits.Count; h++)
                {
                    var hit = _hits[h];
                    if (string.Equals(hit.Key, key, StringComparison.Ordinal))
                        marks.Add(new TextMark(hit.Start, hit.Length, h == _hitIndex ? MarkKind.SearchCurrent : MarkKind.Search, ""));
                }
            }

            TextMarks.Paint(box, canvas, marks, BrushOfKind, UnpinFromSelection);
        }
    }

    private Brush BrushOfKind(MarkKind kind)
    {
        var key = kind switch
        {
            MarkKind.SearchCurrent => "FindMarkCurrent",
            MarkKind.Pinned => "PinnedMark",
            _ => "FindMark",
        };
        // FindResource searches up the element tree and application resources and throws if the
        // key is not found.
        return (Brush)FindResource(key);
    }

    private void UnpinFromSelection(TextMark mark)
    {
        // Only pinned marks that carry a key lead to Unpin.
        if (mark.Kind == MarkKind.Pinned && mark.Tag.Length > 0)
            Unpin(mark.Tag);
    }

    /// <summary>
    /// This is a depth-first pre-order walk that returns the first element of type T with the given
    /// Name, or null.
    /// </summary>
    private static T? FindNamed<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element && element.Name == name)
                return element;

            var found = FindNamed<T>(child, name);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Returns the first descendant of type T in depth-first order, so with several TextBoxes the
    /// earliest one in the tree wins.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element)
                return element;

            var found = FindChild<T>(child);
            if (found != null)
                return found;
        }

        return null;
    }

    #endregion
}
