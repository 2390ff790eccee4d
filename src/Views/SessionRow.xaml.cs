using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Views;

/// <summary>
/// Строка сессии в боковой панели: двойной клик по заголовку открывает
/// правку заголовка прямо в строке. Enter или уход фокуса сохраняют,
/// Esc отменяет. Избранное, архив и остановка передаются карточке событиями.
/// </summary>
public partial class SessionRow : UserControl
{
    /// <summary>
    /// Rows are reused: an edit opened on this row must not carry over onto another title when new
    /// data arrives.
    /// </summary>
    public SessionRow()
    {
        InitializeComponent();
        // Строки переиспользуются: правка, открытая на строке, не должна
        // переезжать вместе с новыми данными на другой заголовок.
        DataContextChanged += (_, _) => EndForeignEdit();
    }

    /// <summary>
    /// Item whose title is open in the editor; null means no edit is open. EndEdit clears it, so
    /// later Commit and LostFocus calls do nothing.
    /// </summary>
    private SessionItem? _editing;
    private bool _cancelled;

    /// <summary>Переименование принято на строке — карточка ходит в стор.</summary>
    public event Action<SessionItem, string>? RenameRequested;

    /// <summary>Переключить избранное — решает карточка.</summary>
    public event Action<SessionItem>? FavoriteToggleRequested;

    /// <summary>Архивировать или вернуть из архива — решает карточка.</summary>
    public event Action<SessionItem>? ArchiveToggleRequested;

    /// <summary>Оборвать ход этой сессии — решает карточка, строка не держит ссылки.</summary>
    public event Action<SessionItem>? StopRequested;

    /// <summary>Редактор закрыт по Esc без переименования.</summary>
    public event EventHandler? EditCancelled;

    /// <summary>Редактор закрыт по Enter.</summary>
    public event EventHandler? EditCommitted;

    private void Title_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click opens the editor, and header rows are never renamed. Handling the
        // click keeps parent elements from acting on it too.
        if (e.ClickCount != 2 || DataContext is not SessionItem data || data.IsHeader)
            return;
        e.Handled = true;
        BeginEdit(data);
    }

    private void BeginEdit(SessionItem item)
    {
        // Opening a different item closes the previous edit without saving it. Opening the same
        // item again keeps the edit open.
        if (_editing is not null && !ReferenceEquals(_editing, item))
            EndEdit();
        _cancelled = false;
        _editing = item;
        item.IsEditing = true;
        TitleEdit.Text = item.EditTitle;
        TitleText.Visibility = Visibility.Collapsed;
        TitleEdit.Visibility = Visibility.Visible;
        // Focus is deferred to Input priority because the box was just made visible, and a
        // collapsed element cannot take focus until layout has run.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            TitleEdit.Focus();
            Keyboard.Focus(TitleEdit);
            TitleEdit.SelectAll();
        });
    }

    private void TitleEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            Commit();
            EditCommitted?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _cancelled = true;
            EndEdit();
            EditCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    private void TitleEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (_cancelled) { _cancelled = false; EndEdit(); }
        else Commit();
    }

    private void Commit()
    {
        // The item is captured here because EndEdit clears the field.
        var item = _editing;
        if (item is null) return;
        var title = SessionInfo.NormalizeTitle(TitleEdit.Text);
        // The editor closes before the rename event fires, so a handler that rebinds the row finds
        // no edit open. A title that is empty or unchanged after NormalizeTitle raises nothing.
        EndEdit();
        if (title.Length == 0 || title == SessionInfo.NormalizeTitle(item.Title)) return;
        RenameRequested?.Invoke(item, title);
    }

    /// <summary>Сохраняет открытую правку, если она есть.</summary>
    public void CommitEdit()
    {
        if (_editing is not null) Commit();
    }

    private void EndEdit()
    {
        if (_editing is not null) _editing.IsEditing = false;
        _editing = null;
        _cancelled = false;
        // Collapsing the focused box can raise LostFocus. Because _editing is already null by
        // then, that handler returns without saving, so Esc never renames.
        TitleEdit.Visibility = Visibility.Collapsed;
        TitleText.Visibility = Visibility.Visible;
    }

    private void EndForeignEdit()
    {
        // Runs on DataContextChanged and closes the edit without saving once the row shows a
        // different item.
        if (_editing is not null && !ReferenceEquals(DataContext, _editing))
            EndEdit();
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        // Both star buttons share this handler. Header rows raise no event.
        if (DataContext is SessionItem data && !data.IsHeader)
            FavoriteToggleRequested?.Invoke(data);
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SessionItem data && !data.IsHeader)
            ArchiveToggleRequested?.Invoke(data);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SessionItem data && !data.IsHeader)
            StopRequested?.Invoke(data);
    }
}
