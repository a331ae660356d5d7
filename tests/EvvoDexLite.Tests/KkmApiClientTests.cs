using System.Text;
using System.Text.Json.Nodes;
using EvvoDex.Services.KkmApi;
using KkmServer;
using Xunit;

namespace EvvoDex.Tests;

public sealed class KkmApiClientTests : IDisposable
{
    private const string Rnm = "0000000001012345", Inn = "7700000000", Token = "tok-1";
    private readonly LoopbackKkmServer _server = new();
    private readonly KkmApiClient _client;
    private readonly KkmApiCredentials _creds = new(Rnm, Inn, Token);

    public KkmApiClientTests()
    {
        Environment.SetEnvironmentVariable(KkmApiClient.UrlEnvVar, _server.BaseUri.ToString());
        _client = new KkmApiClient(KkmApiClient.ResolveBaseUri("prod"));
        _server.AddKkt(Rnm, Inn, Token);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(KkmApiClient.UrlEnvVar, null);
        _client.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task NoTask_IsNoTask()
    {
        var r = await _client.GetNextTaskAsync(_creds, default);
        Assert.Equal(KkmNextTaskStatus.NoTask, r.Status);
    }

    [Fact]
    public async Task UnknownToken_IsUnauthorized()
    {
        var r = await _client.GetNextTaskAsync(_creds with { Token = "other" }, default);
        Assert.Equal(KkmNextTaskStatus.Unauthorized, r.Status);
        Assert.Contains("unknown token", r.Error);
    }

    [Fact]
    public async Task UnboundKkt_IsNotBound()
    {
        _server.AddKkt("0000000002", Inn, "tok-2", bound: false);
        var r = await _client.GetNextTaskAsync(new KkmApiCredentials("0000000002", Inn, "tok-2"), default);
        Assert.Equal(KkmNextTaskStatus.NotBound, r.Status);
    }

    [Fact]
    public async Task LongOutput_IsCutToTheServiceLimit()
    {
        _server.Enqueue(Rnm, "t2", "{\"type\":\"unknown\"}");
        await _client.TakeTaskAsync(_creds, "t2", default);
        var reason = string.Concat(Enumerable.Repeat("ошибка печати ", 20));
        await _client.CompleteTaskAsync(_creds, "t2",
            new JsonObject { ["state"] = "error", ["reason"] = reason, ["checksCount"] = 0 }.ToJsonString(), null, null, default);

        var output = _server.Completed["t2"].Output;
        Assert.True(Encoding.UTF8.GetByteCount(output) <= KkmApiClient.MaxOutputBytes);
        var sent = JsonNode.Parse(output)!;
        Assert.Equal("error", sent["state"]!.ToString());
        Assert.EndsWith("…", sent["reason"]!.ToString());
        Assert.StartsWith(sent["reason"]!.ToString().TrimEnd('…'), reason);
    }

    [Fact]
    public async Task RefusedComplete_ThrowsWithStatus()
    {
        var ex = await Assert.ThrowsAsync<KkmApiException>(() =>
            _client.CompleteTaskAsync(_creds, "never-taken", "{\"state\":\"success\"}", null, null, default));
        Assert.Equal(404, ex.StatusCode);
    }
}
