/*
 * Checks whether the cloud endpoint is reachable by opening a TCP connection with a timeout, then
 * turns the raw probe outcome into a reason code and a readable detail. The endpoint is
 * sheets.googleapis.com:443 unless an environment variable overrides it. ProbeAsync never throws:
 * an exception from the probe becomes an Unknown result. IsCloudReachableAsync keeps only the
 * Reachable flag.
 */
using System.Threading;

namespace EvvoDex.Services;

/// <summary>
/// Holds one probe outcome, and ToString formats it for logs, e.g. "OK (35 мс)" or "DnsFailure: DNS
/// не резолвит host (12 мс)".
/// </summary>
public sealed class CloudProbeResult
{
    public bool Reachable { get; set; }
    public CloudUnreachableReason Reason { get; set; }
    public string Detail { get; set; } = "";
    public TimeSpan Elapsed { get; set; }
    public override string ToString() => Reachable
        ? $"OK ({Elapsed.TotalMilliseconds:0} мс)"
        : $"{Reason}: {Detail} ({Elapsed.TotalMilliseconds:0} мс)";
}

public static class CloudConnectivityCheck
{
    private const string ProbeHost = "sheets.googleapis.com";
    private const int ProbePort = 443;
    // Переменная окружения "хост:порт" перекрывает адрес проверки (стенд без сети, тесты).
    private const string ProbeEnvVar = "KKT_CLOUD_PROBE_ENDPOINT";

    public static async Task<CloudProbeResult> ProbeAsync(int timeoutMs = 2000)
    {
        var (host, port) = ResolveEndpoint();
        TcpProbeResult raw;
        try
        {
            raw = await TcpProbe.ProbeAsync(host, port, timeoutMs, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Elapsed is not set on this path, so it stays zero.
            return new CloudProbeResult
            {
                Reachable = false,
                Reason = CloudUnreachableReason.Unknown,
                Detail = ex.GetType().Name + ": " + ex.Message
            };
        }

        // Reachable is copied straight from raw.Ok and does not depend on which Reason the switch
        // below picks.
        var res = new CloudProbeResult { Elapsed = raw.Elapsed, Reachable = raw.Ok };
        switch (raw.Kind)
        {
            case TcpProbeKind.Ok:
                res.Reason = CloudUnreachableReason.Ok;
                res.Detail = $"TCP {host}:{port} OK";
                break;

            case TcpProbeKind.DnsFailure:
                res.Reason = CloudUnreachableReason.DnsFailure;
                res.Detail = $"DNS не резолвит {host}";
                break;

            case TcpProbeKind.Refused:
            // Unreachable counts as blocked only with NetworkUnreachable or HostUnreachable, while
            // Refused always does; an Unreachable carrying any other socket error goes to the
            // default branch as Unknown.
            case TcpProbeKind.Unreachable when raw.SocketError is System.Net.Sockets.SocketError.NetworkUnreachable
                                                   or System.Net.Sockets.SocketError.HostUnreachable:
                res.Reason = CloudUnreachableReason.TcpBlocked;
                res.Detail = "TCP заблокирован: " + raw.SocketError.ToString();
                break;

            case TcpProbeKind.Timeout:
                // A Timeout is a silent drop whether or not it carries SocketError.TimedOut. Without
                // it, the caller's timeoutMs is named as the cause.
                if (raw.SocketError == System.Net.Sockets.SocketError.TimedOut)
                {
                    res.Reason = CloudUnreachableReason.Timeout;
                    res.Detail = "TCP timeout: " + raw.SocketError.ToString();
                }
                else
                {
                    res.Reason = CloudUnreachableReason.Timeout;
                    res.Detail = $"TCP timeout {timeoutMs} мс";
                }
                break;

            default:
                res.Reason = CloudUnreachableReason.Unknown;
                // Without a socket error, only the probe's message is kept as the detail.
                res.Detail = raw.SocketError.HasValue ? $"{raw.SocketError}: {raw.Message}" : raw.Message;
                break;
        }
        return res;
    }

    /// <summary>
    /// Splits at the last colon, e.g. "localhost:8443" gives ("localhost", 8443).
    /// </summary>
    private static (string Host, int Port) ResolveEndpoint()
    {
        var env = Environment.GetEnvironmentVariable(ProbeEnvVar)?.Trim();
        var colon = env?.LastIndexOf(':') ?? -1;
        // colon > 0 rejects an empty host such as ":443", and a port that does not parse as an int
        // also falls back to the built-in endpoint.
        if (colon > 0 && int.TryParse(env![(colon + 1)..], out var port))
            return (env[..colon], port);
        return (ProbeHost, ProbePort);
    }

    /// <summary>
    /// Для обратной совместимости: возвращает только bool.
    /// </summary>
    public static async Task<bool> IsCloudReachableAsync(int timeoutMs = 2000)
    {
        // The same timeout is passed through, so both entry points probe identically.
        var r = await ProbeAsync(timeoutMs).ConfigureAwait(false);
        return r.Reachable;
    }
}
