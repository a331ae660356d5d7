/*
 * Shift states, with Unknown as the zero value, apart from Closed and Expired.
 */
namespace EvvoDex.Services;

public enum ShiftState
{
    Unknown,
    Closed,
    Opened,
    Expired
}
