using System.Net;

namespace EvvoDex.Services;

/// <summary>
/// Информация о локальном IPv4-адресе: сам адрес, маска и имя сетевого интерфейса.
/// Используется для проверки попадания удалённого IP в одну из локальных подсетей.
/// </summary>
public sealed record LocalIPv4Info(IPAddress Address, IPAddress Mask, string InterfaceName);
