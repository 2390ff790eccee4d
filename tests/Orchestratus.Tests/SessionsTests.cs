/*
 * Exercises the session list: SessionListUpdater.Apply turning SessionInfo records into header and
 * session rows of an ObservableCollection, GroupStore and ArchiveStore saving to files named by
 * environment variables, SessionKeys prefixing ids with the current server, and
 * SessionInfo.FormatTime. The server id is process-wide and changes row keys, so each updater test
 * sets it first, and tests that choose a server reset it afterwards. Store tests point the store
 * at a fresh temp file and clear the variable in finally. Building a new store instance, which
 * reads only what that test wrote, is how persistence is checked.
 */
using System.Collections.ObjectModel;
using Orchestratus.Core.Sessions;
using Xunit;

namespace Orchestratus.Tests;

public class SessionsTests
{
    /// <summary>
    /// minutesAgo moves UpdatedAt back from now, so a larger value means an older session; the
    /// default empty group leaves the session ungrouped.
    /// </summary>
    static SessionInfo Session(string id, string group = "", int minutesAgo = 0, bool favorite = false) => new()
    {
        Id = id,
        Title = "t " + id,
        Group = group,
        IsFavorited = favorite,
        UpdatedAt = DateTimeOffset.Now.AddMinutes(-minutesAgo),
    };

    /// <summary>
    /// Only othersCollapsed varies: it fills the fourth position. The sixth argument is the
    /// pinned-id set, empty here and compared ordinally, and the other flags stay fixed.
    /// </summary>
    static SessionListLayout Layout(bool othersCollapsed = false, params SessionGroup[] groups) =>
        new(false, groups, false, othersCollapsed, true, new HashSet<string>(StringComparer.Ordinal));

    [Fact]
    public void Updater_builds_groups_first_then_the_ungrouped_sessions_newest_first()
    {
        // With no server the expected keys below carry no server prefix.
        SessionKeys.SetServer("");
        var rows = new ObservableCollection<SessionItem>();
        // a is 5 minutes old and c 1 minute old, both ungrouped; b belongs to the declared group.
        var sessions = new[] { Session("a", minutesAgo: 5), Session("b", "Работа", 3), Session("c", minutesAgo: 1) };

        // Passing true lets Apply reorder existing rows; a later test passes false.
        SessionListUpdater.Apply(rows, sessions, true, Layout(groups: new SessionGroup { Name = "Работа" }));

        // The declared group's header and member come first, then the built-in others header, then
        // ungrouped sessions newest first, so c (1 minute) precedes a (5 minutes). Header keys
        // start with group:, session keys with session:.
        Assert.Equal(new[] { "group:Работа", "session:b", "group:builtin:others", "session:c", "session:a" },
            rows.Select(row => row.Key));
        // The group header shows its member count in parentheses, here one member.
        Assert.Equal("(1)", rows[0].MemberCountText);
    }

    [Fact]
    public void Updater_hides_collapsed_members_but_keeps_pinned_ones_and_reuses_rows()
    {
        SessionKeys.SetServer("");
        var rows = new ObservableCollection<SessionItem>();
        var sessions = new[] { Session("a", "G", 1), Session("b", "G", 2), Session("c", minutesAgo: 3) };
        SessionListUpdater.Apply(rows, sessions, true, Layout(groups: new SessionGroup { Name = "G" }));
        // Kept so the second Apply can be checked to reuse this row object rather than replace it.
        var rowC = rows.Single(row => row.Id == "c");

        var pinned = new HashSet<string>(StringComparer.Ordinal) { "b" };
        // G is now collapsed and b is pinned: a drops out, while b stays visible under the
        // collapsed header.
        var collapsed = new SessionListLayout(false, [new SessionGroup { Name = "G", Collapsed = true }], false, false, true, pinned);
        SessionListUpdater.Apply(rows, sessions, true, collapsed);

        // Header rows are compared by HeaderText, session rows by Id.
        Assert.Equal(new[] { "G", "b", "Без группы", "c" }, rows.Select(row => row.IsHeader ? row.HeaderText : row.Id));
        Assert.Same(rowC, rows.Single(row => row.Id == "c"));
    }

    [Fact]
    public void Updater_without_reorder_keeps_positions_and_appends_new_rows()
    {
        SessionKeys.SetServer("");
        var rows = new ObservableCollection<SessionItem>();
        SessionListUpdater.Apply(rows, [Session("a", minutesAgo: 2), Session("b", minutesAgo: 1)], true, Layout());
        // With reorder false, a keeps its place after b even though it is now the newest. The new
        // session n is appended at the end although it is the oldest.
        SessionListUpdater.Apply(rows, [Session("a", minutesAgo: 0), Session("b", minutesAgo: 1), Session("n", minutesAgo: 5)], false, Layout());

        // The first, reordering call put b (1 minute) before a (2 minutes).
        Assert.Equal(new[] { "others", "b", "a", "n" }, rows.Select(row => row.IsHeader ? "others" : row.Id));
    }

    [Fact]
    public void Updater_keeps_a_row_per_server_for_sessions_with_one_id()
    {
        // Both sessions share the id x but come from different servers, so only the server part of
        // the key keeps them apart.
        SessionKeys.SetServer("home");
        var rows = new ObservableCollection<SessionItem>();
        SessionInfo[] sessions = [new() { Id = "x", Title = "здесь", Server = "home", Group = "G" }, new() { Id = "x", Title = "там", Server = "phone" }];
        SessionListUpdater.Apply(rows, sessions, true, Layout(groups: new SessionGroup { Name = "G" }));
        // A second pass must neither merge the two x rows nor add duplicates.
        SessionListUpdater.Apply(rows, sessions, true, Layout(groups: new SessionGroup { Name = "G" }));
        // Reset before asserting, so a failed assertion does not leave the server set for later
        // tests.
        SessionKeys.SetServer("");

        // The home session stays under G; the phone session has no group and falls under the
        // others header.
        Assert.Equal(new[] { "G", "здесь", "Без группы", "там" }, rows.Select(row => row.IsHeader ? row.HeaderText : row.Title));
    }

    [Fact]
    public void Updater_marks_sessions_of_another_server_as_remote()
    {
        SessionKeys.SetServer("home");
        var rows = new ObservableCollection<SessionItem>();
        SessionListUpdater.Apply(rows, [new SessionInfo { Id = "x", Title = "x", Server = "phone" }, new SessionInfo { Id = "y", Title = "y", Server = "home" }], true, Layout());
        SessionKeys.SetServer("");

        // A session whose Server differs from the current server is remote; one that matches is
        // not.
        Assert.True(rows.Single(row => row.Id == "x").IsRemote);
        Assert.False(rows.Single(row => row.Id == "y").IsRemote);
    }

    [Fact]
    public void GroupStore_keeps_order_and_collapsed_state_across_loads()
    {
        var file = TestSetup.TempFile("groups.json");
        Environment.SetEnvironmentVariable("ORCHESTRATUS_GROUPS_FILE", file);
        try
        {
            var store = new GroupStore();
            store.Remember("A");
            store.Remember("B");
            // The padded name is expected to be trimmed to C. The lowercase a must fold into A,
            // since the final list holds a single A.
            store.Remember("  C ");
            store.Remember("a");
            // Placing A after C turns B, C, A into the order used below.
            Assert.True(store.Move("A", "C", after: true));
            store.SetCollapsed("B", true);
            store.SetOthersCollapsed(true);
            // Renaming keeps the position, giving B, D, A.
            Assert.True(store.Rename("C", "D"));

            // A fresh store reloads the file, so the order, B's collapsed flag and the others flag
            // must all have been saved by the calls above.
            var again = new GroupStore();
            Assert.Equal(new[] { "B", "D", "A" }, again.Groups.Select(group => group.Name));
            Assert.True(again.Groups[0].Collapsed);
            Assert.True(again.OthersCollapsed);
            // Forget matches names without regard to case. The third store confirms that the
            // removal was saved.
            Assert.True(again.Forget("b"));
            Assert.Equal(new[] { "D", "A" }, new GroupStore().Groups.Select(group => group.Name));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ORCHESTRATUS_GROUPS_FILE", null);
        }
    }

    [Fact]
    public void GroupStore_rename_onto_an_existing_group_drops_the_source()
    {
        Environment.SetEnvironmentVariable("ORCHESTRATUS_GROUPS_FILE", TestSetup.TempFile("groups.json"));
        try
        {
            var store = new GroupStore();
            store.Remember("A");
            store.Remember("B");
            // Renaming onto an existing name merges into it, leaving one B instead of two.
            Assert.True(store.Rename("A", "B"));
            Assert.Equal(new[] { "B" }, store.Groups.Select(group => group.Name));
            // Renaming a group to its own name reports no change.
            Assert.False(store.Rename("B", "B"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ORCHESTRATUS_GROUPS_FILE", null);
        }
    }

    [Fact]
    public void FormatTime_gives_time_today_yesterday_weekday_or_date()
    {
        var now = DateTimeOffset.Now;
        // A missing time and DateTimeOffset.MinValue both give empty text.
        Assert.Equal("", SessionInfo.FormatTime(null));
        Assert.Equal("", SessionInfo.FormatTime(DateTimeOffset.MinValue));
        Assert.Equal(now.ToString("HH:mm"), SessionInfo.FormatTime(now));
        Assert.Equal("вчера", SessionInfo.FormatTime(now.AddDays(-1)));
        // A date well in the past shows as day.month.year.
        Assert.Equal("01.02.2020", SessionInfo.FormatTime(new DateTimeOffset(2020, 2, 1, 12, 0, 0, now.Offset)));
    }

    [Fact]
    public void SessionKeys_prefix_the_server_once_and_strip_it()
    {
        // The padded id is expected to be trimmed, giving the prefix s1/.
        SessionKeys.SetServer(" s1 ");
        try
        {
            Assert.Equal("s1/abc", SessionKeys.Key("abc"));
            // Key applied to an already prefixed key adds no second prefix.
            Assert.Equal("s1/abc", SessionKeys.Key(SessionKeys.Key("abc")));
            Assert.Equal("abc", SessionKeys.Bare("s1/abc"));
        }
        finally
        {
            SessionKeys.SetServer("");
        }
        // With an empty server id, Key returns the bare id unchanged.
        Assert.Equal("abc", SessionKeys.Key("abc"));
    }

    [Fact]
    public void ArchiveStore_remembers_archived_sessions()
    {
        Environment.SetEnvironmentVariable("ORCHESTRATUS_ARCHIVE_FILE", TestSetup.TempFile("archive.json"));
        try
        {
            var store = new ArchiveStore();
            // Each change of state returns true and is visible to a fresh store, so Set saves at
            // once.
            Assert.True(store.Set("s1", true));
            Assert.True(new ArchiveStore().IsArchived("s1"));
            Assert.True(store.Set("s1", false));
            Assert.False(new ArchiveStore().IsArchived("s1"));
            store.MarkMoved();
            // After MarkMoved a freshly loaded store holds no ids.
            Assert.Empty(new ArchiveStore().Ids);

            // s2 is archived under its bare id while no server is set.
            Assert.True(new ArchiveStore().Set("s2", true));
            SessionKeys.SetServer("srv");
            // With server srv set, clearing s2 must still find the entry saved under the bare id.
            try { Assert.True(new ArchiveStore().Set("s2", false)); }
            finally { SessionKeys.SetServer(""); }
            Assert.False(new ArchiveStore().IsArchived("s2"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ORCHESTRATUS_ARCHIVE_FILE", null);
        }
    }
}
