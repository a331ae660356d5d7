/*
 * Drives AppUpdateService against a LoopbackUpdateServer. The constructor puts the server's
 * address into the UrlEnvVar environment variable, and Dispose clears it again. Publish puts a
 * random package on the server, with an update-lite.json manifest that describes it and holds the
 * package's real SHA-256 unless a test overrides it. The check tests cover a newer version, the
 * same version, a minVersion the running version does not meet, and a closed server. The download
 * tests go through DownloadAsync and end as Failed, Postponed or Canceled.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EvvoDex.Services;
using UpdateServer;
using Xunit;

namespace EvvoDex.Tests;

public sealed class AppUpdateServiceTests : IDisposable
{
    private readonly LoopbackUpdateServer _server = new();
    /// <summary>
    /// 300,000 random bytes give each test instance a distinct package, whose hash Publish
    /// computes.
    /// </summary>
    private readonly byte[] _package = RandomNumberGenerator.GetBytes(300_000);

    public AppUpdateServiceTests() =>
        Environment.SetEnvironmentVariable(AppUpdateService.UrlEnvVar, _server.BaseUri.ToString());

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppUpdateService.UrlEnvVar, null);
        _server.Dispose();
    }

    private void Publish(string version, string? minVersion = null, string? sha256 = null)
    {
        _server.Put("pkg/EvvoDexLite.exe", _package);
        _server.Put("update-lite.json", JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, minVersion, changelog = "Исправления", url = "pkg/EvvoDexLite.exe",
            size = _package.Length, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(_package)),
        }));
    }

    [Fact]
    public async Task NewerVersion_IsAvailable()
    {
        Publish("1.4.0");
        var r = await new AppUpdateService().CheckForUpdateDetailedAsync();
        Assert.Equal(UpdateCheckStatus.Available, r.Status);
        Assert.Equal("1.4.0", r.Info!.NewVersion.ToString(3));
        Assert.Equal("Исправления", r.Info.Changelog);
        Assert.Equal(_package.Length, r.Info.SizeBytes);
    }

    [Fact]
    public async Task SameVersion_IsUpToDate()
    {
        Publish(AppVersion.Current);
        var r = await new AppUpdateService().CheckForUpdateDetailedAsync();
        Assert.Equal(UpdateCheckStatus.UpToDate, r.Status);
        Assert.Null(r.Info);
    }

    [Fact]
    public async Task ConstraintExcludingThisVersion_IsRejected()
    {
        Publish("1.4.0", minVersion: "1.3.200");
        var r = await new AppUpdateService().CheckForUpdateDetailedAsync();
        Assert.True(r.IsRejected);
        Assert.Null(r.Info);
        Assert.Contains("1.3.200", r.Message);
    }

    [Fact]
    public async Task NoServer_Fails()
    {
        // Closing the listener before the check leaves nothing answering at BaseUri.
        _server.Dispose();
        var r = await new AppUpdateService().CheckForUpdateDetailedAsync();
        Assert.Equal(UpdateCheckStatus.Failed, r.Status);
        Assert.NotEmpty(r.Message);
    }

    // Every handler here answers false, so no test can reach the exe swap even if a check regresses.
    private async Task<UpdateApplyResult> DownloadAsync(Func<bool> canApply, Action<int>? progress = null, CancellationToken ct = default)
    {
        var info = await new AppUpdateService().CheckForUpdateAsync(null);
        return await new AppUpdateService().DownloadAndApplyAsync(info!, null, progress, null, canApply, ct);
    }

    [Fact]
    public async Task HashMismatch_FailsBeforeStart()
    {
        // A well-formed hex hash that differs from the package's makes verification fail.
        Publish("1.4.0", sha256: new string('0', 64));
        bool asked = false;
        // The lambda sets asked and returns false, so the assert shows that the mismatch ends the
        // download before the handler is consulted.
        Assert.Equal(UpdateApplyResult.Failed, await DownloadAsync(() => !(asked = true)));
        Assert.False(asked);
    }

    [Fact]
    public async Task HandlerFalse_Postpones()
    {
        Publish("1.4.0");
        Assert.Equal(UpdateApplyResult.Postponed, await DownloadAsync(() => false));
    }

    [Fact]
    public async Task CancelDuringDownload_IsCanceled()
    {
        Publish("1.4.0");
        using var cts = new CancellationTokenSource();
        bool asked = false;
        // The first progress report cancels the token, so the download stops with Canceled and
        // never gets as far as the handler.
        Assert.Equal(UpdateApplyResult.Canceled, await DownloadAsync(() => !(asked = true), _ => cts.Cancel(), cts.Token));
        Assert.False(asked);
    }
}
