/*
 * Checks the local settings stores. Each store is pointed at a temp file or folder through an
 * environment variable, and creating a new instance that rereads it is how a round trip through
 * disk is tested. SettingsTests covers stores keyed by session, including moving an entry saved
 * under a bare id to the server-prefixed key once SessionKeys has a server. NewStoresTests adds
 * Broken, which writes invalid JSON, and expects each store to fall back to its default instead of
 * throwing. Environment variables and the server id are process-wide, so finally blocks restore
 * them.
 */
using Orchestratus.Core.Editor;
using Orchestratus.Core.Sessions;
using Orchestratus.Core.Settings;
using Xunit;

namespace Orchestratus.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each call gets a file name in its own new temp folder, which does not exist yet. The
    /// variable is unset even when an assertion in body throws.
    /// </summary>
    static void WithFile(string variable, Action body)
    {
        Environment.SetEnvironmentVariable(variable, TestSetup.TempFile("store.json"));
        try { body(); }
        finally { Environment.SetEnvironmentVariable(variable, null); }
    }

    [Fact]
    public void InstructionStore_CheckName_refuses_folders_and_dots()
    {
        // A plain file name and blank input both give null. A folder separator or a double dot
        // gives a non-null result.
        Assert.Null(InstructionStore.CheckName("rules.md"));
        Assert.Null(InstructionStore.CheckName("  "));
        Assert.NotNull(InstructionStore.CheckName("a/b.md"));
        Assert.NotNull(InstructionStore.CheckName("x..md"));
    }

    [Fact]
    public void CaretStore_moves_a_bare_id_under_the_full_key() => WithFile("ORCHESTRATUS_CARETS_FILE", () =>
    {
        var store = new CaretStore();
        // Start 3 and length 2, as read back below.
        store.Set("abc", 3, 2);
        store.Flush();
        // From here the full key for abc is srv/abc.
        SessionKeys.SetServer("srv");
        try
        {
            var moved = new CaretStore();
            // Looking up the bare id still finds the entry saved before a server was set.
            Assert.Equal(3, moved.Get("abc")!.Start);
            // Flushing writes the moved entry, which a fresh store then finds under the full key.
            moved.Flush();
            Assert.Equal(2, new CaretStore().Get("srv/abc")!.Length);
        }
        finally
        {
            SessionKeys.SetServer("");
        }
        // Back with no server, abc finds nothing, so the entry was moved rather than copied.
        Assert.Null(new CaretStore().Get("abc"));
    });

    [Fact]
    public void ToolStore_keeps_a_policy_per_session_and_defaults_to_auto() => WithFile("ORCHESTRATUS_TOOLS_FILE", () =>
    {
        var row = ToolStore.Rows[0].Id;
        new ToolStore().Set("s1", row, ToolStore.Off);
        Assert.Equal(ToolStore.Off, new ToolStore().Get("s1", row));
        // A session with no saved policy reads Auto.
        Assert.Equal(ToolStore.Auto, new ToolStore().Get("s2", row));
        // An unknown row id adds nothing: the session still has exactly one entry per row of
        // ToolStore.Rows.
        new ToolStore().Set("s1", "no-such-row", ToolStore.Off);
        Assert.Equal(ToolStore.Rows.Length, new ToolStore().GetSession("s1").Count);
        SessionKeys.SetServer("srv");
        try
        {
            // Writing another row for s1 under server srv must keep the Off policy saved earlier
            // for the bare s1.
            new ToolStore().Set("s1", ToolStore.Rows[1].Id, ToolStore.Approve);
            Assert.Equal(ToolStore.Off, new ToolStore().Get("s1", row));
        }
        finally
        {
            SessionKeys.SetServer("");
        }
    });

    [Fact]
    public void DraftStore_flushes_dirty_drafts_and_server_text_wins()
    {
        // The temp path is used as a folder for drafts, not as a file.
        var folder = TestSetup.TempFile("drafts");
        Environment.SetEnvironmentVariable("ORCHESTRATUS_DRAFTS_DIR", folder);
        try
        {
            var store = new DraftStore();
            store.Set("s1", "привет");
            Assert.True(store.IsDirty);
            // One dirty draft, so Flush is expected to report 1.
            Assert.Equal(1, store.Flush());
            Assert.Equal("привет", new DraftStore().Get("s1"));
            store.Set("s1", "local");
            // Text from the server replaces the unsaved local text, clears the dirty flag and is
            // on disk for a fresh store without a Flush.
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
        // With no file yet, the window is not maximized.
        Assert.False(new DiffWindowStore().Load());
        new DiffWindowStore().Save(true);
        Assert.True(new DiffWindowStore().Load());
    });
}

public class NewStoresTests
{
    /// <summary>
    /// Like the helper in SettingsTests, but body also gets the file path so it can overwrite the
    /// file.
    /// </summary>
    static void WithFile(string variable, Action<string> body)
    {
        var file = TestSetup.TempFile("store.json");
        Environment.SetEnvironmentVariable(variable, file);
        try { body(file); }
        finally { Environment.SetEnvironmentVariable(variable, null); }
    }

    /// <summary>
    /// Creates the folder, which the temp path lacks, then writes text that cannot parse as JSON.
    /// </summary>
    static void Broken(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
    }

    [Fact]
    public void PinStore_keeps_pins_per_session() => WithFile("ORCHESTRATUS_PINS_FILE", file =>
    {
        // A pin saved with text reports HasText when read back.
        new PinStore().Set("s1", [new StreamPin { Key = "k", Start = 2, Length = 3, Text = "abc" }]);
        var pin = Assert.Single(new PinStore().Get("s1"));
        Assert.True(pin.HasText);
        Assert.Empty(new PinStore().Get("s2"));
        // Saving an empty list clears the session's pins.
        new PinStore().Set("s1", []);
        Assert.Empty(new PinStore().Get("s1"));
        // An unreadable file reads as no pins instead of throwing.
        Broken(file);
        Assert.Empty(new PinStore().Get("s1"));
    });

    [Fact]
    public void ModeStore_defaults_to_act_and_moves_bare_ids_to_full_keys() => WithFile("ORCHESTRATUS_MODES_FILE", file =>
    {
        // With no session the mode is act.
        Assert.Equal("act", new ModeStore().Get(null));
        new ModeStore().Set("abc", "plan");
        SessionKeys.SetServer("srv");
        try
        {
            // The mode saved under the bare id is found after the server is set.
            Assert.Equal("plan", new ModeStore().Get("abc"));
            // That read already rewrote the file with the full key srv/abc.
            Assert.Contains("srv/abc", File.ReadAllText(file));
            Assert.Equal("plan", new ModeStore().Get("srv/abc"));
            // An unknown mode name does not keep the earlier plan; it reads back as the default
            // act.
            new ModeStore().Set("abc", "other");
            Assert.Equal("act", new ModeStore().Get("abc"));
        }
        finally
        {
            SessionKeys.SetServer("");
        }
        Broken(file);
        Assert.Equal("act", new ModeStore().Get("abc"));
    });

    [Fact]
    public void SendModeStore_defaults_to_steer_and_sends_lower_case_names() => WithFile("ORCHESTRATUS_SEND_FILE", file =>
    {
        // No file yet gives Steer.
        Assert.Equal(SendMode.Steer, SendModeStore.Load());
        Assert.True(SendModeStore.Save(SendMode.Queue));
        Assert.Equal(SendMode.Queue, SendModeStore.Load());
        // WireValue gives each mode's name in lower case.
        Assert.Equal(["queue", "steer", "abort"], new[] { SendMode.Queue, SendMode.Steer, SendMode.Abort }.Select(SendModeStore.WireValue));
        Broken(file);
        Assert.Equal(SendMode.Steer, SendModeStore.Load());
    });

    [Fact]
    public void RemoteStore_keeps_the_link_and_normalizes_the_address() => WithFile("ORCHESTRATUS_REMOTE_FILE", _ =>
    {
        // With nothing saved, all three parts are empty.
        Assert.Equal(("", "", ""), RemoteStore.Load());
        // Save trims the first value, as the next load shows.
        Assert.True(RemoteStore.Save(" 10.0.0.2:5000 ", "10.0.0.3", "tok"));
        Assert.Equal(("10.0.0.2:5000", "10.0.0.3", "tok"), RemoteStore.Load());
        Assert.Equal("http://10.0.0.2:5000/", RemoteStore.Normalize("10.0.0.2:5000"));
        // An explicit https scheme and port are kept and the path is dropped.
        Assert.Equal("https://host:8443/", RemoteStore.Normalize("https://host:8443/api"));
        // A scheme with no host throws.
        Assert.Throws<InvalidOperationException>(() => RemoteStore.Normalize("http://"));
    });

    [Fact]
    public void SelectionStore_and_LinkStore_remember_their_value()
    {
        WithFile("ORCHESTRATUS_SELECTION_FILE", _ =>
        {
            // Nothing saved reads as null.
            Assert.Null(SelectionStore.Load());
            SelectionStore.Save("s7");
            Assert.Equal("s7", SelectionStore.Load());
        });
        WithFile("ORCHESTRATUS_LINK_FILE", file =>
        {
            Assert.False(LinkStore.ClientWasConnected);
            LinkStore.SetClient(true);
            Assert.True(LinkStore.ClientWasConnected);
            // A broken file reads as not connected.
            Broken(file);
            Assert.False(LinkStore.ClientWasConnected);
        });
    }

    [Fact]
    public void LayoutStore_turns_legacy_sizes_into_shares() => WithFile("ORCHESTRATUS_LAYOUT_FILE", file =>
    {
        // TallShare is not set on this object, yet Load is expected to return DefaultTallShare.
        LayoutStore.Save(new LayoutData { Tall = true, WideShare = 0.3, ShowArchived = true });
        var layout = LayoutStore.Load();
        Assert.Equal((true, 0.3, LayoutData.DefaultTallShare, true), (layout.Tall, layout.WideShare, layout.TallShare, layout.ShowArchived));

        // Legacy pixel sizes become a share: 300 / (300 + 100) = 0.75. The stored tallShare 0.25
        // is kept.
        File.WriteAllText(file, """{ "wideStream": 300, "wideEditor": 100, "tallShare": 0.25 }""");
        layout = LayoutStore.Load();
        Assert.Equal((0.75, 0.25), (layout.WideShare, layout.TallShare));

        Broken(file);
        // A broken file yields the default wide share.
        Assert.Equal(LayoutData.DefaultWideShare, LayoutStore.Load().WideShare);
    });

    [Fact]
    public void ThemeStore_round_trips_each_setting() => WithFile("ORCHESTRATUS_THEME_FILE", _ =>
    {
        // Each setting, including System, must survive a save and load.
        foreach (var mode in new[] { ThemeSetting.Dark, ThemeSetting.System, ThemeSetting.Light })
        {
            ThemeStore.Save(mode);
            Assert.Equal(mode, ThemeStore.Load());
        }
    });

    [Fact]
    public void WikiLink_finds_only_markdown_files_on_disk()
    {
        var page = TestSetup.TempFile("page.md");
        Directory.CreateDirectory(Path.GetDirectoryName(page)!);
        File.WriteAllText(page, "# page");
        // For needs an existing file with the .md extension.
        Assert.NotNull(Orchestratus.Core.WikiLink.For(page));
        // The .txt file does not exist, so For returns null.
        Assert.Null(Orchestratus.Core.WikiLink.For(page + ".txt"));
        // ChangeExtension gives a page.other.md name that does not exist on disk, so no link is
        // made.
        Assert.Null(Orchestratus.Core.WikiLink.For(Path.ChangeExtension(page, ".other.md")));
        // Open reports false when no link can be made.
        Assert.False(Orchestratus.Core.WikiLink.Open(page + ".txt"));
    }
}
