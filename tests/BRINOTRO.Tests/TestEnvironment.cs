using System.Runtime.CompilerServices;

// The program's services are process-wide singletons (config, router, transports, registry): test classes
// run one after another so that none sees another's settings.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BRINOTRO.Tests;

/// <summary>
/// The program keeps its files under ApplicationData and LocalApplicationData (on Linux XDG_CONFIG_HOME and
/// XDG_DATA_HOME), resolved once per process. Before any test touches them, both point at a temp folder,
/// so no test writes into the user's folders; the folder is deleted when the run ends. TMPDIR points into it
/// too: the named pipes (Unix sockets under the temp path, fixed at the first pipe) stay this run's own.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void RedirectAppFolders()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("brinotro-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(dir, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(dir, "config")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
