/*
 * Shows a read-only reference of keyboard and mouse shortcuts. The constructor fills SectionsPanel
 * from the static Sections table: one title per section and one two-column row per shortcut, in
 * table order. Wheel input over the window is taken over. The wheel handler only moves a target
 * offset and starts a per-frame callback on CompositionTarget.Rendering. That callback eases Body
 * toward the target and unsubscribes once it arrives, and closing the window also unsubscribes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace Orchestratus.Views;

// Все горячие клавиши одним окном.

public partial class HotkeysWindow : Window
{
    // Колесо ставит цель, кадры плавно едут к ней.
    private double _scrollTarget;
    /// <summary>
    /// True while ScrollFrame is subscribed to the rendering event; it prevents double subscription
    /// and double removal.
    /// </summary>
    private bool _scrollRunning;
    /// <summary>
    /// Time of the last animation frame, which the wheel handler uses to tell a live animation from
    /// a stale one.
    /// </summary>
    private DateTime _lastScrollFrame;
    /// <summary>
    /// Time of the previous wheel event; two events within 120 ms count as a burst.
    /// </summary>
    private DateTime _lastWheelMoment;

    public HotkeysWindow()
    {
        InitializeComponent();
        Title = "Горячие клавиши";
        BuildSections();
        // Rendering is a static event, so a handler left attached would keep firing and keep this
        // window reachable after it closes.
        Closed += (_, _) => StopScroll();
    }

    // Плавная прокрутка колесом: 34 px на щелчок, в пачке быстрых щелчков втрое больше.
    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Body.ScrollableHeight <= 0) return;
        var now = DateTime.UtcNow;
        // Цель заводим заново, только если прокрутка стоит или кадров не было
        // дольше пачки щелчков.
        if (!_scrollRunning || (now - _lastScrollFrame).TotalMilliseconds > 120)
            _scrollTarget = Body.VerticalOffset;
        var burst = (now - _lastWheelMoment).TotalMilliseconds <= 120;
        _lastWheelMoment = now;
        var step = 34d * (burst ? 3 : 1);
        // Delta is 120 per notch, and positive means up. One notch down (-120) adds 34 px outside
        // a burst and 102 px inside one. The result is clamped to the scrollable range.
        _scrollTarget = Math.Clamp(_scrollTarget - e.Delta / 120d * step, 0, Body.ScrollableHeight);
        StartScroll();
        // Marking the event handled keeps Body from also scrolling by its own wheel step.
        e.Handled = true;
    }

    private void ScrollFrame(object? sender, EventArgs e)
    {
        _lastScrollFrame = DateTime.UtcNow;
        // The target is re-clamped every frame because the scrollable height can change while the
        // animation runs.
        _scrollTarget = Math.Clamp(_scrollTarget, 0, Body.ScrollableHeight);
        var delta = _scrollTarget - Body.VerticalOffset;
        // Within half a pixel the offset snaps to the target and the animation stops.
        if (Math.Abs(delta) < 0.5)
        {
            if (Math.Abs(Body.VerticalOffset - _scrollTarget) > 0.01)
                Body.ScrollToVerticalOffset(_scrollTarget);
            StopScroll();
            return;
        }
        // Each frame covers 35% of the remaining distance. Going from 0 toward 100, the offsets
        // are 35, 57.75, about 72.5 and so on, slowing near the target.
        Body.ScrollToVerticalOffset(Body.VerticalOffset + delta * 0.35);
    }

    private void StartScroll()
    {
        if (_scrollRunning) return;
        _scrollRunning = true;
        // A second subscription would move the offset twice per frame, so StartScroll returns
        // early while running.
        CompositionTarget.Rendering += ScrollFrame;
    }

    private void StopScroll()
    {
        if (!_scrollRunning) return;
        _scrollRunning = false;
        CompositionTarget.Rendering -= ScrollFrame;
    }

    /// <summary>
    /// Each section title is followed by its rows in the listed order, and adding a row here is
    /// enough for it to appear in the window.
    /// </summary>
    private static readonly (string Section, (string Key, string Action)[] Rows)[] Sections =
    [
        ("Окно",
        [
            ("Ctrl+Tab, Ctrl+PageDown", "Следующая сессия в списке"),
            ("Ctrl+Shift+Tab, Ctrl+PageUp", "Предыдущая сессия в списке"),
            ("Tab", "Перейти между лентой и полем ввода"),
            ("Ctrl+1, Ctrl+2 … Ctrl+0", "Фокус в панель потока и вкладка по номеру: 1 - поток, 2 - первый файл, 0 - девятый"),
            ("Ctrl+F", "Поиск по активной панели: в ленте, в поле ввода или в файле вкладки"),
            ("Ctrl+колесо", "Шрифт панели под курсором: список, лента или поле ввода"),
            ("Ctrl+=, Ctrl+-", "Шрифт всех панелей и окна дифа крупнее и мельче"),
            ("Ctrl+P", "Настройки: файл инструкций и звук окончания хода"),
            ("Ctrl+U", "Поставить или снять отметку «непрочитано» у выбранной сессии"),
            ("F11", "Развернуть активную панель — ленту или поле ввода — на всё окно; ещё раз возвращает"),
            ("Esc", "Свернуть развёрнутую панель, закрыть поиск, выйти из сессии к выбору сессии"),
        ]),
        ("Список сессий",
        [
            ("↑ / ↓", "Двигать рамку выбора по строкам списка; Enter входит в сессию"),
            ("Enter", "Войти в сессию, на которой стоит рамка выбора"),
            ("Двойной клик по имени", "Править имя сессии"),
            ("Enter в правке имени", "Подтвердить имя; Esc отменяет правку"),
            ("Звёздочка в строке", "Избранное: сессия поднимается наверх"),
            ("«+» в шапке панели", "Новая сессия: имя подставлено и выделено, Enter заводит"),
            ("Правый клик по строке", "Меню: объединить в группу, отправить в архив"),
            ("Перетаскивание строки", "Перенести сессию в группу"),
            ("Клик по свёрнутой полоске", "Развернуть панель: кликабельно всё место полоски"),
            ("«⇥» в шапке панели", "Разворот панели при наведении мыши; выбор помнится"),
        ]),
        ("Лента (поток)",
        [
            ("↑ / ↓", "Листать ленту построчно"),
            ("PageUp / PageDown", "Листать ленту страницей"),
            ("Home / End", "В начало и в конец ленты"),
            ("Колесо", "Плавная прокрутка"),
            ("Ctrl+F", "Поиск по ленте"),
            ("Enter / Shift+Enter", "Следующая и предыдущая находка"),
            ("Клик по плашке правки", "Дифф правки в своём окне"),
            ("Правый клик по плашке", "Открыть файл в системе, сравнить в Araxis, копировать имя файла"),
            ("Кнопка в углу панели", "Развернуть панель на всё окно; Esc возвращает"),
            ("F11", "Развернуть или вернуть активную панель"),
            ("Ctrl+V", "Вставить текст из буфера в поле ввода: панель ввода становится активной"),
            ("Выделение текста", "Кнопки закрепа, копирования и цитаты у выделения"),
        ]),
        ("Поле ввода",
        [
            ("Ctrl+Enter", "Отправить ход в сессию"),
            ("Кнопка «плей»", "То же, что Ctrl+Enter"),
            ("↑ на первой строке", "В начало текста"),
            ("↓ на последней строке", "В конец текста"),
            ("Ctrl+F", "Поиск по тексту; Enter и Shift+Enter листают находки, Esc закрывает"),
            ("Кнопка режима", "План или акт: режим свой у каждой сессии"),
        ]),
        ("Окно дифа",
        [
            ("Esc", "Закрыть окно"),
            ("Enter", "Открыть сравнение в Araxis Merge"),
            ("Ctrl+S", "Сохранить ручные правки в файл на диске"),
            ("Ctrl+Z", "Отменить ручную правку"),
            ("Ctrl+Shift+Z, Ctrl+Y", "Вернуть отменённую ручную правку"),
            ("↑ / ↓, PageUp / PageDown, Home / End", "Листать дифф — и во время правки строки тоже"),
            ("Ctrl+колесо", "Шрифт окна дифа"),
            ("Колесо", "Плавная прокрутка"),
            ("Клик по ярко-красному куску", "Поставить этот кусок «БЫЛО» в то же место правой половины"),
            ("«↩» на разделительной черте", "Откатить строку целиком"),
            ("«откатить всё»", "Вернуть правую половину к «БЫЛО»"),
            ("«Сбросить ручные правки»", "Вернуть правую половину к «СТАЛО»"),
            ("«Сохранить ручные правки»", "Записать правую половину в файл на диске"),
            ("«Открыть в системе»", "Открыть файл на диске в его программе"),
            ("Клик по карте справа", "Перейти к этому месту дифа"),
            ("«показать остальное»", "Показать длинный дифф целиком"),
            ("Заголовок окна", "Путь файла выделяется и копируется"),
        ]),
        ("Мышь и прокрутка",
        [
            ("Колесо", "Плавная прокрутка везде: список сессий, лента, поле ввода, дифф"),
            ("Средняя кнопка на карте дифа", "Протяжка по карте листает дифф"),
            ("Наведение на панель", "Появляется кнопка развернуть и значки у реплик"),
        ]),
    ];

    private void BuildSections()
    {
        foreach (var (section, rows) in Sections)
        {
            // The SectionTitle, KeyText and ActionText styles must be resolvable from this window,
            // since FindResource throws when a key is missing.
            SectionsPanel.Children.Add(new TextBlock { Text = section, Style = (Style)FindResource("SectionTitle") });
            foreach (var (key, action) in rows)
                SectionsPanel.Children.Add(BuildRow(key, action));
        }
    }

    // Сетка: клавиша слева, действие рядом.
    private Grid BuildRow(string key, string action)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        // The key column is fixed at 210 px so actions line up across all rows and sections; the
        // action column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var keyText = new TextBlock { Text = key, Style = (Style)FindResource("KeyText") };
        var actionText = new TextBlock { Text = action, Style = (Style)FindResource("ActionText") };
        Grid.SetColumn(actionText, 1);
        grid.Children.Add(keyText);
        grid.Children.Add(actionText);
        return grid;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
