/*
 * Drives KkmApiClient against an in-process LoopbackKkmServer through the task cycle of next-task
 * status, take and complete. xUnit builds a new instance for each test, so each test gets its own
 * server, its own client and one registered register. Dispose clears the URL variable again; the
 * variable is process-wide, and later tests run in the same process. One test also prints the
 * taken correction task on a register from FakeKkt, which joins the API client to KktFacade from
 * task to printed document.
 */
using System.Text;
using System.Text.Json.Nodes;
using AddIn;
using EvvoDex.Services.KkmApi;
using EvvoDex.Tests.Helpers;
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
        // The variable must hold the server's address before the client is built, because every
        // request in these tests is expected to reach _server.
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
        // Only Token changes. The server knows just tok-1, so the reply is Unauthorized and its
        // error text names the unknown token.
        var r = await _client.GetNextTaskAsync(_creds with { Token = "other" }, default);
        Assert.Equal(KkmNextTaskStatus.Unauthorized, r.Status);
        Assert.Contains("unknown token", r.Error);
    }

    [Fact]
    public async Task UnboundKkt_IsNotBound()
    {
        // A valid token on a register added with bound: false yields NotBound, not Unauthorized.
        _server.AddKkt("0000000002", Inn, "tok-2", bound: false);
        var r = await _client.GetNextTaskAsync(new KkmApiCredentials("0000000002", Inn, "tok-2"), default);
        Assert.Equal(KkmNextTaskStatus.NotBound, r.Status);
    }

    [Fact]
    public async Task CorrectionTask_PrintedOnTheKktAndCompleted()
    {
        _server.Enqueue(Rnm, "t1", """
            {"type":"correction-checks","args":{"checks":[{"operationType":"Приход","basisType":"Самостоятельно",
             "correctionId":"E-7","basisDate":"2026-01-26","basisNumber":"-","descritpion":"Не пробит чек",
             "cashier":"Иванова","paymentType":"Наличный","productName":"Кофе","count":2,"price":100,"nds":"НДС 20%"}]}}
            """);
        var next = await _client.GetNextTaskAsync(_creds, default);
        Assert.Equal((KkmNextTaskStatus.HasTask, "t1"), (next.Status, next.TaskId));
        var task = await _client.TakeTaskAsync(_creds, next.TaskId!, default);
        Assert.True(CorrectionChecksTask.IsCorrectionTask(task.Type));

        var (kkt, drv, snap) = await FakeKkt.ConnectAsync();
        var printed = 0;
        foreach (var req in CorrectionChecksTask.Parse(task.Args))
        {
            // The FFD flag comes from the connected register's snapshot, because the task JSON
            // carries no such field.
            req.IsFfd12OrHigher = snap.IsFfd12OrHigher;
            if (await kkt.PrintCorrectionReceiptAsync(req, FakeKkt.Log)) printed++;
        }
        await _client.CompleteTaskAsync(_creds, task.Id,
            new JsonObject { ["state"] = "success", ["checksCount"] = printed, ["type"] = task.Type }.ToJsonString(), null, null, default);

        var doc = drv.Documents.Last();
        Assert.Equal(FnDocType.Correction, doc.Type);
        // The task's count 2 times its price 100 gives 200 in tag 1031.
        Assert.Equal(200m, doc.Tag(1031));
        // JsonObject keeps insertion order, so the exact string comparison holds. checksCount is 1
        // because the one check printed.
        Assert.Equal("{\"state\":\"success\",\"checksCount\":1,\"type\":\"correction-checks\"}", _server.Completed["t1"].Output);
        Assert.Equal(KkmNextTaskStatus.NoTask, (await _client.GetNextTaskAsync(_creds, default)).Status);
    }

    [Fact]
    public async Task LongOutput_IsCutToTheServiceLimit()
    {
        _server.Enqueue(Rnm, "t2", "{\"type\":\"unknown\"}");
        await _client.TakeTaskAsync(_creds, "t2", default);
        // Each repeat is 12 Cyrillic letters at 2 UTF-8 bytes each plus 2 spaces, or 26 bytes, so
        // the reason alone is 520 bytes. The trailing ellipsis asserted below shows that the
        // output was cut.
        var reason = string.Concat(Enumerable.Repeat("ошибка печати ", 20));
        await _client.CompleteTaskAsync(_creds, "t2",
            new JsonObject { ["state"] = "error", ["reason"] = reason, ["checksCount"] = 0 }.ToJsonString(), null, null, default);

        var output = _server.Completed["t2"].Output;
        Assert.True(Encoding.UTF8.GetByteCount(output) <= KkmApiClient.MaxOutputBytes);
        var sent = JsonNode.Parse(output)!;
        Assert.Equal("error", sent["state"]!.ToString());
        Assert.EndsWith("…", sent["reason"]!.ToString());
        // TrimEnd drops the ellipsis, so what remains must be an exact prefix of the original
        // reason. The JsonNode.Parse above shows that the cut still left valid JSON.
        Assert.StartsWith(sent["reason"]!.ToString().TrimEnd('…'), reason);
    }

    [Fact]
    public async Task RefusedComplete_ThrowsWithStatus()
    {
        // This id was never enqueued or taken, so the server refuses with 404 and the client
        // carries that code in KkmApiException.
        var ex = await Assert.ThrowsAsync<KkmApiException>(() =>
            _client.CompleteTaskAsync(_creds, "never-taken", "{\"state\":\"success\"}", null, null, default));
        Assert.Equal(404, ex.StatusCode);
    }
}
