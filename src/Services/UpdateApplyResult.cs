/*
 * Outcomes of applying an update; Applied is zero, so an unset value reads as Applied.
 */
namespace EvvoDex.Services;

public enum UpdateApplyResult
{
    Applied,
    Failed,
    Canceled,
    Postponed
}
