using System.Runtime.CompilerServices;

// AppSettings is process-wide, so tests that set it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OceanMonitor2.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points ApplicationData at a temporary folder before AppSettings and ApiService first read it,
    /// so settings and saved credentials stay out of the user's real folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        // GetFolderPath answers "" for a folder that does not exist, so it is made first.
        string dir = Directory.CreateTempSubdirectory("oceanmonitor-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("APPDATA", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
    }
}
