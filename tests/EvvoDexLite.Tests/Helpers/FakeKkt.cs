using System.Reflection;
using AddIn;
using EvvoDex.Models;
using EvvoDex.Services;

namespace EvvoDex.Tests.Helpers;

/// <summary>
/// Hands the driver stand-in (stubs/AtolFptr10) to the program's AtolFptr10Service in place of the
/// COM object AddIn.Fptr10, and connects a KktFacade to it the way the main window does.
/// </summary>
internal static class FakeKkt
{
    /// <summary>The driver log lines of the current test process (read them when a test fails).</summary>
    public static readonly List<string> LogLines = new();

    public static void Log(string line)
    {
        lock (LogLines) LogLines.Add(line);
    }

    /// <summary>Puts the stand-in into the service's private driver field, so CreateIfNeeded keeps it.</summary>
    public static Fptr10 Attach(AtolFptr10Service svc, Fptr10? driver = null)
    {
        driver ??= new Fptr10();
        typeof(AtolFptr10Service).GetField("_fptr", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(svc, driver);
        return driver;
    }

    /// <summary>Adds a fiscal document numbered next, its number (1040) and date (1012) first.</summary>
    public static void AddDocument(this Fptr10 d, FnDocType type, DateTime at, params FnTag[] tags) =>
        d.Documents.Add(new FnDocument(d.Documents.Count + 1, type, at, [new(1040, d.Documents.Count + 1), new(1012, at), .. tags]));

    /// <summary>A facade connected by IP to a stand-in set up by <paramref name="setup"/>, and the snapshot it read.</summary>
    public static async Task<(KktFacade Kkt, Fptr10 Driver, KktSnapshot Snap)> ConnectAsync(Action<Fptr10>? setup = null)
    {
        var driver = new Fptr10();
        setup?.Invoke(driver);
        var kkt = new KktFacade();
        Attach(kkt.Service, driver);
        var snap = await kkt.ConnectByIpAsync(Log, driver.IpAddress, driver.IpPort);
        return (kkt, driver, snap);
    }
}
