namespace Orchestratus.Core.Stream;

/// <summary>Место блока в ходе; блоки пользователя остаются вне хода.</summary>
public enum TurnPart { None, Single, First, Middle, Last }

/// <summary>Сколько блока отмечено к удалению.</summary>
public enum DeleteMark { None, Part, All }

/// <summary>
/// Что стереть из истории: текст или размышление по записи (Entry — id до последнего '#',
/// Record — номер после него) или вызов инструмента целиком по CallId.
/// </summary>
public sealed record DeleteRef(string Entry, int Record, string Kind, string CallId);

/// <summary>Уровень подробности ленты: 2 свёрнуто, 3 ход целиком, 4 и 5 — всё подробнее.</summary>
public static class DetailLevel
{
    public const int Min = 2;
    public const int Max = 5;

    /// <summary>Уровень в пределах, которые предлагает панель.</summary>
    public static int Fit(int level) => Math.Clamp(level, Min, Max);
}
