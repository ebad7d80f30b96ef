using System.Runtime.CompilerServices;

namespace CpuTool.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before any
/// test runs, so the stores and state files never touch a real profile.
/// </summary>
internal static class TestProfile
{
    [ModuleInitializer]
    internal static void Init()
    {
        string root = Path.Combine(Path.GetTempPath(), "cputool-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", root);
    }

    /// <summary>The file of that name that a store wrote somewhere under the profile.</summary>
    public static string FindFile(string fileName) =>
        Directory.GetFiles(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            fileName,
            SearchOption.AllDirectories).Single();
}

/// <summary>Tests that read or write files of the shared temporary profile run one at a time.</summary>
[CollectionDefinition("Profile", DisableParallelization = true)]
public sealed class ProfileCollection
{
}
