/*
 * Integration tests that each start their own bridge process with BridgeProcess, so data folders
 * and tokens never mix between tests. They drive it through SessionBridgeClient and through
 * LoadService, DiffLoader and StreamFeed layered on that client, then check both the bridge's
 * replies and the state read back afterwards. Any step that waits for a turn to end polls with
 * BridgeProcess.Until rather than a fixed delay.
 */
using System.Text.Json;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Loading;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Stream;
using Xunit;

namespace Orchestratus.Tests;

public class BridgeTests
{
    [Fact]
    public async Task Session_jobs_from_create_to_a_finished_and_a_stopped_turn()
    {
        using var bridge = new BridgeProcess();
        var client = bridge.Client();
        using var loads = new LoadService(client);

        var created = await client.CreateSessionAsync("Первая");
        var id = created.SessionId;
        // LoadService reads the list through the same client. The row's Server must equal what
        // ConnectAsync returns.
        var row = Assert.Single(await loads.LoadSessionsAsync(200));
        Assert.Equal(("Первая", await client.ConnectAsync()), (row.Title, row.Server));

        await client.RenameAsync(id, "Вторая");
        await client.SetFavoriteAsync(id, true);
        await client.SetArchivedAsync(id, true);
        await client.SetUnreadAsync(id, true);
        await client.SetGroupAsync(id, "Работа");
        row = Assert.Single(await client.GetSessionsAsync(200));
        Assert.Equal(("Вторая", true, true, true, "Работа"), (row.Title, row.IsFavorited, row.IsArchived, row.IsUnread, row.Group));
        // The lower-case "работа" still finds the group "Работа", and one session is renamed.
        // Assigning "Дом" afterwards reports 0, since the session is already there.
        Assert.Equal(1, await client.RenameGroupAsync("работа", "Дом"));
        Assert.Equal(0, await client.AssignGroupAsync([id], "Дом"));

        // On an idle session, "steer" starts a turn and reports "started". A second send in
        // "queue" mode while it runs reports "queued", and the session is held by "ours".
        Assert.Equal("started", await client.SendAsync(id, "привет", "plan", "[]", "steer"));
        row = Assert.Single(await client.GetSessionsAsync(200));
        Assert.True(row.IsRunning);
        Assert.Equal("ours", row.Holder);
        Assert.Equal("queued", await client.SendAsync(id, "потом", "act", null, "queue"));
        // Waits for both the running and the queued turn to end. Each adds a user and an assistant
        // event, hence four events, and event ids end in "#0".
        await BridgeProcess.Until(async () => !(await client.GetSessionsAsync(200))[0].IsRunning);
        var events = (await loads.LoadStreamAsync(id)).Events;
        Assert.Equal(["user", "assistant", "user", "assistant"], events.Select(e => e.Kind));
        Assert.Contains("Модель не подключена", events[^1].Text);
        Assert.EndsWith("#0", events[0].Id);

        // Against a running turn, "steer" reports "steered" and "abort" reports "interrupted".
        // After StopAsync, the aborting message "заново" is the second-to-last event.
        Assert.Equal("started", await client.SendAsync(id, "ещё", "act", null, "steer"));
        Assert.Equal("steered", await client.SendAsync(id, "вклинился", "act", null, "steer"));
        Assert.Equal("interrupted", await client.SendAsync(id, "заново", "act", null, "abort"));
        await client.StopAsync(id);
        Assert.False((await client.GetSessionsAsync(200))[0].IsRunning);
        Assert.Equal("заново", (await client.GetEventsAsync(id))[^2].Text);

        await client.DeleteAsync(id);
        Assert.Empty(await client.GetSessionsAsync(200));
        // Once the session is deleted, asking for its events throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetEventsAsync(id));
    }

    [Fact]
    public async Task Drafts_files_and_open_tabs_are_kept_per_session()
    {
        using var bridge = new BridgeProcess();
        var client = bridge.Client();
        var id = (await client.CreateSessionAsync(null)).SessionId;

        Assert.True(await client.SaveDraftAsync(id, "черновик"));
        // Saving the same draft text again reports false, so true means the stored draft changed.
        Assert.False(await client.SaveDraftAsync(id, "черновик"));
        Assert.Equal("черновик", await client.GetDraftAsync(id));
        Assert.Equal("черновик", (await client.GetDraftsAsync())[id]);
        Assert.True(Assert.Single(await client.GetSessionsAsync(200)).HasDraft);

        await client.WriteFileAsync(id, "docs/a.md", "# A");
        var file = await client.ReadFileAsync(id, "docs/a.md");
        Assert.Equal(("# A", true), (file.Text, file.Exists));
        Assert.False((await client.ReadFileAsync(id, "none.txt")).Exists);
        // WriteOpenFilesAsync returns the list as stored, and ReadOpenFilesAsync reads back the
        // same list.
        Assert.Equal(["docs/a.md"], await client.WriteOpenFilesAsync(id, ["docs/a.md"]));
        Assert.Equal(["docs/a.md"], await client.ReadOpenFilesAsync(id));
    }

    [Fact]
    public async Task Pack_moves_a_session_to_a_second_bridge()
    {
        using var source = new BridgeProcess();
        using var target = new BridgeProcess();
        var from = source.Client();
        var to = target.Client();
        var id = (await from.CreateSessionAsync("Переезд")).SessionId;
        await from.SaveDraftAsync(id, "текст");
        await from.SendAsync(id, "ход", "act", null, null);
        // The turn must end before packing so that the pack carries both events of the turn.
        await BridgeProcess.Until(async () => !(await from.GetSessionsAsync(200))[0].IsRunning);

        // The import may give the session a new id, so the target is read through moved.SessionId.
        // RetireAsync then removes the session from the source.
        var moved = await to.ImportAsync(await from.PackAsync(id));
        await from.RetireAsync(id);

        Assert.Equal("Переезд", moved.Title);
        Assert.Empty(await from.GetSessionsAsync(200));
        Assert.Equal("текст", await to.GetDraftAsync(moved.SessionId));
        Assert.Equal(["user", "assistant"], (await to.GetEventsAsync(moved.SessionId)).Select(e => e.Kind));
    }

    [Fact]
    public async Task An_imported_pack_with_editor_calls_gives_the_turns_diff_and_erase_removes_marked_parts()
    {
        using var bridge = new BridgeProcess();
        var client = bridge.Client();
        // A pack is written by hand as JSON. Tool events carry no id, only a callId, and their
        // editor input uses old_str and new_str.
        var pack = JsonSerializer.Serialize(new
        {
            title = "Правки",
            events = new object[]
            {
                new { id = "e1#0", kind = "user", text = "поправь" },
                new { kind = "tool", tool = "editor", callId = "c1", path = "a.txt", input = new { path = "a.txt", old_str = "one", new_str = "ONE" } },
                new { id = "e2#0", kind = "assistant", text = "готово" },
                new { id = "e3#0", kind = "user", text = "ещё" },
                new { kind = "tool", tool = "editor", callId = "c2", path = "a.txt", input = new { path = "a.txt", old_str = "two", new_str = "TWO" } },
            },
        });
        var id = (await client.ImportAsync(pack)).SessionId;
        // The file on disk holds the text as both editor calls left it.
        await client.WriteFileAsync(id, "a.txt", "ONE\nTWO\n");

        // Call c1 is the turn shown, and c2 is a later call. Calls come from the bridge through
        // GetCallAsync and the file through ReadFileAsync.
        var content = Assert.Single(await DiffLoader.LoadAsync(new DiffRequest
        {
            SessionId = id, Path = "a.txt", Tool = "editor", CallIds = ["c1"], LaterCallIds = ["c2"],
            Loader = client.GetCallAsync, FileLoader = client.ReadFileAsync,
        }));
        // The later call is taken back: the diff shows the file as the first turn left it.
        Assert.Equal(("one\ntwo\n", "ONE\ntwo\n"), (content.Before, content.After));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetCallAsync(id, "nope"));

        // One reference names the tool call c2, the other the text part of event e2. Only those
        // two leave the list, and a .json.bak copy of the session file stays in the data folder.
        await client.EraseMessagesAsync(id, [new DeleteRef("", -1, "tool", "c2"), new DeleteRef("e2", 0, "text", "")]);
        Assert.Equal(["e1#0", "t:c1", "e3#0"], (await client.GetEventsAsync(id)).Select(e => e.IsTool ? "t:" + e.CallId : e.Id));
        Assert.True(File.Exists(Path.Combine(bridge.Data, "sessions", id + ".json.bak")));
    }

    [Fact]
    public async Task Remote_clients_are_counted_listed_disconnected_and_a_wrong_token_is_refused()
    {
        var remoteFile = TestSetup.TempFile("remote.json");
        Directory.CreateDirectory(Path.GetDirectoryName(remoteFile)!);
        File.WriteAllText(remoteFile, """{ "address": "", "allow": "127.0.0.1", "token": "вход 1" }""");
        using var bridge = new BridgeProcess(remoteFile);
        var local = bridge.Client();
        var remote = bridge.Client("вход 1");
        var id = (await local.CreateSessionAsync("s")).SessionId;

        Assert.NotEmpty(await remote.ConnectAsync() ?? "");
        // Selecting a session makes the remote client count as one inbound client, listed with
        // that session.
        await remote.SelectAsync("stream", id);
        Assert.Equal(1, await local.GetInboundCountAsync());
        var inbound = Assert.Single(await local.GetInboundClientsAsync());
        Assert.Equal(id, Assert.Single(inbound.Sessions).Id);
        Assert.True(await local.GetBridgeMemoryAsync() > 0);

        // The server card reports the version passed on the command line, "test", and the last 50
        // log lines include the handshake entry.
        var card = await local.GetServerCardAsync(50);
        Assert.Equal("test", card.Version);
        Assert.Contains(card.Log.Lines, line => line.Contains("рукопожатие"));

        // Disconnecting by the listed client id returns 0 and leaves no inbound clients.
        Assert.Equal(0, await local.DisconnectClientAsync(inbound.Client));
        Assert.Equal(0, await local.GetInboundCountAsync());

        local.Dispose();
        // After the local client is disposed, a new local client still sees no inbound clients.
        Assert.Equal(0, await bridge.Client().GetInboundCountAsync());

        var wrong = bridge.Client("чужой");
        // A token the bridge does not know fails ConnectAsync with the bridge's own message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.ConnectAsync());
        Assert.Equal("неверный токен", error.Message);
    }

    [Fact]
    public async Task StreamFeed_gets_rows_and_the_selected_sessions_snapshot_patches_and_grown_text()
    {
        using var bridge = new BridgeProcess();
        var client = bridge.Client();
        var id = (await client.CreateSessionAsync("Лента")).SessionId;
        var rows = new List<IReadOnlyList<SessionInfo>>();
        var snapshots = new List<string>();
        var appended = new List<StreamEvent>();
        var grown = new List<GrownChunk>();
        using var feed = new StreamFeed(client);
        // The feed's handlers can run while the test is waiting, so each list is locked both when
        // it is written and when it is read.
        feed.Sessions += list => { lock (rows) rows.Add(list); };
        feed.Snapshot += (session, _) => { lock (snapshots) snapshots.Add(session); };
        feed.Patch += (_, added, _, _) => { lock (appended) appended.AddRange(added); };
        feed.Grown += (_, chunks) => { lock (grown) grown.AddRange(chunks); };
        feed.Start();

        await BridgeProcess.Until(() => { lock (rows) return Task.FromResult(rows.Count > 0); });
        await client.SelectAsync("stream", id);
        // The snapshot for a session arrives only after that session is selected in the stream.
        await BridgeProcess.Until(() => { lock (snapshots) return Task.FromResult(snapshots.Contains(id)); });
        await client.SendAsync(id, "привет", "act", null, null);
        await BridgeProcess.Until(() => { lock (grown) return Task.FromResult(grown.Count > 0); });

        lock (appended) Assert.Equal(["user", "assistant"], appended.Select(e => e.Kind));
        // The first grown chunk belongs to the assistant event that the patch added.
        Assert.Equal(appended[1].Id, grown[0].Id);
        lock (rows) Assert.Contains(rows, list => list.Any(row => row.Id == id && row.IsRunning));
    }
}
