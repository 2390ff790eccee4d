using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Views;

/// <summary>
/// One session group header: collapse toggle, inline rename, a create box for a new session under
/// the group, and drag and drop of whole groups and of sessions onto a group.
/// </summary>
public partial class SessionGroupHeader : UserControl
{
    /// <summary>
    /// Carries the dragged group's GroupId toward a header's Drop.
    /// </summary>
    private const string GroupDragFormat = "Orchestratus.SessionGroup";

    /// <summary>
    /// Carries a session id toward a header's Drop, which hands it to SessionDropped.
    /// The outline while such a drag hovers is the drop highlight.
    /// </summary>
    public const string SessionDragFormat = "Orchestratus.Session";

    /// <summary>
    /// The brush is frozen so one static instance can be shared by every header.
    /// </summary>
    private static readonly Brush SessionDropBorder = Frozen(Color.FromRgb(0x2F, 0x6F, 0xB5));

    private SessionItem? _editing;
    private bool _cancelled;
    private bool _creating;   // the create box is open
    private DispatcherTimer? _nameClickTimer;
    private Point _dragStart;
    private bool _dragArmed;
    private bool _remoteCreate;  // the create box was opened for a remote-control session

    public SessionGroupHeader()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The item may already carry the IsEditing flag when this row loads;
            // start its name editor here.
            StartPendingEdit();
        };
        DataContextChanged += (_, _) =>
        {
            // The old item's edit is closed before the new item's pending edit is started.
            EndForeignEdit();
            // Moved onto another item: close the create box.
            CancelCreate();
            StartPendingEdit();
        };
        // Keep the create box's placeholder in step with its text and focus.
        CreateEdit.TextChanged += (_, _) => UpdateCreateHint();
        CreateEdit.GotKeyboardFocus += (_, _) => UpdateCreateHint();
        CreateEdit.LostKeyboardFocus += (_, _) => UpdateCreateHint();
    }

    /// <summary> (groupId, newTitle). </summary>
    public event Action<string, string>? RenameRequested;

    /// <summary> (groupId, collapse). </summary>
    public event Action<string, bool>? CollapseToggleRequested;

    /// <summary> (dragged groupId, target groupId, insertBelow). </summary>
    public event Action<string, string, bool>? MoveRequested;

    /// <summary> (dragged session id, target groupId). </summary>
    public event Action<string, string>? SessionDropped;

    /// <summary> (groupId). </summary>
    public event Action<string>? DeleteRequested;

    /// <summary> (groupId, title): create a session under this header. </summary>
    public event Action<string, string>? CreateSessionRequested;

    /// <summary> Supplies the suggested title for the create box; null leaves it empty. </summary>
    public Func<string>? TitleProvider { get; set; }

    /// <summary>
    /// (groupId, insertBelow): a dragged group hovers this header's top or bottom half.
    /// Session-drag hover doesn't come through here - DragOver handles it locally.
    /// </summary>
    public event Action<string, bool>? GroupDragOver;

    /// <summary> A group drag left this header. </summary>
    public event Action? GroupDragLeave;

    /// <summary> (groupId): right-click on the expand button. </summary>
    public event Action<string>? ExpandSoloRequested;

    /// <summary> (groupId, title): create a remote-control session under this header. </summary>
    public event Action<string, string>? CreateRemoteSessionRequested;

    private SessionItem? Item => DataContext as SessionItem;

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        if (Item is { IsHeader: true } item)
            CollapseToggleRequested?.Invoke(item.GroupId, !item.IsCollapsed);
    }

    private void ExpandSolo_Click(object sender, MouseButtonEventArgs e)
    {
        // The right-button release is marked handled so it goes no further up the tree.
        e.Handled = true;
        if (Item is { IsHeader: true } item)
            ExpandSoloRequested?.Invoke(item.GroupId);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Item is { CanDelete: true } item)
            DeleteRequested?.Invoke(item.GroupId);
    }

    private void Create_Click(object sender, RoutedEventArgs e) => BeginCreateSession();

    private void CreateRemote_Click(object sender, RoutedEventArgs e)
    {
        _remoteCreate = true;
        BeginCreateSession();
    }

    /// <summary>
    /// Opens the create box on this header with the suggested title selected. Only for headers
    /// that can create sessions. Closes a rename editor first - one inline edit at a time.
    /// </summary>
    public void BeginCreateSession()
    {
        if (Item is not { IsHeader: true, CanCreateSession: true })
            return;
        if (NameEdit.Visibility == Visibility.Visible)
            EndEdit();
        _creating = true;
        CreateButton.Visibility = Visibility.Collapsed;
        CreateRemoteButton.Visibility = Visibility.Collapsed;
        CreateBox.Visibility = Visibility.Visible;
        CreateEdit.Text = TitleProvider?.Invoke() ?? "";
        // The suggested title is selected, so typing replaces it.
        CreateEdit.SelectAll();
        UpdateCreateHint();
        // The box was collapsed until this call. Focus is queued at Input priority so it runs
        // after the visibility change is processed.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            CreateEdit.Focus();
            Keyboard.Focus(CreateEdit);
        }));
    }

    private void CreateEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (!_creating)
            return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitCreate();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelCreate();
            // Escape in the create box also raises EditCancelled, as it does in the rename editor.
            EditCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    private void CreateEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        // Losing focus discards the create box. The rename editor commits on focus loss instead.
        if (_creating)
            CancelCreate();
    }

    private void CommitCreate()
    {
        var item = Item;
        if (item is null || !_creating)
            return;
        var title = SessionInfo.NormalizeTitle(CreateEdit.Text);
        // An empty or all-whitespace title creates nothing, and focus goes back to the box.
        if (title.Length == 0)
        {
            // Nothing to create: keep the box open.
            CreateEdit.Focus();
            return;
        }
        // Titles are cut to 80 characters after normalizing.
        if (title.Length > 80)
            title = title[..80];
        // Read the flag before CancelCreate, because CancelCreate resets _remoteCreate to false.
        var remote = _remoteCreate;
        CancelCreate();
        if (remote)
            CreateRemoteSessionRequested?.Invoke(item.GroupId, title);
        else
            CreateSessionRequested?.Invoke(item.GroupId, title);
    }

    private void CancelCreate()
    {
        _creating = false;
        _remoteCreate = false;
        CreateBox.Visibility = Visibility.Collapsed;
        // ClearValue hands visibility back to the markup or style instead of forcing Visible.
        CreateButton.ClearValue(UIElement.VisibilityProperty);
        CreateRemoteButton.ClearValue(UIElement.VisibilityProperty);
        CreateEdit.Text = "";
        UpdateCreateHint();
    }

    /// <summary>
    /// The placeholder shows while the box is empty and not being typed into.
    /// </summary>
    private void UpdateCreateHint() =>
        CreateHint.Visibility = CreateEdit.Text.Length == 0 && !CreateEdit.IsKeyboardFocusWithin
            ? Visibility.Visible
            : Visibility.Collapsed;

    public void BeginEditName()
    {
        var item = Item;
        if (item is not { CanRename: true })
            return;
        if (NameEdit.Visibility == Visibility.Visible)
            return;

        if (_creating)
            CancelCreate();

        // Only one item edits at a time, so another item's unfinished rename is closed without
        // committing.
        if (_editing is not null && !ReferenceEquals(_editing, item))
            EndEdit();

        _cancelled = false;
        _editing = item;
        // IsEditing lives on the item so StartPendingEdit can reopen the editor when a row loads
        // or is rebound to it.
        item.IsEditing = true;
        NameEdit.Text = item.HeaderText;
        NameText.Visibility = Visibility.Collapsed;
        NameEdit.Visibility = Visibility.Visible;

        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            NameEdit.Focus();
            Keyboard.Focus(NameEdit);
            NameEdit.SelectAll();
        }));
    }

    private void NameEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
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

    private void NameEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_editing is null)
            return;
        if (_cancelled)
        {
            _cancelled = false;
            EndEdit();
        }
        else
        {
            // Focus loss without Escape commits the rename.
            Commit();
        }
    }

    private void Commit()
    {
        var item = _editing;
        if (item is null)
            return;
        var title = SessionInfo.NormalizeTitle(NameEdit.Text);
        // The text is read before EndEdit hides the editor. EndEdit clears _editing first, so the
        // NameEdit_LostFocus handler returns early instead of committing twice.
        EndEdit();
        // An empty title or an unchanged normalized title raises no rename.
        if (title.Length == 0 || title == SessionInfo.NormalizeTitle(item.HeaderText))
            return;
        RenameRequested?.Invoke(item.GroupId, title);
    }

    public event EventHandler? EditCancelled;   // raised on Escape
    public event EventHandler? EditCommitted;   // raised on Enter in the name editor

    /// <summary>Commit a pending inline edit.</summary>
    public void CommitEdit()
    {
        if (_editing is not null)
            Commit();
    }

    private void EndEdit()
    {
        if (_editing is not null)
            _editing.IsEditing = false;
        _editing = null;
        _cancelled = false;
        NameEdit.Visibility = Visibility.Collapsed;
        NameText.Visibility = Visibility.Visible;
    }

    private void EndForeignEdit()
    {
        // The edit is ended only when the row now shows a different item than the one being
        // renamed.
        if (_editing is not null && !ReferenceEquals(DataContext, _editing))
            EndEdit();
    }

    private void StartPendingEdit()
    {
        // The visibility check stops a second start while the editor is already open.
        if (Item is { IsHeader: true, CanRename: true, IsEditing: true }
            && NameEdit.Visibility != Visibility.Visible)
        {
            BeginEditName();
        }
    }

    // A single click on a header toggles collapse after a short delay and can also be the
    // first click of a group drag. Double-click owns the rename path instead.
    private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on buttons and text boxes are left to those controls.
        if (IsInteractive(e.OriginalSource as DependencyObject))
            return;
        var item = Item;
        if (item is null || !item.IsHeader)
            return;

        if (e.ClickCount == 2)
        {
            // The double-click drops the pending toggle and drag and reads as rename.
            StopNameClick();
            _dragArmed = false;
            // This releases the capture taken by the first click of the pair.
            Mouse.Capture(null);
            e.Handled = true;
            if (item.CanRename)
                BeginEditName();
            return;
        }
        // Triple and later clicks do nothing.
        if (e.ClickCount > 2)
            return;

        e.Handled = true;
        StopNameClick();
        // The toggle waits the system double-click time so that the second press of a double-click
        // can stop it before it fires. Two presses inside that time start a rename and never
        // collapse the group.
        _nameClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime()) };
        _nameClickTimer.Tick += (_, _) =>
        {
            StopNameClick();
            // The item was captured at press time, but IsCollapsed is read when the timer fires.
            CollapseToggleRequested?.Invoke(item.GroupId, !item.IsCollapsed);
        };
        _nameClickTimer.Start();
        if (!item.CanDrag)
            return;
        _dragStart = e.GetPosition(this);
        _dragArmed = true;
        // Capture keeps MouseMove and MouseLeftButtonUp coming to Root even when the pointer
        // leaves the header.
        Mouse.Capture(Root, CaptureMode.Element);
    }

    private void StopNameClick()
    {
        _nameClickTimer?.Stop();
        _nameClickTimer = null;
    }

    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed)
            return;
        var pos = e.GetPosition(this);
        // This is a 4 px dead zone on each axis. A 3 px by 3 px wobble stays a click, while 4 px
        // on either axis starts the drag.
        if (Math.Abs(pos.X - _dragStart.X) < 4 && Math.Abs(pos.Y - _dragStart.Y) < 4)
            return;
        _dragArmed = false;
        // Once the press becomes a drag, the pending collapse toggle is dropped.
        StopNameClick();
        Mouse.Capture(null);
        if (Item is { IsHeader: true, CanDrag: true } item)
        {
            var data = new DataObject(GroupDragFormat, item.GroupId);
            // DoDragDrop blocks until the drag ends, and capture has already been released for it.
            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
        }
    }

    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragArmed = false;
        Mouse.Capture(null);
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // A row whose item is not a header refuses every drop and clears both indicators.
        if (Item is not { IsHeader: true } item)
        {
            e.Effects = DragDropEffects.None;
            GroupDragLeave?.Invoke();
            HideSessionTarget();
            return;
        }

        if (e.Data.GetDataPresent(SessionDragFormat))
        {
            // The favorites group refuses session drops, and Root_Drop checks this again.
            if (item.IsFavoritesGroup)
            {
                e.Effects = DragDropEffects.None;
                GroupDragLeave?.Invoke();
                HideSessionTarget();
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            // A session drag must never show the group insert marker, only the outline.
            GroupDragLeave?.Invoke();
            ShowSessionTarget();
            return;
        }
        // Any drag other than a session drag removes the session outline.
        HideSessionTarget();

        if (!e.Data.GetDataPresent(GroupDragFormat) || !item.CanDrag)
        {
            e.Effects = DragDropEffects.None;
            GroupDragLeave?.Invoke();
            return;
        }
        var draggedId = e.Data.GetData(GroupDragFormat) as string;
        // A group hovering over itself gets no target. The event is still handled and any insert
        // marker is cleared.
        if (string.IsNullOrEmpty(draggedId) || draggedId == item.GroupId)
        {
            e.Effects = DragDropEffects.None;
            GroupDragLeave?.Invoke();
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Move;
        e.Handled = true;

        // Below means the lower half. With ActualHeight 30, Y 16 gives true and Y 15 gives false.
        var below = e.GetPosition(this).Y > ActualHeight / 2;
        GroupDragOver?.Invoke(item.GroupId, below);
    }

    private void Root_DragLeave(object sender, DragEventArgs e)
    {
        GroupDragLeave?.Invoke();
        HideSessionTarget();
    }

    private void Root_Drop(object sender, DragEventArgs e)
    {
        GroupDragLeave?.Invoke();
        HideSessionTarget();

        if (e.Data.GetDataPresent(SessionDragFormat))
        {
            if (Item is { IsHeader: true, IsFavoritesGroup: false } targetItem
                && e.Data.GetData(SessionDragFormat) is string sessionId
                && !string.IsNullOrEmpty(sessionId))
            {
                e.Handled = true;
                SessionDropped?.Invoke(sessionId, targetItem.GroupId);
            }
            return;
        }

        // Group drops are taken only on headers that can themselves be dragged.
        if (!e.Data.GetDataPresent(GroupDragFormat)
            || Item is not { IsHeader: true, CanDrag: true } item)
        {
            return;
        }

        var draggedId = e.Data.GetData(GroupDragFormat) as string;
        var below = e.GetPosition(this).Y > ActualHeight / 2;
        // The drop is marked handled even when it lands on the dragged group itself, but no move
        // is requested then.
        e.Handled = true;
        if (!string.IsNullOrEmpty(draggedId) && draggedId != item.GroupId)
            MoveRequested?.Invoke(draggedId, item.GroupId, below);
    }

    private void ShowSessionTarget()
    {
        Frame.BorderBrush = SessionDropBorder;
        Frame.BorderThickness = new Thickness(2);
    }

    private void HideSessionTarget()
    {
        Frame.ClearValue(Border.BorderBrushProperty);
        Frame.ClearValue(Border.BorderThicknessProperty);
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // Ancestor tests rather than "is the original source inside NameText / a button": an inline
    // Run is a ContentElement, not a Visual, so it is first resolved to its enclosing element.
    private bool IsWithinName(DependencyObject? source) =>
        FindAncestor<TextBlock>(VisualSource(source)) == NameText;

    private static bool IsInteractive(DependencyObject? source)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so a Run has to be mapped to
        // its host before the walk.
        source = VisualSource(source);
        return FindAncestor<Button>(source) is not null
            || FindAncestor<TextBox>(source) is not null;
    }

    // Walk content element parents up to their hosting element (Run -> TextBlock).
    private static DependencyObject? VisualSource(DependencyObject? source) =>
        source is ContentElement c
            ? ContentOperations.GetParent(c)
                ?? (c is FrameworkContentElement f ? f.Parent : null)
            : source;

    /// <summary>
    /// The walk includes the source itself and stops at the visual root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is T found)
                return found;
        }
        return null;
    }

    /// <summary>The system double-click time, in milliseconds.</summary>
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
}
