using System.Collections.ObjectModel;

namespace Orchestratus.Core.Sessions;

// Список в левой панели — живой реестр. Здесь он собирается из пришедших с сервера
// данных: сверху группы с их сессиями, ниже — без группы, каждая группа
// сворачивается по своей стрелке.
//
// Обновление не пересоздаёт строки: существующие находятся по ключу и обновляются
// на месте, недостающие добавляются, устаревшие удаляются.
public static class SessionListUpdater
{
    // Метка удалённой сессии.
    private const string RemoteMark = "☁\uFE0F";

    /// <summary>
    /// Rebuilds the rows in target to match sessions and layout. Rows and headers that already
    /// exist are reused by key, so selection and row state survive each poll. With reorder false,
    /// surviving rows keep their positions.
    /// </summary>
    public static void Apply(ObservableCollection<SessionItem> target,
        IReadOnlyList<SessionInfo> sessions, bool reorder, SessionListLayout layout)
    {
        // Only the first of two entries with the same server and Id is kept. Sessions with no
        // last-used time sort last, and ties fall back to title order.
        var unique = sessions
            .DistinctBy(session => session.Server + "/" + session.Id, StringComparer.Ordinal)
            .OrderByDescending(LastUsed)
            .ThenBy(session => SessionInfo.NormalizeTitle(session.Title), StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var desired = new List<SessionItem>(sessions.Count + layout.Groups.Count + 3);
        var allCustomMembers = new HashSet<string>(StringComparer.Ordinal);
        bool starMode = layout.GroupFavorites;

        // Пользовательские группы по названию.
        var sessionsByGroup = new Dictionary<string, List<SessionInfo>>(StringComparer.CurrentCultureIgnoreCase);
        // Sessions are already in recency order, so each group's bucket keeps that order before
        // its own sort. Group names that differ only in case share one bucket.
        foreach (SessionInfo session in unique)
        {
            string groupName = SessionInfo.NormalizeTitle(session.Group);
            if (groupName.Length == 0)
            {
                continue;
            }
            if (!sessionsByGroup.TryGetValue(groupName, out List<SessionInfo> bucket))
            {
                sessionsByGroup[groupName] = bucket = [];
            }
            bucket.Add(session);
        }

        // Порядок групп — из layout. Группы с сервера, которых там нет, дописываются
        // в конец списка под своими же названиями.
        List<string> orderedNames = layout.Groups
            .Select(group => SessionInfo.NormalizeTitle(group.Name))
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Server groups missing from layout are appended after the layout's groups, in
        // alphabetical order.
        foreach (string name in sessionsByGroup.Keys.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!orderedNames.Contains(name, StringComparer.CurrentCultureIgnoreCase))
            {
                orderedNames.Add(name);
            }
        }

        foreach (string name in orderedNames)
        {
            // A group that is in layout but has no sessions gets no header.
            if (!sessionsByGroup.TryGetValue(name, out var rawMembers))
            {
                continue;
            }
            var existingGroup = layout.Groups.FirstOrDefault(group =>
                string.Equals(SessionInfo.NormalizeTitle(group.Name), name, StringComparison.CurrentCultureIgnoreCase));
            // A group that is not in layout starts expanded.
            bool collapsed = existingGroup?.Collapsed ?? false;
            var members = rawMembers
                .OrderByDescending(info => starMode && info.IsFavorited)
                .ThenByDescending(LastUsed)
                .ThenBy(info => SessionInfo.NormalizeTitle(info.Title), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var member in members)
            {
                allCustomMembers.Add(member.Server + "/" + member.Id);
            }

            SessionItem header = Header(target, "group:" + name,
                () => SessionItem.CustomGroup(name, members.Count, collapsed));
            // Also runs on a reused header, so its count and collapsed state are refreshed on
            // every pass.
            header.UpdateGroup(name, members.Count, collapsed);
            desired.Add(header);
            if (!collapsed)
            {
                desired.AddRange(members.Select(info => Row(target, info, layout.ShowTime)));
            }
            else
            {
                // A collapsed group still shows its pinned members.
                desired.AddRange(members
                    .Where(info => layout.Pinned.Contains(info.Id))
                    .Select(info => Row(target, info, layout.ShowTime)));
            }
        }

        // Без группы — та же сортировка, что и внутри групп.
        var others = unique
            .Where(session => !allCustomMembers.Contains(session.Server + "/" + session.Id))
            .OrderByDescending(session => starMode && session.IsFavorited)
            .ThenByDescending(LastUsed)
            .ThenBy(session => SessionInfo.NormalizeTitle(session.Title), StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        SessionItem othersHeader = Header(target, "group:" + GroupStore.OthersGroupId,
            () => SessionItem.OthersGroup(others.Count, layout.OthersCollapsed));
        othersHeader.UpdateGroup("Без группы", others.Count, layout.OthersCollapsed);
        desired.Add(othersHeader);

        if (!layout.OthersCollapsed)
        {
            desired.AddRange(others.Select(info => Row(target, info, layout.ShowTime)));
        }
        else
        {
            desired.AddRange(others
                .Where(info => layout.Pinned.Contains(info.Id))
                .Select(info => Row(target, info, layout.ShowTime)));
        }

        // Устаревшее вон; недостающее — добавить; и стать в нужный порядок, но по
        // строкам, а не отдельной перестановкой всего списка.
        var desiredKeys = desired.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        // Walks backward so that removing an item does not shift the indices still to be visited.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!desiredKeys.Contains(target[i].Key))
            {
                target.RemoveAt(i);
            }
        }

        if (!reorder)
        {
            // Без перестановок: прежние строки остаются на своих местах, недостающие — в конец.
            var existingKeys = target.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var item in desired)
            {
                if (existingKeys.Contains(item.Key))
                {
                    continue;
                }
                target.Add(item);
            }
            return;
        }
        // Invariant: at the start of each step, target[0..i) already equals desired[0..i). A row
        // that is out of place is moved rather than removed and re-added, so it keeps its state.
        for (int i = 0; i < desired.Count; i++)
        {
            SessionItem item = desired[i];
            if (i < target.Count && target[i].Key == item.Key)
            {
                continue;
            }
            int existing = -1;
            // Indices below i are already final, so the search starts at i + 1.
            for (int j = i + 1; j < target.Count; j++)
            {
                if (target[j].Key == item.Key)
                {
                    existing = j;
                    break;
                }
            }
            if (existing >= 0)
            {
                target.Move(existing, i);
            }
            else
            {
                target.Insert(i, item);
            }
        }
    }

    /// <summary>
    /// A missing time maps to MinValue, so such sessions sort after every dated one.
    /// </summary>
    private static DateTimeOffset LastUsed(SessionInfo info) => info.LastUsedAt ?? DateTimeOffset.MinValue;

    private static SessionItem Row(ObservableCollection<SessionItem> target, SessionInfo info, bool showTime)
    {
        // Строка уже есть — обновляется на месте, чтобы её состояние и выбор
        // не терялись и не мигали при каждом опросе.
        // The server is matched too, since two servers can hold sessions with the same id.
        SessionItem existing = target.FirstOrDefault(item => !item.IsHeader && item.Id == info.Id && item.Server == info.Server);
        SessionItem item = existing ?? new SessionItem(info);
        if (existing == null)
        {
            // A new row has no prior state, so only the time flag is set here. Reused rows are
            // also refreshed from info.
            item.ShowTime = showTime;
        }
        else
        {
            existing.UpdateFrom(info);
            existing.ShowTime = showTime;
        }

        // Удалённая — сессия с непустым именем сервера, отличным от своего.
        bool remote = info.Server.Length > 0 && !string.Equals(info.Server, SessionKeys.ServerId, StringComparison.Ordinal);
        item.IsRemote = remote;
        if (remote)
        {
            item.RemoteMark = RemoteMark;
            item.RemoteMarkSpace = true;
        }
        return item;
    }

    private static SessionItem Header(ObservableCollection<SessionItem> target, string key, Func<SessionItem> create) =>
        target.FirstOrDefault(item => item.IsHeader && item.Key == key) ?? create();
}
