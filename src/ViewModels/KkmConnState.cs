/*
 * Connection states with Connecting between the two ends; Disconnected is the default.
 */
namespace EvvoDex.ViewModels;

public enum KkmConnState
{
    Disconnected,
    Connecting,
    Connected
}
