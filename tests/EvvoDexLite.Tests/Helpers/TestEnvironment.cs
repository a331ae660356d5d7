using System.Runtime.CompilerServices;
using Xunit;

// Tests share one process and the program keeps static state and files under its data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoDex.Tests.Helpers;

/// <summary>Points HOME and XDG_CONFIG_HOME (what ApplicationData resolves to on Linux) at a temporary folder.</summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "evvodex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        // No test reaches the internet: HTTP to any non-local host (the program's clock check against
        // Google, for one) goes to a closed loopback port and fails at once; 127.0.0.1 stays direct.
        System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:9", BypassOnLocal: true);
    }

    /// <summary>The folder Environment.SpecialFolder.ApplicationData now resolves to.</summary>
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>A fresh empty folder for one test.</summary>
    public static string NewTempDir()
    {
        var dir = Path.Combine(Root, "tmp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
