/*
 * Collects the machine's external IP, outbound local IPv4 and a MAC address, caches them in one
 * instance, and answers whether an IPv4 address shares a subnet with a local interface.
 * RefreshAsync queries public HTTP echo services in turn, then asks the OS for the local address
 * and MAC, and compares all three with the cache. RefreshLocalOnly skips the HTTP step, and
 * LoadFromCache seeds values without any lookup. Each lookup helper logs and swallows its own
 * errors and returns "-" instead of throwing. The subnet check re-reads interfaces and masks on
 * each call and shares no state with the cache.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EvvoDex.Services;

/// <summary>
/// Единый сервис получения/кеширования сетевых данных.
/// </summary>
public sealed class NetworkInfoService
{
    /// <summary>
    /// Shared by every instance and call. The 8-second timeout applies per request, so the
    /// three-service chain in GetExternalIpAsync can take about 24 seconds when none answers.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout          = TimeSpan.FromSeconds(8),
    };

    private string _cachedExternalIp     = "";
    private string _cachedInternalIp     = "";
    private string _cachedMacAddress     = "";

    public string ExternalIp             => _cachedExternalIp;
    public string InternalIp             => _cachedInternalIp;
    public string MacAddress             => _cachedMacAddress;
    /// <summary>
    /// Set only by RefreshAsync. RefreshLocalOnly and LoadFromCache leave it as it was.
    /// </summary>
    public bool   HasChanged             { get; private set; }

    /// <summary>
    /// Обновляет кеш сетевых данных.
    /// Возвращает true если данные изменились.
    /// </summary>
    public async Task<bool> RefreshAsync(Action<string>? log = null)
    {
        // The external lookup is awaited with ConfigureAwait(false), so the local lookups, cache
        // writes and log callbacks after it may run on a thread-pool thread rather than in the
        // caller's context.
        var ext = await GetExternalIpAsync(log).ConfigureAwait(false);
        var loc = GetInternalIp(log);
        var mac = GetMacAddress(log);

        // A "-" placeholder is compared like any other value, so a lookup that fails after an
        // earlier success counts as a change. Values seeded by LoadFromCache are the baseline for
        // the first refresh.
        var changed = ext != _cachedExternalIp || loc != _cachedInternalIp || mac != _cachedMacAddress;
        _cachedExternalIp   = ext;
        _cachedInternalIp   = loc;
        _cachedMacAddress   = mac;
        HasChanged          = changed;

        if (changed)
            log?.Invoke($"Сетевые данные обновлены: ExtIP={ext}, IntIP={loc}, MAC={mac}");
        else
            log?.Invoke("Сетевые данные не изменились.");

        return changed;
    }

    /// <summary>
    /// Быстрая предзагрузка из кеша конфига (для мгновенного старта).
    /// </summary>
    public void LoadFromCache(string externalIp, string internalIp, string macAddress)
    {
        // Null arguments become empty strings, so the properties stay non-null. HasChanged is not
        // touched.
        _cachedExternalIp = externalIp ?? "";
        _cachedInternalIp = internalIp ?? "";
        _cachedMacAddress = macAddress ?? "";
    }

    /// <summary>
    /// Обновляет только локальные данные (InternalIP и MAC) без HTTP-запросов.
    /// Внешний IP остаётся прежним.
    /// </summary>
    public void RefreshLocalOnly(Action<string>? log = null)
    {
        try
        {
            // Only blank results are rejected. The external IP and HasChanged are not updated
            // here.
            var loc = GetInternalIp(log);
            if (!string.IsNullOrWhiteSpace(loc))
                _cachedInternalIp = loc;
        }
        catch (Exception ex)
        {
            log?.Invoke("RefreshLocalOnly: internalIp EX: " + ex.Message);
        }

        try
        {
            var mac = GetMacAddress(log);
            if (!string.IsNullOrWhiteSpace(mac))
                _cachedMacAddress = mac;
        }
        catch (Exception ex)
        {
            log?.Invoke("RefreshLocalOnly: mac EX: " + ex.Message);
        }
    }

    // ─── ExternalIP: несколько внешних сервисов ──────────────────────────
    private static async Task<string> GetExternalIpAsync(Action<string>? log)
    {
        string[] urls =
        {
            "https://api.ipify.org",
            "https://ifconfig.me/ip",
            "https://icanhazip.com",
        };

        // Services are tried in order, and the first reply that parses as an IP address wins. A
        // non-address reply or an error moves on to the next URL.
        foreach (var url in urls)
        {
            try
            {
                // Trim strips surrounding whitespace such as a trailing newline, so the reply
                // parses as a bare address.
                var raw = (await _http.GetStringAsync(url).ConfigureAwait(false)).Trim();
                if (IPAddress.TryParse(raw, out _))
                    return raw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"ExternalIP ({url}): {ex.Message}");
            }
        }

        // Ничего не сработало — возвращаем прочерк
        return "-";
    }

    // ─── InternalIP: исходящий IPv4-адрес ──
    internal static string GetInternalIp(Action<string>? log = null)
    {
        // 1) Через UDP-сокет к публичному DNS — узнаём какой адрес ОС выбрала для выхода
        try
        {
            // Connecting a UDP socket sends no packets. It only makes the OS pick a route and bind
            // a local endpoint, and that endpoint's address is the one used for outbound traffic.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect("8.8.8.8", 53);
            if (s.LocalEndPoint is IPEndPoint ep)
                return ep.Address.ToString();
        }
        catch (Exception ex)
        {
            log?.Invoke("InternalIP (socket): " + ex.Message);
        }

        // 2) Берём первый IPv4 первого активного сетевого интерфейса, у которого он есть
        try
        {
            // Reached when the socket step fails or yields no IPv4 endpoint. Interfaces are taken
            // in the order the OS lists them, so with several active adapters the result depends
            // on that order.
            var unicast = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (unicast is not null)
                return unicast.Address.ToString();
        }
        catch (Exception ex)
        {
            log?.Invoke("InternalIP (nic): " + ex.Message);
        }

        return "-";
    }

    /// <summary>Список локальных IPv4-адресов с их масками. Для автоопределения подсети при выборе сервера.</summary>
    public static IReadOnlyList<LocalIPv4Info> GetLocalIPv4WithMask(Action<string>? log = null)
    {
        // Errors are caught outside the loops, so an exception returns whatever entries were
        // collected before it.
        var result = new List<LocalIPv4Info>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var mask = a.IPv4Mask;
                    if (mask is null || mask.Equals(IPAddress.Any))
                        continue; // нет маски — пропускаем

                    result.Add(new LocalIPv4Info(a.Address, mask, nic.Name));
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("LocalIPv4WithMask: " + ex.Message);
        }
        return result;
    }

    /// <summary>True если переданный IP попадает в подсеть одного из локальных интерфейсов.</summary>
    public static bool IsSameSubnet(string? ip)
    {
        // Null, blank, unparsable and non-IPv4 input returns false before any interface is read.
        if (!TryParseIPv4(ip, out var targetAddress))
            return false;

        var targetBytes = targetAddress.GetAddressBytes();
        // Called without a log callback, so enumeration errors are silent and simply yield no
        // match.
        foreach (var local in GetLocalIPv4WithMask())
        {
            var localBytes = local.Address.GetAddressBytes();
            var maskBytes  = local.Mask.GetAddressBytes();
            if (localBytes.Length != 4 || maskBytes.Length != 4)
                continue;

            bool match = true;
            for (int i = 0; i < 4; i++)
            {
                if ((localBytes[i] & maskBytes[i]) != (targetBytes[i] & maskBytes[i]))
                {
                    match = false;
                    break;
                }
            }

            if (match)
                return true;
        }
        return false;
    }

    private static bool TryParseIPv4(string? text, out IPAddress address)
    {
        address = IPAddress.None;
        var normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return false;

        // допускаем только IPv4-хост; если вдруг пришёл host:port — отрезаем порт
        var colon = normalized.IndexOf(':');
        if (colon >= 0 && normalized.IndexOf(':', colon + 1) < 0)
            normalized = normalized[..colon];

        if (!IPAddress.TryParse(normalized, out var parsed) ||
            parsed.AddressFamily != AddressFamily.InterNetwork)
            return false;

        address = parsed;
        return true;
    }

    // ─── MAC: физический адрес активного интерфейса ──────────────────────
    private static string GetMacAddress(Action<string>? log)
    {
        try
        {
            // Picks the up, non-loopback, non-tunnel interface with the highest reported Speed.
            // This choice is made independently of the interface GetInternalIp used.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.Speed)  // предпочитаем интерфейс с максимальной скоростью
                .FirstOrDefault();

            if (nic is not null)
            {
                var physical = nic.GetPhysicalAddress().GetAddressBytes();
                // Formats as uppercase two-digit hex joined by colons, for example
                // 00:1A:2B:3C:4D:5E. An empty physical address falls through to "-".
                if (physical.Length > 0)
                    return string.Join(":", physical.Select(b => b.ToString("X2")));
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("MAC: " + ex.Message);
        }
        return "-";
    }
}
