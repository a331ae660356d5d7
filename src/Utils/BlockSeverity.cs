/*
 * Two severities; Blocking is zero, so an unset value counts as blocking.
 */
namespace EvvoDex.Utils;

public enum BlockSeverity
{
    Blocking,
    Warning
}
