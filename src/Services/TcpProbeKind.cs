/*
 * Probe outcomes: Ok plus five failure kinds, with Ok as the zero value.
 */
namespace EvvoDex.Services;

public enum TcpProbeKind
{
    Ok,
    DnsFailure,
    Refused,
    Timeout,
    Unreachable,
    Other
}
