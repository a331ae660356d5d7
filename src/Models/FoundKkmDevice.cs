/*
 * Describes a cash register found on the network. Its display text shows the address and port,
 * adding model and serial only when the model name is known and not "-".
 */
namespace EvvoDex.Models;

/// <summary>Касса, найденная при поиске в сети.</summary>
public sealed class FoundKkmDevice
{
    public string IpAddress { get; init; } = "";
    public int    Port      { get; init; } = 5555;

    public string ModelName   { get; init; } = "";
    public string SerialNumber{ get; init; } = "";

    public string DisplayText =>
        $"{IpAddress}:{Port}" +
        (string.IsNullOrWhiteSpace(ModelName) || ModelName == "-"
            ? ""
            : $"  —  {ModelName} (S/N: {SerialNumber})");
}
