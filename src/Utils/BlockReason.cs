/*
 * A record of a severity, a text and an optional Action that defaults to null.
 */
namespace EvvoDex.Utils
{
    public sealed record BlockReason(BlockSeverity Severity, string Text, string Action = null);
}
