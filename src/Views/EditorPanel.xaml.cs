/*
 * A WPF control that edits one text draft per session. Switching sessions saves the current text
 * to a local draft store and loads the next session's draft. A 3-second timer flushes local drafts
 * and, when text changed since the last sync, pushes it through the optional DraftWriter. Server
 * drafts arrive through DraftReader on each switch or through ApplyDraftFromServer, and replace
 * the visible text only if the user has not edited since the last sync. Ctrl+Enter or the play
 * button raises SendRequested, and ClearDraft empties the draft afterwards. The control also runs
 * eased wheel scrolling, an unfocused caret marker and an in-panel find bar with highlights and a
 * scrollbar map.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Orchestratus.Core;
using Orchestratus.Core.Editor;

namespace Orchestratus.Views;

public partial class EditorPanel : UserControl
{
    private const string NoSessionHint = "Выберите сессию слева — черновик привязан к сессии.";
    private const string Hint = "Поле для текста: Ctrl+Enter — отправить, Enter — перенос строки.";
    /// <summary>
    /// Caps how many matches get a highlight rectangle; the scrollbar map in PaintSearchMap still
    /// plots every match.
    /// </summary>
    private const int MarkLimit = 400;

    private readonly DraftStore _drafts = new();
    /// <summary>
    /// Caret spot read when a session is shown; ApplyPendingCaret applies it once at Loaded
    /// priority, after the new text has been laid out.
    /// </summary>
    private Core.Settings.CaretSpot? _pendingCaret;
    /// <summary>
    /// Session last emptied by ClearDraft and the text that was sent from it; ApplyDraftFromServer
    /// drops a server draft for that session equal to this text, so the sent text does not come
    /// back.
    /// </summary>
    private string _sentAwaySession = "";
    private string _sentAwayText = "";
    private readonly DispatcherTimer _timer;
    private readonly Core.Settings.CaretStore _carets = new();
    // Starts apart from null, so the constructor's ShowSession(null) runs and the editor stays
    // disabled until a session is shown.
    private string? _sessionId = "";
    /// <summary>
    /// True while text is replaced in code; OnTextChanged and RememberCaret then do nothing, so
    /// loading does not count as an edit or overwrite the stored caret.
    /// </summary>
    private bool _loadingText;
    /// <summary>
    /// Session and text last known to match the server. Save skips the write when the editor still
    /// equals them, and ApplyDraftFromServer overwrites the editor only while its text still equals
    /// _sentText.
    /// </summary>
    private string _sentSession = "";
    private string _sentText = "";
    /// <summary>
    /// Start indices of _query matches in Editor.Text, ascending; _positionIndex points at the
    /// current one, or is -1 when there is none.
    /// </summary>
    private readonly List<int> _positions = new();
    private string _query = "";
    private int _positionIndex = -1;
    /// <summary>
    /// True while the shown session runs a turn; hides play and mode buttons and blocks Play_Click.
    /// </summary>
    private bool _running;
    private readonly Core.Settings.ModeStore _modes = new();
    private string _mode = "act";
    private bool _readOnly;
    /// <summary>
    /// While true, OnEditorBringIntoView cancels the editor's bring-into-view requests so focusing
    /// or inserting text does not jump the view.
    /// </summary>
    private bool _holdScroll;
    /// <summary>
    /// Offset the eased scroll moves toward. _scrollRunning is true while ScrollFrame is hooked to
    /// rendering, and the two timestamps feed the 120 ms windows in Frame_PreviewMouseWheel.
    /// </summary>
    private double _scrollTarget;
    private bool _scrollRunning;
    private DateTime _lastScrollFrame;
    private DateTime _lastWheelMoment;

    public EditorPanel()
    {
        InitializeComponent();
        // Autosave runs every 3 seconds whether or not anything changed; Save itself decides what
        // to write.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => Save();
        _timer.Start();
        Editor.TextChanged += (_, _) => OnTextChanged();
        // Registered with AddHandler so OnEditorBringIntoView sees every bring-into-view request
        // the editor raises and can cancel it while _holdScroll is set.
        Editor.AddHandler(RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(OnEditorBringIntoView));
        Editor.PreviewKeyDown += Editor_PreviewKeyDown;
        Editor.SelectionChanged += (_, _) => RememberCaret();
        Editor.LostKeyboardFocus += (_, _) => ShowIdleCaret();
        Editor.GotKeyboardFocus += (_, _) => HideIdleCaret();
        // A new viewport size changes both the bottom spacer and where highlight rectangles fall,
        // so both are recomputed.
        Scroller.SizeChanged += (_, _) => { UpdateBottomAir(); PaintSearchMarks(); };
        // Handlers run in subscription order, so OnTextChanged stores the draft before the caret
        // is scrolled into view.
        Editor.TextChanged += (_, _) => KeepCaretVisible();
        Editor.SelectionChanged += (_, _) => KeepCaretVisible();
        // Deferred to Loaded priority so the editor has measured the new text before the spacer is
        // sized from its height.
        Editor.TextChanged += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            new Action(UpdateBottomAir));
        // Right margins add the scrollbar width so both buttons sit left of the vertical
        // scrollbar; the mode button is 44 units further left than play.
        PlayButton.Margin = new Thickness(0, 0, 12 + SystemParameters.VerticalScrollBarWidth, 16);
        ModeButton.Margin = new Thickness(0, 0, 56 + SystemParameters.VerticalScrollBarWidth, 16);
        SetMode("act");
        Frame.MouseEnter += (_, _) => ShowScreenButton(true);
        Frame.MouseLeave += (_, _) => ShowScreenButton(false);
        UpdateBottomAir();

        // Since _sessionId starts as "", this call is not skipped as a repeat. The editor starts
        // disabled, with the no-session hint and no play or mode buttons.
        ShowSession(null);
    }

    private void UpdateBottomAir()
    {
        var viewport = Math.Max(0, Scroller.ActualHeight - Scroller.Padding.Top - Scroller.Padding.Bottom);
        // The 1-unit tolerance avoids setting MinHeight, and so another layout pass, for sub-pixel
        // differences.
        if (viewport > 0 && Math.Abs(Editor.MinHeight - viewport) >= 1)
        {
            Editor.MinHeight = viewport;
        }

        var additional = 0.0;
        var contentHeight = Math.Max(Editor.ActualHeight, viewport);
        if (Editor.Text.Length > 0)
        {
            // Rect of the position after the last character, taken at its trailing edge.
            var caret = Editor.GetRectFromCharacterIndex(Editor.Text.Length, true);
            if (!caret.IsEmpty)
            {
                var caretTop = Math.Max(0, caret.Top - viewport * 0.3);
                additional = Math.Max(0, caretTop - (contentHeight - viewport));
            }
        }

        // Same tolerance for the spacer height.
        if (Math.Abs(Air.Height - additional) < 1)
        {
            return;
        }

        Air.Height = additional;
    }

    /// <summary>
    /// Changing the font zoom relays the text and can move the scroll offset. Any running animation
    /// is stopped so it does not pull elsewhere, and the old offset is put back if it moved by more
    /// than half a unit.
    /// </summary>
    public void ReapplyFont(double factor)
    {
        var keep = Scroller.VerticalOffset;
        StopScroll();
        FontZoom.Apply(this, factor);
        if (Math.Abs(Scroller.VerticalOffset - keep) > 0.5)
        {
            Scroller.ScrollToVerticalOffset(keep);
        }
    }

    /// <summary>
    /// Replaces the scroller's wheel handling with an eased scroll. Every branch marks the event
    /// handled, so the scroller never scrolls on its own from the wheel.
    /// </summary>
    private void Frame_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel is swallowed here, so the text does not scroll while Ctrl is held.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            return;
        }

        if (Scroller.ScrollableHeight <= 0)
        {
            e.Handled = true;
            return;
        }

        // Wheel down at the bottom: any animation stops at once instead of coasting on.
        if (e.Delta < 0 && Scroller.VerticalOffset >= Scroller.ScrollableHeight - 0.5)
        {
            StopScroll();
            e.Handled = true;
            return;
        }

        // Wheel up at the top is ignored only when no animation runs; otherwise it still retargets
        // the running scroll.
        if (e.Delta > 0 && Scroller.VerticalOffset <= 0.5 && !_scrollRunning)
        {
            e.Handled = true;
            return;
        }

        // A target is reused only while animation frames keep arriving; if none ran for 120 ms it
        // is stale, so the target restarts from the real offset.
        if (!_scrollRunning || (DateTime.UtcNow - _lastScrollFrame).TotalMilliseconds > 120)
        {
            _scrollTarget = Scroller.VerticalOffset;
        }

        var now = DateTime.UtcNow;
        // Wheel events within 120 ms of each other form a burst and move three times as far. One
        // notch (Delta 120) moves 34 units up; within a burst it moves 102; Delta −240 in a burst
        // moves down 204. The target is clamped to the scroll range.
        var burst = (now - _lastWheelMoment).TotalMilliseconds <= 120;
        _lastWheelMoment = now;
        const double step = 34;
        _scrollTarget = Math.Clamp(
            _scrollTarget - e.Delta / 120.0 * step * (burst ? 3 : 1),
            0, Scroller.ScrollableHeight);
        StartScroll();
        e.Handled = true;
    }

    /// <summary>
    /// Runs on each render frame and moves 35% of the remaining gap, so a 100-unit gap goes 35,
    /// then 22.75, and so on. The target is clamped again each frame because the scroll range can
    /// shrink mid-animation. Under half a unit it snaps to the target and unhooks itself.
    /// </summary>
    private void ScrollFrame(object? sender, EventArgs e)
    {
        _lastScrollFrame = DateTime.UtcNow;
        _scrollTarget = Math.Clamp(_scrollTarget, 0, Scroller.ScrollableHeight);
        var gap = _scrollTarget - Scroller.VerticalOffset;
        if (Math.Abs(gap) < 0.5)
        {
            if (Math.Abs(Scroller.VerticalOffset - _scrollTarget) > 0.01)
            {
                Scroller.ScrollToVerticalOffset(_scrollTarget);
            }

            StopScroll();
            return;
        }

        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + gap * 0.35);
    }

    /// <summary>
    /// The flag keeps ScrollFrame from being subscribed twice, which would double its speed and
    /// need two removals.
    /// </summary>
    private void StartScroll()
    {
        if (_scrollRunning)
        {
            return;
        }

        _scrollRunning = true;
        CompositionTarget.Rendering += ScrollFrame;
    }

    private void StopScroll()
    {
        if (!_scrollRunning)
        {
            return;
        }

        _scrollRunning = false;
        CompositionTarget.Rendering -= ScrollFrame;
    }

    /// <summary>
    /// Scrolls at once, without easing, so the caret line keeps a 6-unit margin from the top and
    /// bottom of the viewport. Top is measured in viewport coordinates, the scroller's top padding
    /// removed.
    /// </summary>
    private void KeepCaretVisible()
    {
        if (Scroller.ViewportHeight <= 0 || Editor.Text.Length == 0)
        {
            return;
        }

        var rect = Editor.GetRectFromCharacterIndex(Math.Min(Editor.CaretIndex, Editor.Text.Length));
        if (rect.IsEmpty)
        {
            return;
        }

        var top = Editor.TranslatePoint(rect.TopLeft, Scroller).Y - Scroller.Padding.Top;
        if (top < 6)
        {
            Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + top - 6);
            return;
        }

        if (top + rect.Height > Scroller.ViewportHeight - 6)
        {
            Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + top + rect.Height - Scroller.ViewportHeight + 6);
        }
    }

    public string Text
    {
        get => Editor.Text;
        // Null becomes an empty string.
        set => Editor.Text = value ?? "";
    }

    public event EventHandler<string>? SendRequested;

    // Отправка прошла: убираем текст, остальные черновики не трогаем
    // (у каждого своя сессия — свой файл).
    public void ClearDraft(string sessionId, string sentText)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }

        var visible = string.Equals(_sessionId, sessionId, StringComparison.Ordinal);
        _drafts.Set(sessionId, "");
        _drafts.Flush();
        if (visible)
        {
            Editor.Text = "";
            Editor.CaretIndex = 0;
            // _sentText is set to "" so the next Save sees no change to push, and a server ""
            // counts as unedited.
            _sentSession = sessionId;
            _sentText = "";
        }

        // With no DraftWriter the whole chain is skipped. The continuation reads the exception, so
        // a failed write is observed and then ignored.
        DraftWriter?.Invoke(sessionId, "").ContinueWith(
            t => t.Exception,
            TaskScheduler.Default);
        // Recorded even when the session is not shown, so its server echo is still caught.
        _sentAwaySession = sessionId;
        _sentAwayText = sentText ?? "";
        if (!visible)
        {
            return;
        }

        UpdateHint();
        DraftSaved?.Invoke(this, EventArgs.Empty);
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Стрелка вверх в первой строке — в начало текста, вниз в последней — в его
        // конец: как в обычном текстовом поле, без выделения.
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Up or Key.Down)
        {
            var line = Editor.GetLineIndexFromCharacterIndex(Math.Min(Editor.CaretIndex, Editor.Text.Length));
            var last = Editor.GetLineIndexFromCharacterIndex(Editor.Text.Length);
            if (e.Key == Key.Up && line <= 0)
            {
                Editor.CaretIndex = 0;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down && line >= last)
            {
                Editor.CaretIndex = Editor.Text.Length;
                e.Handled = true;
                return;
            }
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Plain Enter is left to the editor; any Enter with Ctrl held, also with Shift or Alt, is
        // taken here.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        // Marked handled before the read-only and blank checks, so Ctrl+Enter never reaches the
        // editor even when nothing is sent.
        e.Handled = true;
        if (_readOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Editor.Text))
        {
            return;
        }

        SendRequested?.Invoke(this, Editor.Text);
    }

    /// <summary>
    /// Stores the selection, or a bare caret, for the shown session and flushes the caret store.
    /// </summary>
    private void RememberCaret()
    {
        if (_loadingText || _sessionId is null)
        {
            return;
        }

        if (Editor.SelectionLength <= 0)
        {
            // Пустое выделение — просто каретка: запоминаем её, только пока поле в фокусе.
            if (Editor.IsKeyboardFocusWithin)
            {
                _carets.Set(_sessionId, Editor.SelectionStart, 0);
            }

            _carets.Flush();
            return;
        }

        _carets.Set(_sessionId, Editor.SelectionStart, Editor.SelectionLength);
        _carets.Flush();
    }

    /// <summary>
    /// Applies the stored caret spot, clamped to the current text. Example with 60 characters:
    /// Start 50, Length 20 selects 50–59; Start 80 clamps to 60 and Length to 0, so nothing is
    /// selected.
    /// </summary>
    private void RestoreCaret()
    {
        var spot = _carets.Get(_sessionId);
        if (spot is null)
        {
            return;
        }

        // Layout is forced first so the character rectangles KeepCaretVisible reads belong to the
        // new text.
        Editor.UpdateLayout();
        if (Editor.Text.Length == 0)
        {
            return;
        }

        var start = Math.Clamp(spot.Start, 0, Editor.Text.Length);
        if (spot.Length <= 0)
        {
            Editor.CaretIndex = start;
            KeepCaretVisible();
            return;
        }

        var length = Math.Clamp(spot.Length, 0, Editor.Text.Length - start);
        if (length <= 0)
        {
            return;
        }

        Editor.Select(start, length);
        KeepCaretVisible();
    }

    /// <summary>
    /// Switching to the id already shown does nothing. The order matters: search closes and the
    /// caret and text are saved under the old id before _sessionId changes; only then is the new
    /// draft loaded.
    /// </summary>
    public void ShowSession(string? sessionId)
    {
        if (string.Equals(_sessionId, sessionId, StringComparison.Ordinal))
        {
            return;
        }

        // Closed without focusing the editor, so closing does not scroll or grab focus during the
        // switch.
        CloseSearch(false);
        RememberCaret();
        _drafts.Set(_sessionId, Editor.Text);
        _drafts.Flush();
        _sessionId = sessionId;
        // Suppresses OnTextChanged and RememberCaret for the replacement, so loading does not
        // overwrite the new session's draft or stored caret.
        _loadingText = true;
        Editor.Text = _drafts.Get(sessionId);
        _loadingText = false;
        _sentSession = sessionId ?? "";
        // The loaded local text becomes the sync baseline, so a server draft fetched next replaces
        // it only if the user has not typed meanwhile.
        _sentText = Editor.Text ?? "";
        if (DraftReader is not null && !string.IsNullOrEmpty(sessionId))
        {
            // Started without awaiting; LoadDraftAsync itself drops the reply if the session
            // changes first.
            _ = LoadDraftAsync(DraftReader, sessionId);
        }

        Editor.IsEnabled = !string.IsNullOrEmpty(sessionId);
        SetMode(_modes.Get(sessionId));
        RestoreCaret();
        UpdateHint();
        UpdatePlay();
        DraftSaved?.Invoke(this, EventArgs.Empty);

        // The caret is restored now and once more after layout, when the new text's character
        // rectangles are valid.
        _pendingCaret = _carets.Get(sessionId);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyPendingCaret));
        UpdateIdleCaret();
    }

    private void UpdateIdleCaret()
    {
        if (Editor.IsKeyboardFocusWithin)
        {
            HideIdleCaret();
            return;
        }

        ShowIdleCaret();
    }

    /// <summary>
    /// Runs once per switch. A selection the user made in the meantime wins, and a spot beyond the
    /// text is ignored.
    /// </summary>
    private void ApplyPendingCaret()
    {
        var spot = _pendingCaret;
        if (spot is null)
        {
            return;
        }

        _pendingCaret = null;
        if (Editor.SelectionLength > 0)
        {
            return;
        }

        if (spot.Start < 0 || spot.Start > Editor.Text.Length)
        {
            return;
        }

        RestoreCaret();
        UpdateIdleCaret();
    }

    /// <summary>
    /// Shutdown: stops the timer and any animation, then flushes caret and draft locally; nothing
    /// goes to the server.
    /// </summary>
    public void Stop()
    {
        _timer.Stop();
        StopScroll();
        RememberCaret();
        _carets.Flush();
        _drafts.Set(_sessionId, Editor.Text);
        _drafts.Flush();
    }

    public void SetFrame(PanelFrame frame)
    {
        Frame.BorderBrush = (Brush)FindResource(frame switch
        {
            PanelFrame.Active => "FocusActive",
            PanelFrame.Last => "FocusLast",
            _ => "FocusIdle",
        });
    }

    /// <summary>
    /// Focusing raises bring-into-view, which would jump the view to the caret. _holdScroll cancels
    /// it, and at Loaded priority, after layout, the old offset is restored and the flag cleared.
    /// </summary>
    public void FocusEditor()
    {
        var keep = Scroller.VerticalOffset;
        _holdScroll = true;
        Editor.Focus();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            Scroller.ScrollToVerticalOffset(keep);
            _holdScroll = false;
        }));
    }

    private void OnEditorBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (_holdScroll)
        {
            e.Handled = true;
        }
    }

    public void ShowIdleCaret()
    {
        if (!Editor.IsEnabled || Editor.ActualHeight <= 0)
        {
            IdleCaret.Visibility = Visibility.Collapsed;
            return;
        }

        var position = Math.Clamp(Editor.CaretIndex, 0, Editor.Text.Length);
        var rect = Editor.GetRectFromCharacterIndex(position);
        // At the end of text the rect can be empty, so the trailing edge of the previous character
        // is used.
        if (rect.IsEmpty && position > 0)
        {
            rect = Editor.GetRectFromCharacterIndex(position - 1, true);
        }

        // With no rect at all, the marker goes to the editor's origin with a height of FontSize +
        // 5; it is never shorter than 10.
        var height = rect.IsEmpty ? Editor.FontSize + 5 : rect.Height;
        var point = Editor.TranslatePoint(rect.IsEmpty ? new Point(0, 0) : rect.TopLeft, TextLayer);
        IdleCaret.Height = Math.Max(10, height);
        IdleCaret.Margin = new Thickness(point.X, point.Y, 0, 0);
        IdleCaret.Visibility = Visibility.Visible;
    }

    public void HideIdleCaret() => IdleCaret.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Needs a shown session and non-blank text. The text is wrapped in « » and replaces the
    /// selection, or is inserted at the caret; the caret ends after the quote.
    /// </summary>
    public void InsertQuote(string text)
    {
        if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var quoted = "«" + text + "»";
        var keep = Scroller.VerticalOffset;
        _holdScroll = true;
        if (Editor.SelectionLength > 0)
        {
            var start = Editor.SelectionStart;
            Editor.SelectedText = quoted;
            Editor.CaretIndex = start + quoted.Length;
        }
        else
        {
            var index = Math.Clamp(Editor.CaretIndex, 0, Editor.Text.Length);
            Editor.Text = Editor.Text.Insert(index, quoted);
            Editor.CaretIndex = index + quoted.Length;
        }

        Editor.Focus();
        // After layout the old offset is restored and then the caret is scrolled into view, so the
        // view moves only as far as needed.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            Scroller.ScrollToVerticalOffset(keep);
            _holdScroll = false;
            KeepCaretVisible();
        }));
    }

    // Вставляет текст в позицию курсора как есть, без кавычек.
    public void InsertText(string text)
    {
        // Unlike InsertQuote, whitespace-only text is accepted; only empty text is rejected. The
        // selection is not replaced.
        if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(text))
        {
            return;
        }

        var keep = Scroller.VerticalOffset;
        _holdScroll = true;
        var index = Math.Clamp(Editor.CaretIndex, 0, Editor.Text.Length);
        Editor.Text = Editor.Text.Insert(index, text);
        Editor.CaretIndex = index + text.Length;
        Editor.Focus();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            Scroller.ScrollToVerticalOffset(keep);
            _holdScroll = false;
            KeepCaretVisible();
        }));
    }

    public bool IsSearchOpen => SearchBar.Visibility == Visibility.Visible;

    public event EventHandler? ScreenRequested;

    private void Screen_Click(object sender, RoutedEventArgs e) => ScreenRequested?.Invoke(this, EventArgs.Empty);

    public void SetScreen(bool expanded)
    {
        ScreenButton.Content = expanded ? "\uE73F" : "\uE740";
        ScreenButton.ToolTip = expanded ? "Свернуть панель (Esc)" : "Развернуть на весь экран";
        AutomationProperties.SetName(ScreenButton, expanded ? "Свернуть панель" : "Развернуть панель");
    }

    /// <summary>
    /// Shown only while the pointer is over the frame and the find bar is hidden. Opacity and hit
    /// testing hide it without changing layout.
    /// </summary>
    private void ShowScreenButton(bool shown)
    {
        if (shown && SearchBar.Visibility == Visibility.Visible)
        {
            shown = false;
        }

        ScreenButton.Opacity = shown ? 1 : 0;
        ScreenButton.IsHitTestVisible = shown;
    }

    // Режим сессии: план или действия.
    public string Mode => _mode;

    private void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between plan and act and stores the choice under the shown session.
        var next = _mode == "plan" ? "act" : "plan";
        SetMode(next);
        _modes.Set(_sessionId, next);
    }

    private void SetMode(string? mode)
    {
        // Only "plan", in any letter case, gives plan mode; null or any other value becomes "act".
        _mode = string.Equals(mode, "plan", StringComparison.OrdinalIgnoreCase) ? "plan" : "act";
        var plan = _mode == "plan";
        PlanChip.Background = plan ? (Brush)FindResource("Warn") : null;
        PlanChip.BorderBrush = (Brush)FindResource(plan ? "Warn" : "CardBorder");
        PlanText.Foreground = (Brush)FindResource(plan ? "OnWarn" : "TextSecondary");
        ActChip.Background = plan ? null : (Brush)FindResource("Ok");
        ActChip.BorderBrush = (Brush)FindResource(plan ? "CardBorder" : "Ok");
        ActText.Foreground = (Brush)FindResource(plan ? "TextSecondary" : "OnOk");
        ModeButton.ToolTip = plan ? "Режим плана: агент только предлагает план" : "Режим работы: агент выполняет ход";
    }

    // Занятость текущей сессии — прячет кнопки ▶ и режима, пока идёт ход.
    public void SetSessionRunning(bool running)
    {
        _running = running;
        UpdatePlay();
    }

    public void SetReadOnly(bool readOnly)
    {
        if (_readOnly == readOnly)
        {
            return;
        }

        _readOnly = readOnly;
        UpdatePlay();
    }

    /// <summary>
    /// Both buttons show only with a shown session, no running turn and no read-only state.
    /// </summary>
    private void UpdatePlay()
    {
        PlayButton.Visibility = !_running && !_readOnly && !string.IsNullOrEmpty(_sessionId)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ModeButton.Visibility = !_running && !_readOnly && !string.IsNullOrEmpty(_sessionId)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Same checks as Ctrl+Enter, plus a running turn blocks sending.
        if (_running || _readOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Editor.Text))
        {
            return;
        }

        SendRequested?.Invoke(this, Editor.Text);
    }

    // Общие черновики сессий: сохраняют и читают на сервере.
    public Func<string, string, Task>? DraftWriter { get; set; }
    /// <summary>
    /// Returns the server's draft text for a session id; LoadDraftAsync calls it on each switch.
    /// </summary>
    public Func<string, Task<string>>? DraftReader { get; set; }

    public event EventHandler? DraftSaved;

    /// <summary>
    /// Draft texts held in the local store, keyed by session id.
    /// </summary>
    public IReadOnlyDictionary<string, string> DraftTexts => _drafts.Texts;

    public IEnumerable<KeyValuePair<string, string>> LocalDrafts() => _drafts.LocalFiles();

    // Принимает черновик от сервера. Эхо только что отправленного и очищенного
    // черновика пропускаем; текст в поле заменяем, лишь если его не правили
    // с последней синхронизации.
    public void ApplyDraftFromServer(string sessionId, string text)
    {
        // Ignores empty ids. Echo example after ClearDraft(s, "hi"): a server "hi" is dropped; ""
        // is applied but keeps the markers, so a later "hi" is still dropped; "new" clears the
        // markers and is applied.
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }

        var t = text ?? "";
        if (string.Equals(sessionId, _sentAwaySession, StringComparison.Ordinal))
        {
            if (string.Equals(t, _sentAwayText, StringComparison.Ordinal))
            {
                return;
            }

            if (t.Length > 0)
            {
                _sentAwaySession = "";
                _sentAwayText = "";
            }
        }

        // Stored locally for any session, shown or not.
        _drafts.SetFromServer(sessionId, t);
        if (!string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
        {
            return;
        }

        // The user edited since the last sync, so their text stays; the server text waits in the
        // store.
        if (!string.Equals(Editor.Text ?? "", _sentText, StringComparison.Ordinal))
        {
            return;
        }

        if (string.Equals(Editor.Text ?? "", t, StringComparison.Ordinal))
        {
            return;
        }

        // _loadingText keeps the replacement from counting as an edit, and the baseline moves to
        // the server text so Save does not send it back.
        _loadingText = true;
        Editor.Text = t;
        _loadingText = false;
        _sentSession = sessionId;
        _sentText = t;
        UpdateHint();
    }

    // Загружает серверный черновик сессии; если за это время выбрали другую
    // сессию, ответ отбрасывается.
    private async Task LoadDraftAsync(Func<string, Task<string>> reader, string sessionId)
    {
        try
        {
            // Awaited from the UI thread, so the code after it runs there too and can touch the
            // editor.
            var text = await reader(sessionId);
            if (!string.Equals(_sessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            ApplyDraftFromServer(sessionId, text);
        }
        catch (Exception)
        {
            // Ошибка чтения черновика — показываем локальный, фоновых сообщений не даём.
        }
    }

    /// <summary>
    /// Keeps the local store current on every edit; flushing waits for Save. An open find bar with
    /// a query is rebuilt without moving the selection, so highlights follow the edits.
    /// </summary>
    private void OnTextChanged()
    {
        if (_loadingText)
        {
            return;
        }

        _drafts.Set(_sessionId, Editor.Text);
        UpdateHint();
        if (SearchBar.Visibility == Visibility.Visible && SearchBox.Text.Length > 0)
        {
            Search(true, true, false);
        }
    }

    // Раз в несколько секунд: локально — мгновенный кэш, на сервер — только изменения.
    private void Save()
    {
        // A positive Flush result means something was written locally; DraftSaved is raised only
        // then.
        _drafts.Set(_sessionId, Editor.Text);
        if (_drafts.Flush() > 0)
        {
            DraftSaved?.Invoke(this, EventArgs.Empty);
        }

        if (DraftWriter is null || string.IsNullOrEmpty(_sessionId))
        {
            return;
        }

        var text = Editor.Text ?? "";
        if (_sentSession == _sessionId && string.Equals(_sentText, text, StringComparison.Ordinal))
        {
            return;
        }

        // The baseline moves before the write finishes. The continuation only observes the task's
        // exception.
        _sentSession = _sessionId;
        _sentText = text;
        DraftWriter(_sessionId, text).ContinueWith(
            t => t.Exception,
            TaskScheduler.Default);
    }

    private void UpdateHint()
    {
        // Placeholder text depends on whether a session is shown, and it is visible only while the
        // editor is empty.
        HintText.Text = string.IsNullOrEmpty(_sessionId) ? NoSessionHint : Hint;
        HintText.Visibility = string.IsNullOrEmpty(Editor.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- Поиск ----------

    // Открывает строку поиска целиком в пределах панели: текст остаётся на месте,
    // над ним выезжает панель с полем (как в браузере). false — искать нечего: поле пустое.
    public bool OpenSearch()
    {
        // With no text there is nothing to search, and the bar stays closed.
        if (Editor.Text.Length == 0)
        {
            return false;
        }

        // Showing the bar pushes the scroller down; its top is measured before and after, and the
        // offset grows by that shift so the text stays still on screen. Example: a 40-unit bar
        // moves offset 100 to 140.
        var before = ScrollerTop();
        SearchBar.Visibility = Visibility.Visible;
        ShowScreenButton(false);
        SearchBox.Focus();
        SearchBox.SelectAll();
        if (SearchBox.Text.Length == 0)
        {
            UpdateSearchCounter();
        }
        else
        {
            // A query left from last time is searched again and its first match from the caret is
            // selected.
            Search(true, true, true);
        }

        PaintSearchMarks();
        Scroller.UpdateLayout();
        _searchShift = ScrollerTop() - before;
        ScrollTo(Scroller.VerticalOffset + _searchShift);
        return true;
    }

    // Прокрутка к точке без плавности: если смещение не встало сразу,
    // пересчитываем раскладку и ставим ещё раз.
    private void ScrollTo(double target)
    {
        // Stops any eased scroll first so it does not override the jump. If the offset did not
        // land within half a unit, layout is forced and it is set again.
        StopScroll();
        Scroller.ScrollToVerticalOffset(target);
        if (Math.Abs(Scroller.VerticalOffset - target) < 0.5)
        {
            return;
        }

        Scroller.UpdateLayout();
        Scroller.ScrollToVerticalOffset(target);
    }

    // Верх области прокрутки относительно холста рамки.
    private double ScrollerTop() => Scroller.TranslatePoint(new Point(0, 0), Frame).Y;

    private void SearchClose_Click(object sender, RoutedEventArgs e) => CloseSearch(true);

    private void SearchNext_Click(object sender, RoutedEventArgs e) => Search(true, false, true);

    private void SearchPrev_Click(object sender, RoutedEventArgs e) => Search(false, false, true);

    private double _searchShift;

    /// <summary>Esc окна: закрыть поиск и вернуть фокус в текст.</summary>
    public void CloseSearch() => CloseSearch(true);

    /// <summary>
    /// Without an open bar it only focuses when asked. Otherwise it clears the matches, removes
    /// their marks and scrolls back by the shift OpenSearch added, not below 0.
    /// </summary>
    private void CloseSearch(bool focusEditor)
    {
        if (SearchBar.Visibility != Visibility.Visible)
        {
            if (focusEditor)
            {
                FocusEditor();
            }

            return;
        }

        SearchBar.Visibility = Visibility.Collapsed;
        ShowScreenButton(Frame.IsMouseOver);
        _positions.Clear();
        _query = "";
        _positionIndex = -1;
        PaintSearchMarks();
        Scroller.UpdateLayout();
        var current = Scroller.VerticalOffset;
        ScrollTo(Math.Max(0, current - _searchShift));
        _searchShift = 0;
        if (focusEditor)
        {
            FocusEditor();
        }
    }

    /// <summary>
    /// Each change to the query restarts the search and selects the first match at or after the
    /// caret.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        => Search(true, true, true);

    private void SearchBox_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        => UpdateSearchHint();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseSearch(true);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter goes to the next match, Shift+Enter to the previous.
            Search(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), false, true);
        }
    }

    /// <summary>
    /// Restart or a new query rebuilds the match list. Otherwise the current index steps
    /// cyclically: with 5 matches, back from index 0 gives (0 − 1 + 5) % 5 = 4. move decides
    /// whether the match gets selected.
    /// </summary>
    private void Search(bool forward, bool restart, bool move = true)
    {
        var query = SearchBox.Text;
        if (query.Length == 0)
        {
            _positions.Clear();
            _query = "";
            _positionIndex = -1;
            UpdateSearchCounter();
            return;
        }

        if (restart || _query != query)
        {
            var before = _positionIndex;
            _query = query;
            _positions.Clear();
            // Searching again from index + query length means matches never overlap: "aa" in
            // "aaaa" is found at 0 and 2.
            var step = Math.Max(1, query.Length);
            // Case-insensitive comparison under the current culture.
            var index = Editor.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
            while (index >= 0)
            {
                _positions.Add(index);
                index = Editor.Text.IndexOf(query, index + step, StringComparison.CurrentCultureIgnoreCase);
            }

            if (_positions.Count == 0)
            {
                _positionIndex = -1;
            }
            else if (move)
            {
                var from = Math.Clamp(Editor.CaretIndex, 0, Editor.Text.Length);
                // First match at or after the caret; if all lie before it, the search wraps to the
                // first.
                _positionIndex = _positions.FindIndex(position => position >= from);
                if (_positionIndex < 0)
                {
                    _positionIndex = 0;
                }
            }
            else
            {
                // Печатаем дальше — совпадение находится само, курсор не уезжает.
                _positionIndex = Math.Clamp(before, 0, _positions.Count - 1);
            }
        }
        else if (_positions.Count > 0)
        {
            var step = forward ? 1 : -1;
            _positionIndex = (_positionIndex + step + _positions.Count) % _positions.Count;
        }

        // The match is selected in the editor, and the view scrolls so it is visible.
        if (move && _positions.Count > 0 && _positionIndex >= 0)
        {
            var position = _positions[_positionIndex];
            Editor.Select(position, query.Length);
            KeepCaretVisible();
        }

        UpdateSearchCounter();
        PaintSearchMarks();
    }

    private void PaintSearchMarks()
    {
        // With the bar hidden or no query an empty list is passed, and no search marks are
        // painted.
        var marks = new List<TextMark>();
        if (SearchBar.Visibility == Visibility.Visible && _query.Length > 0)
        {
            for (var i = 0; i < _positions.Count && i < MarkLimit; i++)
            {
                marks.Add(new TextMark(_positions[i], _query.Length,
                    i == _positionIndex ? MarkKind.SearchCurrent : MarkKind.Search, ""));
            }
        }

        TextMarks.Paint(Editor, Marks, marks,
            kind => (Brush)FindResource(kind == MarkKind.SearchCurrent ? "FindMarkCurrent" : "FindMark"), null);
        PaintSearchMap();
    }

    private void PaintSearchMap()
    {
        // The bar is found from the scroller once and reused later.
        FindMarks.Bar ??= FindMap.BarOf(Scroller);
        if (SearchBar.Visibility != Visibility.Visible || _query.Length == 0 || _positions.Count == 0
            || Scroller.ExtentHeight <= 0 || Editor.Text.Length == 0)
        {
            FindMarks.Positions = null;
            FindMarks.Current = double.NaN;
            return;
        }

        var fractions = new List<double>(_positions.Count);
        var current = double.NaN;
        for (var i = 0; i < _positions.Count; i++)
        {
            // Clamped to the last character, since the position after the text may have no
            // rectangle.
            var index = Math.Clamp(_positions[i], 0, Math.Max(0, Editor.Text.Length - 1));
            var rect = Editor.GetRectFromCharacterIndex(index);
            if (rect.IsEmpty)
            {
                continue;
            }

            // Top in content coordinates: the viewport top plus the current offset, divided by the
            // full extent. Example: top 600 in an extent of 2000 gives 0.3. Matches without a
            // rectangle are skipped, and Current stays NaN if the current one is skipped.
            var top = Editor.TranslatePoint(rect.TopLeft, Scroller).Y - Scroller.Padding.Top + Scroller.VerticalOffset;
            var fraction = Math.Clamp(top / Scroller.ExtentHeight, 0, 1);
            fractions.Add(fraction);
            if (i == _positionIndex)
            {
                current = fraction;
            }
        }

        FindMarks.Positions = fractions;
        FindMarks.Current = current;
    }

    private void UpdateSearchCounter()
    {
        var typed = SearchBox.Text.Length > 0;
        // Empty when nothing is typed, "нет" for no matches, otherwise the 1-based position, such
        // as "3/7".
        SearchCounter.Text = !typed
            ? ""
            : _positions.Count == 0
                ? "нет"
                : $"{_positionIndex + 1}/{_positions.Count}";
        UpdateSearchHint();
    }

    private void UpdateSearchHint()
    {
        // The placeholder shows only while the box is empty and unfocused.
        SearchHint.Visibility = SearchBox.Text.Length == 0 && !SearchBox.IsKeyboardFocusWithin
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // Клик по пустому месту рамки (не по полю, полосе прокрутки или кнопке) ставит
    // курсор в конец текста, если фокус не в поле и не в строке поиска.
    private void Frame_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (FindAncestor<TextBox>(source) is not null
            || FindAncestor<ScrollBar>(source) is not null
            || FindAncestor<Button>(source) is not null)
        {
            return;
        }

        // Clicks on the frame while the editor or search box has focus keep their normal behavior.
        if (Editor.IsKeyboardFocusWithin || SearchBar.IsKeyboardFocusWithin)
        {
            return;
        }

        Editor.Focus();
        Editor.CaretIndex = Editor.Text.Length;
        // Handled so the click does not move focus away from the editor again.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree, starting with source itself, and returns the first element of type
    /// T, or null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is T found)
            {
                return found;
            }
        }

        return null;
    }
}
