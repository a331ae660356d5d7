/*
 * Share probe outcomes: Ok plus eight failure kinds, with Ok as the default value.
 */
namespace EvvoDex.Services.Nextcloud;

public enum ShareProbeKind
{
    Ok,
    Deleted,
    PasswordRequired,
    Unauthorized,
    PathNotFound,
    Throttled,
    Network,
    Timeout,
    ServerError
}
