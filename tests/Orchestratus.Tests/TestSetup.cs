using System.Runtime.CompilerServices;
using Xunit;

// Stores are static or read process-wide settings (SessionKeys.ServerId, environment overrides),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Orchestratus.Tests;

static class TestSetup
{
    // Every store keeps its file under LocalApplicationData/Orchestratus; on Linux that folder
    // follows XDG_DATA_HOME, so the tests never touch the user's own files.
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "orchestratus-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public static string TempFile(string name) =>
        Path.Combine(Path.GetTempPath(), "orchestratus-tests-" + Guid.NewGuid().ToString("N"), name);
}
