/*
 * A bindable tree row that is either a group header or a session, fed from SessionInfo. Session
 * rows come from the public constructor and are refreshed by UpdateFrom. Header rows come from the
 * three group factories and are refreshed by UpdateGroup. Properties with backing fields change
 * through Set, which notifies only on a real change. Their setters then also raise the computed
 * properties a view reads, such as DisplayTitle, TimeText, HasTurnMark and the context fields.
 * While IsEditing is true, refreshes leave the title and header name alone.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Orchestratus.Core.Sessions;

// Одна строка дерева: заголовок группы или сессии.
public sealed class SessionItem : INotifyPropertyChanged
{
    private string _title = "", _headerText = "";
    /// <summary>
    /// DateTimeOffset.MinValue, the default, stands for an unknown time: TimeText is then empty and
    /// TimeTooltip says the time is unknown.
    /// </summary>
    private DateTimeOffset _lastUsedAt;
    private bool _isFavorited, _isEditing, _isCollapsed, _isRunning, _isOccupied,
                 _hasDraft;
    private int? _contextPercent;
    private int _memberCount;
    private string _holder = "none";
    private bool _isNew, _isPlanned, _isArchived;
    private string _status = "", _group = "";
    private bool _isRemote, _remoteMarkSpace, _showTime = true, _remoteEnabled, _isCursor;
    private string _remoteMark = "";

    // Ключ группы (для заголовков групп).
    public string GroupId { get; init; } = "";

    /// <summary>
    /// IsHeader is false here, so UpdateFrom does not return early and fills every session field
    /// from info.
    /// </summary>
    public SessionItem(SessionInfo info)
    {
        Id = info.Id;
        IsHeader = false;
        UpdateFrom(info);
    }

    /// <summary>
    /// Writes backing fields directly, so no PropertyChanged fires during construction. Id and
    /// GroupId both hold the group key, which for a custom group is its name.
    /// </summary>
    private SessionItem(string groupId, string name, bool canRename, bool canDrag, bool favorites, bool others, int memberCount, bool collapsed)
    {
        Id = groupId;
        GroupId = groupId;
        IsHeader = true;
        _headerText = name;
        CanRename = canRename;
        CanDrag = canDrag;
        IsFavoritesGroup = favorites;
        IsOthersGroup = others;
        _memberCount = memberCount;
        _isCollapsed = collapsed;
    }

    // Пользовательская группа: имя правится, узел перетаскивается.
    public static SessionItem CustomGroup(string name, int memberCount, bool collapsed)
        => new(name, name, true, true, false, false, memberCount, collapsed);

    // Избранные: системный узел, не переименовывается и не перетаскивается.
    public static SessionItem FavoritesGroup(int memberCount, bool collapsed)
        => new(GroupStore.FavoritesGroupId, "Избранные", false, false, true, false, memberCount, collapsed);

    // «Без группы»: системный узел для сессий вне групп.
    public static SessionItem OthersGroup(int memberCount, bool collapsed)
        => new(GroupStore.OthersGroupId, "Без группы", false, false, false, true, memberCount, collapsed);

    // --- Общие свойства ---

    // Стабильный id: сессии — session id, группы — ключ группы
    public string Id { get; }
    /// <summary>The session's server, as the last update gave it; empty for headers.</summary>
    public string Server { get; private set; } = "";
    /// <summary>
    /// The prefixes keep a header and a session with the same Id apart: a group "abc" and a session
    /// "abc" give "group:abc" and "session:abc".
    /// </summary>
    public string Key => IsHeader ? "group:" + Id : "session:" + Id;
    public bool IsHeader { get; }
    public bool IsSession => !IsHeader;
    public bool CanRename { get; }
    /// <summary>
    /// Only renamable headers can be deleted, which among the factories means only custom groups.
    /// </summary>
    public bool CanDelete => IsHeader && CanRename;
    // Узел утаскивается перетаскиванием. Избранные и Без группы — нет, это системные узлы.
    public bool CanDrag { get; }
    public bool IsFavoritesGroup { get; }
    public bool IsOthersGroup { get; }
    // Новую сессию можно создать в любой группе, кроме избранных.
    public bool CanCreateSession => IsHeader && !IsFavoritesGroup;

    // --- Группа ---
    public string HeaderText
    {
        get => _headerText;
        // GroupName just returns HeaderText, so its change is raised together with it.
        private set { if (Set(ref _headerText, value)) OnPropertyChanged(nameof(GroupName)); }
    }

    public string GroupName => HeaderText;
    /// <summary>
    /// A count of 0 gives empty text, and 3 gives "(3)".
    /// </summary>
    public string MemberCountText => _memberCount > 0 ? $"({_memberCount})" : "";
    public string ExpandGlyph => _isCollapsed ? "▸" : "▾";

    public int MemberCount
    {
        get => _memberCount;
        private set { if (Set(ref _memberCount, value)) OnPropertyChanged(nameof(MemberCountText)); }
    }
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set { if (Set(ref _isCollapsed, value)) OnPropertyChanged(nameof(ExpandGlyph)); }
    }

    // --- Сессия ---

    // Чистое имя без метки сервера
    public string Title
    {
        get => _title;
        // DisplayTitle and FullTitle are computed from _title, so both are re-raised when it
        // changes.
        private set { if (Set(ref _title, value)) { OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(FullTitle)); } }
    }

    public bool RemoteEnabled { get => _remoteEnabled; set => Set(ref _remoteEnabled, value); }

    /// <summary>Сессия внешнего сервера: к имени добавляется метка сервера.</summary>
    public bool IsRemote { get => _isRemote; set { if (Set(ref _isRemote, value)) { OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(FullTitle)); } } }
    /// <summary>Метка внешнего сервера перед именем сессии (пусто — метки нет).</summary>
    public string RemoteMark { get => _remoteMark; set { if (Set(ref _remoteMark, value)) { OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(FullTitle)); } } }
    /// <summary>
    /// A change to any of IsRemote, RemoteMark or RemoteMarkSpace re-raises both display names,
    /// because all three feed DisplayTitle.
    /// </summary>
    public bool RemoteMarkSpace { get => _remoteMarkSpace; set { if (Set(ref _remoteMarkSpace, value)) { OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(FullTitle)); } } }
    public string DisplayTitle
    {
        get
        {
            // A blank or whitespace title shows the placeholder; otherwise whitespace runs
            // collapse, so "fix\n  bug" becomes "fix bug".
            var name = string.IsNullOrWhiteSpace(_title) ? "(без названия)" : SessionInfo.NormalizeTitle(_title);
            // The mark is prepended only for a remote row with a non-empty mark. Mark "A" with
            // "fix bug" gives "A fix bug" with the space flag set and "Afix bug" without it.
            return _isRemote && _remoteMark.Length > 0 ? _remoteMark + (_remoteMarkSpace ? " " : "") + name : name;
        }
    }

    // Имя для редактирования: без метки, схлопнутые пробелы
    public string EditTitle => string.IsNullOrWhiteSpace(_title) ? "(без названия)" : SessionInfo.NormalizeTitle(_title);
    /// <summary>
    /// Currently identical to DisplayTitle and notified together with it.
    /// </summary>
    public string FullTitle => DisplayTitle;

    public DateTimeOffset LastUsedAt
    {
        get => _lastUsedAt;
        private set
        {
            if (Set(ref _lastUsedAt, value))
            {
                OnPropertyChanged(nameof(TimeText));
                OnPropertyChanged(nameof(TimeTooltip));
            }
        }
    }

    /// <summary>
    /// The text depends on today's date as well as _lastUsedAt, so it can go stale without a field
    /// change. RefreshTime re-raises it so that, for example, "HH:mm" can turn into "вчера" after
    /// midnight.
    /// </summary>
    public string TimeText => SessionInfo.FormatTime(_lastUsedAt);
    public bool ShowTime { get => _showTime; set => Set(ref _showTime, value); }
    /// <summary>
    /// Only the MinValue sentinel counts as unknown; any other value is shown in local time.
    /// </summary>
    public string TimeTooltip => _lastUsedAt != DateTimeOffset.MinValue
        ? "последняя активность: " + _lastUsedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
        : "время неизвестно";

    public bool IsFavorited
    {
        get => _isFavorited;
        set { if (Set(ref _isFavorited, value)) OnPropertyChanged(nameof(StarTooltip)); }
    }

    public string StarTooltip => _isFavorited ? "Убрать из избранного" : "Добавить в избранное";

    public bool IsArchived
    {
        get => _isArchived;
        set { if (Set(ref _isArchived, value)) OnPropertyChanged(nameof(ArchiveTooltip)); }
    }

    public string ArchiveTooltip => _isArchived ? "Убрать из архива" : "В архив";

    public string Group
    {
        get => _group;
        private set => Set(ref _group, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        // HasTurnMark combines running, occupied and new, so each of those setters re-raises it.
        private set { if (Set(ref _isRunning, value)) OnPropertyChanged(nameof(HasTurnMark)); }
    }

    // Интерактивная сессия занята; показывается той же меткой, что и работающая.
    public bool IsOccupied
    {
        get => _isOccupied;
        private set { if (Set(ref _isOccupied, value)) OnPropertyChanged(nameof(HasTurnMark)); }
    }

    // Метка хода: сессия работает, занята или есть новый ответ.
    public bool HasTurnMark => _isRunning || _isOccupied || _isNew;

    // none/selected/remote-selected/ours/foreign
    public string Holder
    {
        get => _holder;
        private set
        {
            if (Set(ref _holder, value))
            {
                OnPropertyChanged(nameof(IsOurs));
                OnPropertyChanged(nameof(IsRemoteSelected));
                OnPropertyChanged(nameof(IsForeign));
            }
        }
    }

    /// <summary>
    /// Both "selected" and "ours" count as ours. The comparisons are ordinal and case-sensitive, so
    /// "none" or any unlisted value sets none of the three flags.
    /// </summary>
    public bool IsOurs => string.Equals(_holder, "selected", StringComparison.Ordinal) || string.Equals(_holder, "ours", StringComparison.Ordinal);
    public bool IsRemoteSelected => string.Equals(_holder, "remote-selected", StringComparison.Ordinal);
    public bool IsForeign => string.Equals(_holder, "foreign", StringComparison.Ordinal);

    /// <summary>Есть неотправленный черновик ввода.</summary>
    public bool HasDraft { get => _hasDraft; set => Set(ref _hasDraft, value); }

    public int? ContextPercent
    {
        get => _contextPercent;
        private set
        {
            if (Set(ref _contextPercent, value))
            {
                // All four context-derived properties read _contextPercent, so all are raised on
                // any change, including to or from null.
                OnPropertyChanged(nameof(ContextText));
                OnPropertyChanged(nameof(ContextLevel));
                OnPropertyChanged(nameof(HasContext));
                OnPropertyChanged(nameof(ContextTooltip));
            }
        }
    }

    /// <summary>
    /// With a null percent, HasContext is false, text and tooltip are empty and the level is 0.
    /// With 69 the level is 1, and with 70 it is 2.
    /// </summary>
    public bool HasContext => _contextPercent is not null;
    public string ContextText => _contextPercent is int p ? $"{p}%" : "";

    // Уровень заполнения контекста: ≥50 — 1, ≥70 — 2, иначе 0.
    public int ContextLevel => _contextPercent is int p ? (p >= 70 ? 2 : (p >= 50 ? 1 : 0)) : 0;
    public string ContextTooltip => _contextPercent is int p ? $"Занято контекста: {p}%" : "";

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsNew
    {
        get => _isNew;
        set { if (Set(ref _isNew, value)) OnPropertyChanged(nameof(HasTurnMark)); }
    }

    /// <summary>Сессия отмечена в плане работ.</summary>
    public bool IsPlanned { get => _isPlanned; private set => Set(ref _isPlanned, value); }

    /// <summary>Курсор выбора в списке.</summary>
    public bool IsCursor { get => _isCursor; set => Set(ref _isCursor, value); }

    public bool IsEditing
    {
        get => _isEditing;
        set => Set(ref _isEditing, value);
    }

    public void UpdateFrom(SessionInfo info)
    {
        // Header rows have no session data, so a SessionInfo is ignored for them.
        if (IsHeader) return;
        // The title is not overwritten while the user is editing it. ApplyTitle sets it regardless
        // of editing.
        if (!IsEditing) Title = info.Title;
        // A session with neither update nor start time gets the MinValue sentinel.
        LastUsedAt = info.LastUsedAt ?? DateTimeOffset.MinValue;
        IsFavorited = info.IsFavorited;
        IsRunning   = info.IsRunning;
        IsOccupied  = info.IsOccupied;
        Holder      = info.Holder;
        IsArchived  = info.IsArchived;
        // The server's unread flag drives IsNew, and through it HasTurnMark.
        IsNew       = info.IsUnread;
        HasDraft    = info.HasDraft;
        // A null group becomes "", so Group is never null after an update.
        Group = info.Group ?? "";
        // Server has no backing field and raises no PropertyChanged.
        Server = info.Server;
        ContextPercent = info.ContextPercent;
        Status = info.Status;
        IsPlanned = info.IsPlanned;
    }

    /// <summary>
    /// The name is applied only to renamable headers that are not being edited, so the system
    /// headers keep their fixed text. Count and collapse state are always applied.
    /// </summary>
    public void UpdateGroup(string name, int memberCount, bool collapsed)
    {
        if (CanRename && !IsEditing) HeaderText = name;
        MemberCount = memberCount;
        IsCollapsed = collapsed;
    }

    /// <summary>
    /// Unlike UpdateGroup, this ignores IsEditing; for Favorites and Others it does nothing.
    /// </summary>
    public void ApplyGroupName(string name) { if (CanRename) HeaderText = name; }

    public void ApplyTitle(string title) => Title = title;

    public void SetRunning(bool running) => IsRunning = running;

    public void RefreshTime() => OnPropertyChanged(nameof(TimeText));

    public override string ToString() => IsHeader ? HeaderText : DisplayTitle;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the default equality comparer for T and returns true only when the value changed, so
    /// callers raise dependent names only then. CallerMemberName fills in the calling property's
    /// name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string property = null!)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(property);
        return true;
    }

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void OnPropertyChanged(string property)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
