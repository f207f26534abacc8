using System.Runtime.CompilerServices;

namespace TVBrowser.Tests;

internal static class Isolation
{
    /// <summary>
    /// The program keeps its data, caches and settings under the user's local data folder: the tests
    /// get a folder of their own, so they neither read nor change the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void OwnDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tvbrowser-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        };
    }
}
