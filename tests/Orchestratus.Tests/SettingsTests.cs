using Orchestratus.Core.Editor;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Settings;
using Xunit;

namespace Orchestratus.Tests;

public class SettingsTests
{
    static void WithFile(string variable, Action body)
    {
        Environment.SetEnvironmentVariable(variable, TestSetup.TempFile("store.json"));
        try { body(); }
        finally { Environment.SetEnvironmentVariable(variable, null); }
    }

    [Fact]
    public void InstructionStore_CheckName_refuses_folders_and_dots()
    {
        Assert.Null(InstructionStore.CheckName("rules.md"));
        Assert.Null(InstructionStore.CheckName("  "));
        Assert.NotNull(InstructionStore.CheckName("a/b.md"));
        Assert.NotNull(InstructionStore.CheckName("x..md"));
    }

    [Fact]
    public void CaretStore_moves_a_bare_id_under_the_full_key() => WithFile("ORCHESTRATUS_CARETS_FILE", () =>
    {
        var store = new CaretStore();
        store.Set("abc", 3, 2);
        store.Flush();
        SessionKeys.SetServer("srv");
        try
        {
            var moved = new CaretStore();
            Assert.Equal(3, moved.Get("abc")!.Start);
            moved.Flush();
            Assert.Equal(2, new CaretStore().Get("srv/abc")!.Length);
        }
        finally
        {
            SessionKeys.SetServer("");
        }
        Assert.Null(new CaretStore().Get("abc"));
    });

    [Fact]
    public void ToolStore_keeps_a_policy_per_session_and_defaults_to_auto() => WithFile("ORCHESTRATUS_TOOLS_FILE", () =>
    {
        var row = ToolStore.Rows[0].Id;
        new ToolStore().Set("s1", row, ToolStore.Off);
        Assert.Equal(ToolStore.Off, new ToolStore().Get("s1", row));
        Assert.Equal(ToolStore.Auto, new ToolStore().Get("s2", row));
        new ToolStore().Set("s1", "no-such-row", ToolStore.Off);
        Assert.Equal(ToolStore.Rows.Length, new ToolStore().GetSession("s1").Count);
    });

    [Fact]
    public void DraftStore_flushes_dirty_drafts_and_server_text_wins()
    {
        var folder = TestSetup.TempFile("drafts");
        Environment.SetEnvironmentVariable("ORCHESTRATUS_DRAFTS_DIR", folder);
        try
        {
            var store = new DraftStore();
            store.Set("s1", "привет");
            Assert.True(store.IsDirty);
            Assert.Equal(1, store.Flush());
            Assert.Equal("привет", new DraftStore().Get("s1"));
            store.Set("s1", "local");
            store.SetFromServer("s1", "server");
            Assert.False(store.IsDirty);
            Assert.Equal("server", new DraftStore().Get("s1"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ORCHESTRATUS_DRAFTS_DIR", null);
        }
    }

    [Fact]
    public void DiffWindowStore_remembers_maximized() => WithFile("ORCHESTRATUS_DIFF_WINDOW_FILE", () =>
    {
        Assert.False(new DiffWindowStore().Load());
        new DiffWindowStore().Save(true);
        Assert.True(new DiffWindowStore().Load());
    });
}
