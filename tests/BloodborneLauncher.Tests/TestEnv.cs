using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BloodborneLauncher.Tests;

/// <summary>Gives the launcher's static paths a folder of their own before any test touches them:
/// its config folder (ApplicationData) and the bbport.ini it edits live under one temp root.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "nightwatch-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // Both folders must exist: .NET gives "" for ApplicationData when XDG_CONFIG_HOME is missing.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
    }

    /// <summary>A new empty folder under the temp root.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
