namespace Orchestratus.Core.Sessions;

/// <summary>Раскладка списка сессий для сравнения между обновлениями.</summary>
public sealed record SessionListLayout(bool GroupFavorites, IReadOnlyList<SessionGroup> Groups, bool FavoritesCollapsed, bool OthersCollapsed, bool ShowTime, IReadOnlySet<string> Pinned);
