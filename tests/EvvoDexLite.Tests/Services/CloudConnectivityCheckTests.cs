/*
 * Points CloudConnectivityCheck at a local listener through KKT_CLOUD_PROBE_ENDPOINT. While the
 * listener is open the probe reports Ok; after Stop, the raw TcpProbe sees ConnectionRefused,
 * which the check reports as TcpBlocked. The finally block clears the variable so that later tests
 * in the process don't inherit it.
 */
using System.Net;
using System.Net.Sockets;
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests.Services;

public class CloudConnectivityCheckTests
{
    [Fact]
    public async Task ListeningPort_IsReachable_ClosedPort_IsRefused()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Environment.SetEnvironmentVariable("KKT_CLOUD_PROBE_ENDPOINT", "127.0.0.1:" + port);
        try
        {
            var ok = await CloudConnectivityCheck.ProbeAsync(2000);
            Assert.Equal((true, CloudUnreachableReason.Ok), (ok.Reachable, ok.Reason));

            listener.Stop();
            var raw = await TcpProbe.ProbeAsync("127.0.0.1", port, 2000, CancellationToken.None);
            Assert.Equal((false, TcpProbeKind.Refused, SocketError.ConnectionRefused), (raw.Ok, raw.Kind, raw.SocketError));
            var closed = await CloudConnectivityCheck.ProbeAsync(2000);
            Assert.Equal((false, CloudUnreachableReason.TcpBlocked), (closed.Reachable, closed.Reason));
        }
        finally
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("KKT_CLOUD_PROBE_ENDPOINT", null);
        }
    }
}
