namespace EvvoDex.Services;

/// <summary>
/// Taxonomy of why a TCP probe to a specific cloud endpoint failed.
/// </summary>
public enum CloudUnreachableReason
{
    /// <summary>Probe succeeded — no problem to report.</summary>
    Ok,

    /// <summary>
    /// DNS resolution of the cloud hostname failed (NXDOMAIN / resolver timeout).
    /// </summary>
    DnsFailure,

    /// <summary>
    /// TCP «connection refused».
    /// </summary>
    TcpBlocked,

    /// <summary>
    /// TCP timed out (silent drop).
    /// </summary>
    Timeout,

    /// <summary>
    /// Any probe failure other than DNS, refused or timeout. Ok stays 0, the default.
    /// </summary>
    Unknown,
}
