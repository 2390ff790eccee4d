using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Settings;
using Orchestratus.Core.Stream;

namespace Orchestratus.Core.Sessions;

public sealed class SessionBridgeClient : IDisposable {
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Per-instance secret for the local bridge: 16 random bytes rendered as 32 uppercase hex
    /// characters, handed to the child through an environment variable and sent back on every
    /// request header.
    /// </summary>
    readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Serializes starting or connecting so concurrent callers of EnsureStartedAsync launch at most
    /// one bridge process or remote client at a time.
    /// </summary>
    readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Shared by every handler from CreateHandler, so cookies set on one client are sent by the
    /// stream and slow clients too.
    /// </summary>
    readonly CookieContainer _cookies = new();
    Process? _process;
    HttpClient? _http;
    readonly bool _remote;
    readonly string _remoteAddress = "";
    readonly string _remoteToken = "";
    public string ClientId { get; } = ClientStore.Id;
    /// <summary>
    /// Filled by the handshake; it stays at its previous value when a non-required handshake fails,
    /// because ReadHandshakeAsync does not reset it.
    /// </summary>
    public string ServerId { get; private set; } = "";
    /// <summary>
    /// Cleared at the start of each handshake and set when the server reports a refusal or a failed
    /// rules lookup.
    /// </summary>
    public string RulesProblem { get; private set; } = "";
    /// <summary>
    /// A remote client counts as running whenever an HttpClient exists, while a local one also
    /// needs its child process alive, so a crashed bridge is relaunched on the next call.
    /// </summary>
    bool IsRunning => _http is not null && (_remote || _process is not null && !_process.HasExited);
    public bool IsRemote => _remote;
    public string Address => _remoteAddress;
    /// <summary>
    /// Remote mode: nothing connects here; the first request goes through EnsureStartedAsync, which
    /// builds the client and demands a successful handshake.
    /// </summary>
    public SessionBridgeClient(string address, string token) {
        _remote = true;
        _remoteAddress = address;
        _remoteToken = token;
    }
    /// <summary>
    /// Local mode: the bridge process is launched lazily on the first request.
    /// </summary>
    public SessionBridgeClient() { }
    /// <summary>
    /// May return an empty string when the local handshake failed, since that failure is swallowed.
    /// </summary>
    public async Task<string?> ConnectAsync(CancellationToken ct = default) {
        await EnsureStartedAsync(ct);
        return ServerId;
    }
    /// <summary>
    /// Only remote connections get a farewell; this may itself open the connection first, and any
    /// failure, including a failed connect, is ignored.
    /// </summary>
    public async Task SayByeAsync(CancellationToken ct = default) {
        if (!_remote) return;
        try {
            var http = await EnsureStartedAsync(ct);
            using var response = await http.PostAsJsonAsync("bye", new { }, Json, ct);
            await ReadTextAsync(response, ct);
        } catch { }
    }
    /// <summary>
    /// Checks IsRunning once without the lock for the fast path and again under it, so a caller
    /// that waited behind another starter reuses the client that caller created.
    /// </summary>
    async Task<HttpClient> EnsureStartedAsync(CancellationToken ct) {
        if (IsRunning) return _http!;
        await _startLock.WaitAsync(ct);
        try {
            if (IsRunning) return _http!;
            if (_remote) {
                var remote = new HttpClient(CreateHandler()) {
                    BaseAddress = new Uri(RemoteStore.Normalize(_remoteAddress)),
                    Timeout = TimeSpan.FromSeconds(20)
                };
                // The header is skipped when the remote token is empty; otherwise TokenHeader
                // URL-escapes it, e.g. "a b" is sent as "a%20b".
                if (_remoteToken.Length > 0) remote.DefaultRequestHeaders.Add("X-Orchestratus-Token", TokenHeader);
                // Assigned before the handshake so the catch blocks below can reset it; on any
                // failure the field goes back to null and the client is disposed.
                _http = remote;
                try {
                    // required: true lets handshake failures escape: transport errors are
                    // rewrapped with the address, and a refusal from the server rethrows its
                    // reason.
                    await ReadHandshakeAsync(remote, ct, required: true);
                } catch (HttpRequestException ex) {
                    _http = null;
                    remote.Dispose();
                    throw new InvalidOperationException("адрес " + _remoteAddress + " не ответил: " + ex.Message, ex);
                } catch { _http = null; remote.Dispose(); throw; }
                return remote;
            }
            // Clears any stale client and kills a dead or leftover process before a fresh launch.
            Stop();
            // The script is located before Node, so a missing script is reported even when Node is
            // also missing.
            var script = FindBridgeScript() ?? throw new InvalidOperationException("не найден bridge\\server.mjs рядом с приложением");
            var node = FindNode() ?? throw new InvalidOperationException("не найден node.exe: установите Node.js 22 или новее");
            var rulesFolder = InstructionStore.LoadFolder();
            // The script path is quoted so folders with spaces survive, and the current process id
            // is passed as the parent argument.
            var psi = new ProcessStartInfo(node, $"\"{script}\" --parent={Environment.ProcessId} --version=0.0.219") {
                WorkingDirectory = Path.GetDirectoryName(script)!, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            psi.Environment["ORCHESTRATUS_TOKEN"] = _token;
            // The rules folder variable is only set when a folder is configured; the notice flag
            // is always sent as "1" or "0".
            if (rulesFolder.Length > 0) psi.Environment["ORCHESTRATUS_RULES_FOLDER"] = rulesFolder;
            psi.Environment["ORCHESTRATUS_RULES_NOTICE"] = InstructionStore.LoadRulesNotice() ? "1" : "0";
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // RunContinuationsAsynchronously keeps the awaiting code below from running inline on
            // the thread that raises the output event.
            var ready = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var errors = new StringBuilder();
            // Each stdout line is offered to TryReadReady; only the first valid ready line
            // completes the task, later ones are no-ops.
            process.OutputDataReceived += (_, args) => { if (args.Data is not null) TryReadReady(args.Data, ready); };
            // Stderr lines are collected under a lock because events arrive on other threads and
            // LastLines reads the same builder; appending stops once 4000 characters are reached,
            // though the last line added may run past that.
            process.ErrorDataReceived += (_, args) => { if (args.Data is null) return; lock (errors) { if (errors.Length < 4000) errors.AppendLine(args.Data); } };
            // Fires only because EnableRaisingEvents is set; if the port was already reported,
            // TrySetException does nothing, otherwise the wait fails with the captured stderr.
            process.Exited += (_, _) => ready.TrySetException(new InvalidOperationException("мост завершился: " + LastLines(errors)));
            if (!process.Start()) throw new InvalidOperationException("мост SDK не запустился");
            // Stored before waiting so Stop or a later call can kill the process even if the wait
            // is interrupted.
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait after 60 seconds or when the caller cancels,
            // whichever comes first.
            wait.CancelAfter(TimeSpan.FromSeconds(60));
            int port;
            try {
                port = await ready.Task.WaitAsync(wait.Token);
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                TryKill(process);
                _process = null;
                throw new InvalidOperationException("мост SDK не поднялся за 60 секунд. " + LastLines(errors));
            } catch {
                TryKill(process);
                _process = null;
                throw;
            }
            _http = new HttpClient(CreateHandler(), true) {
                BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
                Timeout = TimeSpan.FromSeconds(20)
            };
            _http.DefaultRequestHeaders.Add("X-Orchestratus-Token", _token);
            // Not required here, so a failed local handshake still returns a usable client,
            // leaving RulesProblem empty and ServerId unchanged.
            await ReadHandshakeAsync(_http, ct);
            return _http;
        } finally {
            _startLock.Release();
        }
    }
    HttpClientHandler CreateHandler() => new() { UseCookies = true, CookieContainer = _cookies };
    string TokenHeader => _remote ? Uri.EscapeDataString(_remoteToken) : _token;
    /// <summary>
    /// Sends the configured rules name and this client's id; a non-success reply sets RulesProblem
    /// from ReasonFrom before throwing, and with required false every exception is swallowed after
    /// that.
    /// </summary>
    async Task ReadHandshakeAsync(HttpClient http, CancellationToken ct, bool required = false) {
        RulesProblem = "";
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, "handshake") {
                Content = JsonContent.Create(new { rulesName = InstructionStore.LoadName() }, options: Json)
            };
            request.Headers.Add("X-Orchestratus-Client", ClientId);
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) {
                var text = await response.Content.ReadAsStringAsync(ct);
                RulesProblem = ReasonFrom(text) ?? "сервер отказал в рукопожатии";
                throw new InvalidOperationException(RulesProblem);
            }
            var shake = await ReadAsync<HandshakeResponse>(response, ct);
            ServerId = shake.Server ?? "";
            // A missing rules object means no problem; a rules object with ok false and no reason
            // gets the fixed fallback text.
            if (shake.Rules is { Ok: false }) RulesProblem = shake.Rules.Reason ?? "файл инструкций не найден";
            // Only the local bridge's id is pushed to SessionKeys; remote ids are kept on this
            // instance alone.
            if (!_remote) SessionKeys.SetServer(ServerId);
        } catch (Exception) when (!required) {
        }
    }
    /// <summary>
    /// Prefers rules.reason over a top-level error: {"rules":{"reason":"x"},"error":"y"} yields
    /// "x"; text that does not parse as JSON yields null.
    /// </summary>
    static string? ReasonFrom(string text) {
        try {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("rules", out var rules) && rules.TryGetProperty("reason", out var reason)) return reason.GetString();
            if (doc.RootElement.TryGetProperty("error", out var error)) return error.GetString();
        } catch (JsonException) { }
        return null;
    }
    /// <summary>
    /// Ignores log lines that do not begin with '{' after trimming, and JSON without ready true or
    /// an integer port.
    /// </summary>
    static void TryReadReady(string line, TaskCompletionSource<int> ready) {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('{')) return;
        try {
            using var doc = JsonDocument.Parse(trimmed);
            if (!doc.RootElement.TryGetProperty("ready", out var flag) || !flag.GetBoolean()) return;
            if (!doc.RootElement.TryGetProperty("port", out var portValue) || !portValue.TryGetInt32(out int port)) return;
            ready.TrySetResult(port);
        } catch (JsonException) { }
    }
    /// <summary>
    /// Returns the whole captured stderr, trimmed, or a fixed phrase when nothing was captured.
    /// </summary>
    static string LastLines(StringBuilder errors) {
        lock (errors) {
            var text = errors.ToString().Trim();
            return text.Length == 0 ? "без подробностей" : text;
        }
    }
    static void TryKill(Process process) {
        // Kill(true) ends the whole process tree; the Process object is disposed even when killing
        // throws.
        try { if (!process.HasExited) process.Kill(true); } catch { } finally { process.Dispose(); }
    }
    /// <summary>
    /// Search order: node\node.exe and node.exe beside the app, then each PATH entry with
    /// surrounding quotes stripped, then Program Files\nodejs; entries that Path.Combine rejects
    /// are skipped.
    /// </summary>
    static string? FindNode() {
        foreach (var candidate in new[] {
            Path.Combine(AppContext.BaseDirectory, "node", "node.exe"),
            Path.Combine(AppContext.BaseDirectory, "node.exe")
        }) {
            if (File.Exists(candidate)) return candidate;
        }
        var pathParts = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in pathParts) {
            try {
                var candidate = Path.Combine(part.Trim('"'), "node.exe");
                if (File.Exists(candidate)) return candidate;
            } catch (ArgumentException) { }
        }
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
        return File.Exists(installed) ? installed : null;
    }
    /// <summary>
    /// Tries bridge\server.mjs beside the app, then walks up from the base directory through up to
    /// 8 levels, depth 0 being the base directory itself.
    /// </summary>
    static string? FindBridgeScript() {
        var beside = Path.Combine(AppContext.BaseDirectory, "bridge", "server.mjs");
        if (File.Exists(beside)) return beside;
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (int depth = 0; depth < 8 && directory is not null; directory = directory.Parent, depth++) {
            var candidate = Path.Combine(directory.FullName, "bridge", "server.mjs");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
    static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class =>
        Deserialize<T>(await ReadTextAsync(response, ct));
    /// <summary>
    /// On failure the message comes from a non-blank JSON error field, else the raw body, else the
    /// numeric status; an empty 500 reply becomes a message quoting 500.
    /// </summary>
    static async Task<string> ReadTextAsync(HttpResponseMessage response, CancellationToken ct) {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) {
            var message = text;
            try {
                var error = JsonSerializer.Deserialize<ErrorResponse>(text, Json);
                if (!string.IsNullOrWhiteSpace(error?.Error)) message = error.Error;
            } catch (JsonException) { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"мост ответил кодом {(int)response.StatusCode}" : message);
        }
        return text;
    }
    public async Task<IReadOnlyList<SessionInfo>> GetSessionsAsync(int limit, CancellationToken ct = default) =>
        ParseSessions(await GetSessionsTextAsync(limit, ct));
    /// <summary>
    /// Returns raw JSON so callers can keep or forward the text and parse it later with
    /// ParseSessions.
    /// </summary>
    public async Task<string> GetSessionsTextAsync(int limit, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"sessions?limit={limit}", ct);
        return await ReadTextAsync(response, ct);
    }
    /// <summary>
    /// Expects an object with a sessions array; a missing array gives an empty list, while a JSON
    /// null body throws from Deserialize.
    /// </summary>
    public static IReadOnlyList<SessionInfo> ParseSessions(string text) =>
        Deserialize<SessionsResponse>(text).Sessions ?? [];
    /// <summary>
    /// Expects a bare JSON array rather than the wrapped object; a JSON null gives an empty list.
    /// </summary>
    public static IReadOnlyList<SessionInfo> ParseSessionsArray(string json) =>
        JsonSerializer.Deserialize<List<SessionInfo>>(json, Json) ?? [];
    public static IReadOnlyList<StreamEvent> ParseEventArray(string json) =>
        JsonSerializer.Deserialize<List<StreamEvent>>(json, Json) ?? [];
    /// <summary>
    /// A JSON null yields a default StreamEvent instead of null.
    /// </summary>
    public static StreamEvent ParseEvent(string json) =>
        JsonSerializer.Deserialize<StreamEvent>(json, Json) ?? new StreamEvent();
    /// <summary>
    /// Builds a separate client with no timeout for long-lived reads, sharing base address, cookies
    /// and token, and runs its own non-required handshake; the caller owns and must dispose it.
    /// </summary>
    public async Task<HttpClient> CreateStreamClientAsync(CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        var stream = new HttpClient(CreateHandler(), true) {
            BaseAddress = http.BaseAddress,
            Timeout = Timeout.InfiniteTimeSpan
        };
        stream.DefaultRequestHeaders.Add("X-Orchestratus-Token", TokenHeader);
        await ReadHandshakeAsync(stream, ct);
        return stream;
    }
    public async Task SelectAsync(string key, string sessionId, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        // Session ids in paths are escaped so an id like "a/b" becomes "a%2Fb" and stays one path
        // segment.
        using var response = await http.PostAsJsonAsync("select", new { key, sessionId }, Json, ct);
        // The parsed reply is discarded; the call exists to surface a non-success status or an
        // empty body as an exception.
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task AnswerApprovalAsync(string sessionId, string id, string answer, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(sessionId)}/approval", new { id, answer }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task RenameAsync(string id, string title, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/title", new { title }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task SetArchivedAsync(string id, bool value, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/archive", new { value }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task SetUnreadAsync(string id, bool value, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/unread", new { value }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task SetGroupAsync(string id, string group, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/group", new { group }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task<int> RenameGroupAsync(string from, string to, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync("groups/rename", new { from, to }, Json, ct);
        return (await ReadAsync<ChangedResponse>(response, ct)).Changed;
    }
    public async Task<int> AssignGroupAsync(IReadOnlyList<string> ids, string group, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        // Ids are reduced with SessionKeys.Bare before sending, unlike the single-session
        // endpoints, which send the id as given; the reply carries how many sessions changed.
        using var response = await http.PostAsJsonAsync("groups/assign", new { group, ids = ids.Select(SessionKeys.Bare).ToList() }, Json, ct);
        return (await ReadAsync<ChangedResponse>(response, ct)).Changed;
    }
    public async Task SetFavoriteAsync(string id, bool value, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/favorite", new { value }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task<CreatedSession> CreateSessionAsync(string? title, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync("sessions", new { title }, Json, ct);
        return await ReadAsync<CreatedSession>(response, ct);
    }
    public async Task<string> SendAsync(string id, string text, string mode, string? tools, string? sendMode, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/send", new { text, mode, tools, send = sendMode }, Json, ct);
        // Returns the server's action string, which falls back to "started" when the reply has no
        // action field.
        return (await ReadAsync<OkResponse>(response, ct)).Action;
    }
    public async Task StopAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/stop", new { }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task ReleaseAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/release", new { }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task EraseMessagesAsync(string id, IReadOnlyList<DeleteRef> blocks, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/erase", new { blocks }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task DeleteAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/delete", new { }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task<string> PackAsync(string id, CancellationToken ct = default) {
        // Uses a throwaway client with a three-minute timeout, disposed when the call ends; the
        // raw pack JSON is returned untouched.
        using var http = await CreateSlowClientAsync(ct);
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/pack", ct);
        return await ReadTextAsync(response, ct);
    }
    public async Task<CreatedSession> ImportAsync(string pack, CancellationToken ct = default) {
        using var http = await CreateSlowClientAsync(ct);
        // The pack text is posted verbatim as a UTF-8 JSON body, so output from PackAsync can be
        // fed straight back in.
        using var content = new StringContent(pack, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("sessions/pack", content, ct);
        return await ReadAsync<CreatedSession>(response, ct);
    }
    public async Task RetireAsync(string id, CancellationToken ct = default) {
        using var http = await CreateSlowClientAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/retire", new { }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task<string> GetDraftAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/draft", ct);
        // A reply without text gives an empty string.
        return (await ReadAsync<DraftResponse>(response, ct)).Text ?? "";
    }
    public async Task<bool> SaveDraftAsync(string id, string text, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/draft", new { text }, Json, ct);
        // Returns the server's changed flag for the saved draft.
        return (await ReadAsync<DraftResponse>(response, ct)).Changed;
    }
    public async Task<IReadOnlyDictionary<string, string>> GetDraftsAsync(CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync("drafts", ct);
        return (await ReadAsync<DraftsResponse>(response, ct)).Drafts ?? new();
    }
    /// <summary>
    /// Each call gets a new client sharing the main base address, cookies and token header but with
    /// no handshake of its own.
    /// </summary>
    async Task<HttpClient> CreateSlowClientAsync(CancellationToken ct) {
        var http = await EnsureStartedAsync(ct);
        return new HttpClient(CreateHandler(), true) {
            BaseAddress = http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(3),
            DefaultRequestHeaders = { { "X-Orchestratus-Token", TokenHeader } }
        };
    }
    public async Task<IReadOnlyList<StreamEvent>> GetEventsAsync(string id, CancellationToken ct = default) =>
        ParseEvents(await GetEventsTextAsync(id, ct));
    public async Task<string> GetEventsTextAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/events", ct);
        return await ReadTextAsync(response, ct);
    }
    /// <summary>
    /// Same wrapping rule as ParseSessions: a missing events array gives an empty list.
    /// </summary>
    public static IReadOnlyList<StreamEvent> ParseEvents(string text) =>
        Deserialize<EventsResponse>(text).Events ?? [];
    public async Task<ToolCall> GetCallAsync(string id, string callId, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/calls/{Uri.EscapeDataString(callId)}", ct);
        return await ReadAsync<ToolCall>(response, ct);
    }
    public async Task<SessionFile> ReadFileAsync(string id, string path, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        // The file path travels as an escaped query value, so separators and spaces in it reach
        // the server intact.
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/file?path={Uri.EscapeDataString(path)}", ct);
        return await ReadAsync<SessionFile>(response, ct);
    }
    public async Task WriteFileAsync(string id, string path, string text, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/file", new { path, text }, Json, ct);
        await ReadAsync<OkResponse>(response, ct);
    }
    public async Task<IReadOnlyList<string>> ReadOpenFilesAsync(string id, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"sessions/{Uri.EscapeDataString(id)}/files", ct);
        return (await ReadAsync<OpenFilesResponse>(response, ct)).Files ?? new();
    }
    public async Task<IReadOnlyList<string>> WriteOpenFilesAsync(string id, IReadOnlyList<string> files, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"sessions/{Uri.EscapeDataString(id)}/files", new { files }, Json, ct);
        return (await ReadAsync<OpenFilesResponse>(response, ct)).Files ?? new();
    }
    public async Task<long> GetBridgeMemoryAsync(CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync("stats", ct);
        // Reads the rss figure from stats; a reply without memory data gives 0.
        return (await ReadAsync<StatsResponse>(response, ct)).Memory?.Rss ?? 0;
    }
    public async Task<int> GetInboundCountAsync(CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync("stats", ct);
        // Reads the remote count from the same stats endpoint used for memory.
        return (await ReadAsync<StatsResponse>(response, ct)).Remote;
    }
    public async Task<IReadOnlyList<InboundClient>> GetInboundClientsAsync(CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync("clients", ct);
        return (await ReadAsync<ClientsResponse>(response, ct)).Clients ?? [];
    }
    public async Task<int> DisconnectClientAsync(string clientId, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.PostAsJsonAsync($"clients/{Uri.EscapeDataString(clientId)}/disconnect", new { }, Json, ct);
        // Returns the closed count from the server's reply.
        return (await ReadAsync<DisconnectResponse>(response, ct)).Closed;
    }
    /// <summary>
    /// Shape of the handshake reply read by ReadHandshakeAsync.
    /// </summary>
    sealed class HandshakeResponse {
        [JsonPropertyName("client")] public string? Client { get; init; }
        [JsonPropertyName("server")] public string? Server { get; init; }
        [JsonPropertyName("rules")] public RulesReply? Rules { get; init; }
    }
    sealed class RulesReply {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("reason")] public string? Reason { get; init; }
    }
    sealed class SessionsResponse {
        [JsonPropertyName("sessions")] public List<SessionInfo>? Sessions { get; init; }
    }
    sealed class EventsResponse {
        [JsonPropertyName("events")] public List<StreamEvent>? Events { get; init; }
    }
    /// <summary>
    /// Missing fields deserialize to empty strings, so callers never see null id or title.
    /// </summary>
    public sealed class CreatedSession {
        [JsonPropertyName("sessionId")] public string SessionId { get; init; } = "";
        [JsonPropertyName("title")] public string Title { get; init; } = "";
    }
    sealed class DraftResponse {
        [JsonPropertyName("text")] public string? Text { get; init; }
        [JsonPropertyName("changed")] public bool Changed { get; init; }
    }
    sealed class DraftsResponse {
        [JsonPropertyName("drafts")] public Dictionary<string, string>? Drafts { get; init; }
    }
    sealed class StatsResponse {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("memory")] public StatsMemory? Memory { get; init; }
        [JsonPropertyName("remote")] public int Remote { get; init; }
    }
    public sealed class InboundClient {
        [JsonPropertyName("client")] public string Client { get; init; } = "";
        [JsonPropertyName("sessions")] public List<InboundSession> Sessions { get; init; } = [];
    }
    public sealed class InboundSession {
        [JsonPropertyName("running")] public bool Running { get; init; }
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("title")] public string Title { get; init; } = "";
    }
    sealed class ClientsResponse {
        [JsonPropertyName("clients")] public List<InboundClient>? Clients { get; init; }
    }
    sealed class DisconnectResponse {
        [JsonPropertyName("closed")] public int Closed { get; init; }
    }
    sealed class StatsMemory {
        [JsonPropertyName("rss")] public long Rss { get; init; }
    }
    /// <summary>
    /// Reply of the server endpoint; the number of log lines returned is set by the lines query
    /// value.
    /// </summary>
    public sealed class ServerCard {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("version")] public string Version { get; init; } = "";
        [JsonPropertyName("port")] public int Port { get; init; }
        [JsonPropertyName("clients")] public int Clients { get; init; }
        [JsonPropertyName("memory")] public ServerMemory? Memory { get; init; }
        [JsonPropertyName("caches")] public ServerCaches? Caches { get; init; }
        [JsonPropertyName("log")] public ServerLog? Log { get; init; }
    }
    public sealed class ServerMemory {
        [JsonPropertyName("rss")] public long Rss { get; init; }
        [JsonPropertyName("heapUsed")] public long HeapUsed { get; init; }
    }
    public sealed class ServerCaches {
        [JsonPropertyName("events")] public int Events { get; init; }
        [JsonPropertyName("messages")] public int Messages { get; init; }
    }
    public sealed class ServerLog {
        [JsonPropertyName("size")] public long Size { get; init; }
        [JsonPropertyName("path")] public string Path { get; init; } = "";
        [JsonPropertyName("lines")] public List<string> Lines { get; init; } = [];
    }
    sealed class OpenFilesResponse {
        [JsonPropertyName("files")] public List<string>? Files { get; init; }
    }
    public async Task<ServerCard> GetServerCardAsync(int lines, CancellationToken ct = default) {
        var http = await EnsureStartedAsync(ct);
        using var response = await http.GetAsync($"server?lines={lines}", ct);
        return await ReadAsync<ServerCard>(response, ct);
    }
    /// <summary>
    /// Action defaults to "started" when the reply omits it, which SendAsync passes through.
    /// </summary>
    sealed class OkResponse {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("action")] public string Action { get; init; } = "started";
    }
    sealed class ChangedResponse {
        [JsonPropertyName("changed")] public int Changed { get; init; }
    }
    sealed class ErrorResponse {
        [JsonPropertyName("error")] public string? Error { get; init; }
    }
    /// <summary>
    /// Throws when the body is the JSON literal null, so typed reads never return null.
    /// </summary>
    static T Deserialize<T>(string text) where T : class =>
        JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException("мост вернул пустой ответ");
    /// <summary>
    /// _http is cleared first so IsRunning turns false at once. Only the local bridge is asked to
    /// shut down (a remote one is left to others; its callers say bye first). That request blocks
    /// this thread for up to 2.5 seconds, and its result and any error are ignored.
    /// </summary>
    void Stop() {
        var http = _http;
        _http = null;
        if (http is not null) {
            if (!_remote) try { http.PostAsync("shutdown", null).Wait(2500); } catch { }
            http.Dispose();
        }
        // A remote client never has a process, so it returns here after dropping its HttpClient.
        if (_process is null) return;
        TryKill(_process);
        _process = null;
    }
    /// <summary>
    /// After disposal IsRunning is false, so a later request would start or connect again through
    /// EnsureStartedAsync.
    /// </summary>
    public void Dispose() => Stop();
}
