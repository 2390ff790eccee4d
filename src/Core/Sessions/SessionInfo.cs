using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Orchestratus.Core.Sessions;

// Одна сессия из /api/sessions.
// Формат времени: "ЧЧ:мм", "вчера", "пн" (<7 дней), "15 авг." (этот год) или "01.01.2025";
// без времени — пустая строка.
public sealed class SessionInfo
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    // Схлопывает пробелы и переводы строк в один пробел, чтобы имя оставалось однострочным.
    public static string NormalizeTitle(string title) => Spaces.Replace(title ?? "", " ").Trim();

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";

    // none|selected|remote-selected|ours|foreign
    [JsonPropertyName("holder")]
    public string Holder { get; init; } = "none";
    [JsonPropertyName("server")]
    public string Server { get; init; } = "";
    [JsonPropertyName("group")]
    public string Group { get; init; } = "";
    public bool IsFavorited { get; init; }

    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; init; }

    // Интерактивная занятость сессии.
    [JsonPropertyName("occupied")]
    public bool IsOccupied { get; init; }
    [JsonPropertyName("archived")]
    public bool IsArchived { get; init; }
    // Непрочитанный ответ.
    [JsonPropertyName("unread")]
    public bool IsUnread { get; init; }
    // Неотправленный черновик ввода.
    [JsonPropertyName("hasDraft")]
    public bool HasDraft { get; init; }
    // Доля занятого окна контекста.
    [JsonPropertyName("contextPercent")]
    public int? ContextPercent { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    // Последняя активность: время обновления, иначе время старта.
    public DateTimeOffset? LastUsedAt => UpdatedAt ?? StartedAt;

    // Сессия отмечена в плане работ.
    [JsonPropertyName("planned")]
    public bool IsPlanned { get; init; }

    public string Status { get; init; } = "";
    public string Source { get; init; } = "";
    public string Model { get; init; } = "";
    public string Cwd { get; init; } = "";

    public static string FormatTime(DateTimeOffset? value)
    {
        // MinValue counts as no time. SessionItem stores a missing time as MinValue, so that row
        // gets an empty label too.
        if (value is null || value.Value == DateTimeOffset.MinValue) return "";

        var t = value.Value.ToLocalTime();
        var now = DateTimeOffset.Now;
        // Counts calendar days between local dates, not 24-hour spans. A time of 23:50 yesterday,
        // seen at 00:10 today, gives 1 and shows "вчера". Future dates give a negative count and
        // fall under HH:mm.
        var days = (now.Date - t.Date).Days;

        if (days <= 0) return t.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (days == 1) return "вчера";
        // The weekday is lowercased with Russian rules. A date exactly 7 days back skips this and
        // shows the month form.
        if (days < 7) return t.ToString("ddd", Ru).ToLower(Ru);
        if (t.Year == now.Year)
        {
            // Any trailing dot is trimmed and exactly one is added back, so the label always ends
            // in a single dot, e.g. "авг." → "авг" → "15 авг.".
            var month = t.ToString("MMM", Ru).TrimEnd('.');
            return $"{t.Day} {month}.";
        }
        return t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }
}
