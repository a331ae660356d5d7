/*
 * Update check outcomes; UpToDate is zero, so an unset value reads as UpToDate.
 */
namespace EvvoDex.Services;

public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Rejected,
    Failed
}
