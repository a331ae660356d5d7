// Stand-in for the KKM service (the cloud task channel): GET api/tasks/next, POST api/tasks/do/{id},
// POST api/tasks/complete/{id} over an in-memory task queue, on 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace KkmServer;

/// <summary>
/// Registers are known by "РНМ ИНН токен" in the authorization header. A test registers them and
/// queues their tasks; the service hands out the oldest queued task, gives its input once taken,
/// and records what each completion sends.
/// </summary>
public sealed class LoopbackKkmServer : IDisposable
{
    /// <summary>The service's limit for the output part, in UTF-8 bytes.</summary>
    public const int MaxOutputBytes = 95;

    public sealed record Completion(string Output, byte[]? Upload, string? UploadFileName);

    private sealed class Kkt
    {
        public required string Inn, Token;
        public bool Bound = true;
        public readonly List<(string Id, string Input)> Queue = new();
        public readonly HashSet<string> Taken = new();
    }

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Kkt> _kkts = new();
    private readonly object _lock = new();

    public Uri BaseUri { get; }
    /// <summary>Completed tasks by id.</summary>
    public ConcurrentDictionary<string, Completion> Completed { get; } = new();

    public LoopbackKkmServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void AddKkt(string rnm, string inn, string token, bool bound = true)
    {
        lock (_lock) _kkts[rnm] = new Kkt { Inn = inn, Token = token, Bound = bound };
    }

    /// <summary>Queues a task for the register; <paramref name="inputJson"/> is its {type, args}.</summary>
    public void Enqueue(string rnm, string taskId, string inputJson)
    {
        lock (_lock) _kkts[rnm].Queue.Add((taskId, inputJson));
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try
            {
                using var ms = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(ms);
                var (code, body) = Handle(ctx.Request, ms.ToArray());
                ctx.Response.StatusCode = code;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                ctx.Response.Close();
            }
            catch { ctx.Response.Abort(); }
        }
    }

    private (int, string?) Handle(HttpListenerRequest req, byte[] body)
    {
        var parts = (req.Headers["authorization"] ?? "").Split(' ');
        lock (_lock)
        {
            if (parts.Length != 3 || !_kkts.TryGetValue(parts[0], out var kkt) || kkt.Inn != parts[1] || kkt.Token != parts[2])
                return (401, "{\"error\":\"unknown token\"}");
            if (!kkt.Bound)
                return (403, "{\"error\":\"kkt is not bound to a location\"}");

            var path = req.Url!.AbsolutePath.TrimStart('/');
            if (req.HttpMethod == "GET" && path == "api/tasks/next")
            {
                var next = kkt.Queue.FirstOrDefault(t => !kkt.Taken.Contains(t.Id));
                return next.Id == null ? (204, null) : (200, JsonSerializer.Serialize(new { taskId = next.Id }));
            }
            if (req.HttpMethod != "POST")
                return (405, null);
            if (path.StartsWith("api/tasks/do/"))
            {
                var id = Uri.UnescapeDataString(path["api/tasks/do/".Length..]);
                var task = kkt.Queue.FirstOrDefault(t => t.Id == id);
                if (task.Id == null) return (404, "{\"error\":\"no such task\"}");
                kkt.Taken.Add(id);
                return (200, task.Input);
            }
            if (path.StartsWith("api/tasks/complete/"))
            {
                var id = Uri.UnescapeDataString(path["api/tasks/complete/".Length..]);
                if (!kkt.Taken.Contains(id)) return (404, "{\"error\":\"task is not taken\"}");
                var form = ReadMultipart(req.ContentType, body);
                if (!form.TryGetValue("output", out var output))
                    return (400, "{\"error\":\"no output\"}");
                if (output.Data.Length > MaxOutputBytes)
                    return (400, "{\"error\":\"output is longer than 95 bytes\"}");
                try { JsonDocument.Parse(output.Data).Dispose(); }
                catch (JsonException) { return (400, "{\"error\":\"output is not JSON\"}"); }
                form.TryGetValue("upload", out var upload);
                Completed[id] = new Completion(Encoding.UTF8.GetString(output.Data), upload.Data, upload.FileName);
                kkt.Queue.RemoveAll(t => t.Id == id);
                kkt.Taken.Remove(id);
                return (200, "{}");
            }
            return (404, null);
        }
    }

    /// <summary>Parts of a multipart/form-data body by name: content bytes and file name.</summary>
    private static Dictionary<string, (byte[] Data, string? FileName)> ReadMultipart(string? contentType, byte[] body)
    {
        var result = new Dictionary<string, (byte[], string?)>();
        var b = (contentType ?? "").Split(';').Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?["boundary=".Length..].Trim('"');
        if (string.IsNullOrEmpty(b)) return result;
        var delim = Encoding.ASCII.GetBytes("--" + b);
        int pos = IndexOf(body, delim, 0);
        while (pos >= 0)
        {
            int start = pos + delim.Length;
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break; // closing delimiter
            start += 2; // CRLF after the delimiter
            int next = IndexOf(body, delim, start);
            if (next < 0) break;
            int headEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
            if (headEnd < 0 || headEnd > next) break;
            var headers = Encoding.UTF8.GetString(body, start, headEnd - start);
            var data = body[(headEnd + 4)..(next - 2)]; // the part ends with CRLF before the next delimiter
            string? Param(string name)
            {
                var key = " " + name + "=\"";
                int i = headers.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                return i < 0 ? null : headers[(i + key.Length)..headers.IndexOf('"', i + key.Length)];
            }
            if (Param("name") is { } partName) result[partName] = (data, Param("filename"));
            pos = next;
        }
        return result;
    }

    private static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        for (int i = from; i <= hay.Length - needle.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    public void Dispose() => _listener.Close();
}
