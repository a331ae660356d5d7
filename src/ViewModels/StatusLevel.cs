/*
 * Status levels rising from Unknown, the default, through Ok and Warning to Critical.
 */
namespace EvvoDex.ViewModels;

public enum StatusLevel
{
    Unknown,
    Ok,
    Warning,
    Critical
}
