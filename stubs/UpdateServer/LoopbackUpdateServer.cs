// Stand-in for the update server: serves update-lite.json and packages over HTTP on 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace UpdateServer;

/// <summary>Serves the files put into it by name under <see cref="BaseUri"/>; anything else is 404.</summary>
public sealed class LoopbackUpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _files = new();

    public Uri BaseUri { get; }

    public LoopbackUpdateServer()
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

    public void Put(string name, byte[] body) => _files[name] = body;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try
            {
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            catch { ctx.Response.Abort(); }
        }
    }

    public void Dispose() => _listener.Close();
}
