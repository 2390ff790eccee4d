/*
 * Starts the bridge script server.mjs under node as a child process for one test, giving it a
 * fresh data folder, a random token, a turn time and, if given, a remote-access file through
 * environment variables. It then blocks until the script prints its first line, which is JSON
 * holding the port. Tests build clients with Client and wait for slow results with Until, and
 * Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Text.Json;
using Orchestratus.Core.Sessions;

namespace Orchestratus.Tests;

/// <summary>The bridge stand-in (stubs/bridge/server.mjs) run with node on loopback, with its own data folder.</summary>
sealed class BridgeProcess : IDisposable
{
    readonly Process _process;

    public BridgeProcess(string? remoteFile = null)
    {
        Data = TestSetup.TempFile("bridge");
        var start = new ProcessStartInfo("node", $"\"{Script()}\" --version=test")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.Environment["ORCHESTRATUS_BRIDGE_DATA"] = Data;
        start.Environment["ORCHESTRATUS_TOKEN"] = Token;
        start.Environment["ORCHESTRATUS_BRIDGE_TURN_MS"] = "600";
        if (remoteFile != null) start.Environment["ORCHESTRATUS_REMOTE_FILE"] = remoteFile;
        _process = Process.Start(start)!;
        // ReadLine blocks until the script's first line arrives; null means the process ended
        // first, so its stderr becomes the exception message.
        var ready = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(_process.StandardError.ReadToEnd());
        Address = "127.0.0.1:" + JsonDocument.Parse(ready).RootElement.GetProperty("port").GetInt32();
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Token is already set when the
    /// environment is filled. It is 32 uppercase hex digits.
    /// </summary>
    public string Token { get; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
    public string Address { get; }
    public string Data { get; }

    /// <summary>
    /// Passing another token gives a client that presents that token instead.
    /// </summary>
    public SessionBridgeClient Client(string? token = null) => new(Address, token ?? Token);

    static string Script()
    {
        // Walks up from the test output folder through each parent until one holds
        // stubs/bridge/server.mjs.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var script = Path.Combine(folder.FullName, "stubs", "bridge", "server.mjs");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("stubs/bridge/server.mjs");
    }

    /// <summary>Polls until the check holds, for up to five seconds.</summary>
    public static async Task Until(Func<Task<bool>> check)
    {
        var clock = Stopwatch.StartNew();
        // The check runs once before any wait. It throws only after a false check made more than
        // five seconds in, polling every 50 ms.
        while (!await check())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(5)) throw new TimeoutException("условие не наступило");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes. Its exceptions, such as when the process has
        // already exited, are swallowed so the handle is still released.
        try { _process.Kill(true); } catch { }
        _process.Dispose();
    }
}
