/*
 * Wraps the "AddIn.Fptr10" COM driver, created late-bound from its ProgID, to connect to an ATOL
 * fiscal register over a COM port or TCP/IP, probe devices, and expose the driver to other code.
 * Public entry points go through WithDeviceLock, which holds a one-slot semaphore and then runs a
 * private *Core method; Core methods assume the gate is already held and call each other directly.
 * A per-async-flow depth counter lets nested locked calls on the same flow pass without waiting.
 * Driver constants are read by name through reflection and cached until a new driver object is
 * created. Driver errors are copied into the LastError* properties, and a polling-suspension
 * counter is shared across threads with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoDex.Services;

public sealed class AtolFptr10Service : IDisposable
{
    /// <summary>
    /// Late-bound driver instance, null until CreateIfNeededCore runs; closing the connection keeps
    /// it, and only Dispose sets it back to null.
    /// </summary>
    private object? _fptr;
    private bool _disposed;

    /// <summary>
    /// Initial and maximum count of 1, so at most one caller at a time talks to the device.
    /// </summary>
    private readonly SemaphoreSlim _deviceGate = new(1, 1);
    /// <summary>
    /// Lock depth for the current async flow: 0 means the gate is not held here, and a positive
    /// value means nested entries skip the wait. Another thread or flow sees its own value, so it
    /// still waits.
    /// </summary>
    private readonly AsyncLocal<int> _deviceGateReentry = new();

    /// <summary>Скорость, с которой выполнялось подключение. По умолчанию 115200.</summary>
    public int ConnectedBaudRate { get; private set; } = 115200;

    /// <summary>Пока &gt; 0 — фоновый опрос приостановлен (см. SuspendPolling).</summary>
    private int _pollingSuspendCount;

    /// <summary>
    /// Volatile read so a polling thread sees increments and decrements made by other threads.
    /// </summary>
    public bool IsPollingSuspended => Volatile.Read(ref _pollingSuspendCount) > 0;

    /// <summary>Код последней ошибки драйвера. Пишем через CaptureLastError. RecentErrorCode перестаёт его показывать через 30 минут.</summary>
    private int _lastErrorCode;
    /// <summary>
    /// The setter also stamps LastErrorAt, and a zero code clears it, so RecentErrorCode drops back
    /// to 0 at once.
    /// </summary>
    public int LastErrorCode
    {
        get => _lastErrorCode;
        internal set
        {
            _lastErrorCode = value;
            LastErrorAt = value == 0 ? null : DateTime.Now;
        }
    }
    public string LastErrorText { get; internal set; } = "";
    public string LastErrorStage { get; internal set; } = "";

    /// <summary>Время последней записи ненулевого кода.</summary>
    public DateTime? LastErrorAt { get; private set; }
    public static readonly TimeSpan BlockErrorLifetime = TimeSpan.FromMinutes(30);

    /// <summary>Текущая "живая" ошибка (для UI). Если ошибка записана более 30 минут назад — возвращает 0.</summary>
    public int RecentErrorCode
    {
        get
        {
            // For example, an error captured 29 minutes ago is still returned; at exactly 30
            // minutes the difference is not less than the lifetime, so 0 is returned.
            if (LastErrorAt is DateTime t && (DateTime.Now - t) < BlockErrorLifetime) return _lastErrorCode;
            return 0;
        }
    }

    /// <summary>Принудительно гасим кешированный код ошибки.</summary>
    public void ResetLastError() { LastErrorCode = 0; LastErrorText = ""; LastErrorStage = ""; LastErrorOverride = ""; }
    /// <summary>
    /// Copies the driver's current errorCode and errorDescription together with a stage label. It
    /// does nothing before the driver exists and swallows any exception from the COM calls.
    /// </summary>
    internal void CaptureLastError(string stage)
    {
        try
        {
            if (_fptr is null)
            {
                return;
            }

            dynamic d = _fptr;
            int code = (int)d.errorCode();
            // A null description is stored as an empty string.
            string text = (string)d.errorDescription() ?? "";
            LastErrorCode = code;
            LastErrorText = text;
            LastErrorStage = stage ?? "";
        }
        catch
        {
            // не ломаем основной поток из-за диагностики
        }
    }

    /// <summary>
    /// Typed dynamic so that calls bind late to the COM object; it throws instead of returning null
    /// when no driver has been created.
    /// </summary>
    internal dynamic Fptr => _fptr ?? throw new InvalidOperationException("Fptr не создан. Сначала подключись.");

    /// <summary>Объект драйвера для кода, которому он нужен целиком (клише, резервная копия настроек).</summary>
    public object GetDriver() => Fptr;

    public bool IsConnected { get; private set; }
    public string LastErrorOverride { get; internal set; } = "";
    public string? ConnectedComPort { get; private set; }

    /// <summary>
    /// _disposed is checked twice: the second check, made under the gate, covers a concurrent
    /// Dispose that was waiting here. After the flag is set and the gate released, any waiting
    /// WithDeviceLock caller throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        EnterDeviceGate();
        try
        {
            if (_disposed) return;
            SafeCloseCore();
            _fptr = null;
            _disposed = true;
        }
        finally
        {
            ExitDeviceGate();
            GC.SuppressFinalize(this);
        }
    }

    // =========================
    //  Public lock-aware API
    // =========================

    public bool AutoConnect(Action<string> log, string? savedComPort, int baudRate = 115200)
        => WithDeviceLock(() => AutoConnectCore(log, savedComPort, baudRate, null));

    /// <summary>
    /// Same as the first overload, plus ports to skip; the first overload passes null here.
    /// </summary>
    public bool AutoConnect(Action<string> log, string? savedComPort, int baudRate, IEnumerable<string>? blacklist)
        => WithDeviceLock(() => AutoConnectCore(log, savedComPort, baudRate, blacklist));

    public bool ConnectByIp(Action<string> log, string ipAddress, int port)
        => WithDeviceLock(() => ConnectByIpCore(log, ipAddress, port));

    /// <summary>Лёгкий probe для discovery: connect → запросить модель/серийный → close.
    /// НЕ ставит IsConnected/ConnectedComPort (этот instance отключается сразу после запроса).
    /// Возвращает кортеж (моделька, серийник) или null при недоступности порта.</summary>
    public (string model, string serial)? ProbeByIp(Action<string> log, string ipAddress, int port)
        => WithDeviceLock(() => ProbeByIpCore(log, ipAddress, port));

    /// <summary>
    /// Closes the connection under the gate but keeps the driver object for the next connect.
    /// </summary>
    public void Disconnect()
        => WithDeviceLock(SafeCloseCore);

    // =========================
    //    Core operations
    // =========================

    private bool AutoConnectCore(Action<string> log, string? savedComPort, int baudRate, IEnumerable<string>? blacklist)
    {
        ThrowIfDisposed();
        // Stored before connecting, so it holds the requested speed even when every attempt fails.
        ConnectedBaudRate = baudRate;
        log("=== AUTO CONNECT START ===");

        // Blacklist entries are trimmed, upper-cased and matched without regard to case, and blank
        // entries are dropped; " com3 " therefore excludes "COM3".
        var black = (blacklist ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(NormalizeCom)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var hard = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The saved port is tried first and then skipped in the loop below, so it is never opened
        // twice.
        if (!string.IsNullOrWhiteSpace(savedComPort))
        {
            var saved = NormalizeCom(savedComPort);
            log("Сначала пробую сохранённый порт: " + saved);
            if (TryConnectOnPortCore(log, saved, baudRate))
                return true;
        }

        // Sorted as strings, not by number: COM1, COM10, COM3.
        var ports = SerialPort.GetPortNames()
            .Select(NormalizeCom)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ports.Count == 0)
        {
            log("COM-порты не найдены.");
            return false;
        }

        log("Найденные COM: " + string.Join(", ", ports));
        // With no preferred list, the result keeps the sorted order minus skipped ports.
        ports = OrderCandidatePorts(log, ports, hard, black, null);

        foreach (var com in ports)
        {
            if (!string.IsNullOrWhiteSpace(savedComPort)
                && com.Equals(NormalizeCom(savedComPort), StringComparison.OrdinalIgnoreCase))
                continue;

            // Stops at the first port that opens; each failed attempt has already closed the
            // driver through SafeCloseCore.
            if (TryConnectOnPortCore(log, com, baudRate))
                return true;
        }

        log("❌ Не удалось подключиться ни к одному COM-порту.");
        return false;
    }

    /// <summary>Чистая функция упорядочивания: пропускает порты из hard-списка и чёрного списка;
    /// порядок — сначала preferredFirst, потом остальные в исходном порядке.
    /// savedComPort ИСКЛЮЧАЕТСЯ вызывающим кодом (он пробуется отдельно до этого метода).</summary>
    internal static List<string> OrderCandidatePorts(
        Action<string> log,
        IEnumerable<string> ports,
        IReadOnlyDictionary<string, string> hard,
        IReadOnlySet<string> blackset,
        IEnumerable<string>? preferredFirst)
    {
        // Works on a copy, so the caller's sequence is not changed. Ports are expected to be
        // normalized already, because matching against hard and blackset uses those collections'
        // own comparers.
        var candidates = ports.ToList();

        if (hard.Count > 0)
        {
            foreach (var p in candidates.Where(hard.ContainsKey))
                log($"Пропущен {p}: {hard[p]}");
            candidates = candidates.Where(p => !hard.ContainsKey(p)).ToList();
        }

        if (blackset.Count > 0)
        {
            var skipped = candidates.Where(blackset.Contains).ToList();
            if (skipped.Count > 0) log("Пропущены по чёрному списку: " + string.Join(", ", skipped));
            candidates = candidates.Where(p => !blackset.Contains(p)).ToList();
        }

        // Сначала предпочтительная группа портов, затем остальные.
        var preferred = (preferredFirst ?? Array.Empty<string>())
            .Select(NormalizeCom)
            .Where(p => candidates.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (preferred.Count > 0)
        {
            log("Сначала пробую порты ККТ АТОЛ (по VID): " + string.Join(", ", preferred));
            // For example, candidates COM1, COM3, COM5 with preferred COM5 give COM5, COM1, COM3.
            candidates = preferred
                .Concat(candidates.Where(p => !preferred.Contains(p, StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        return candidates;
    }

    /// <summary>
    /// Sets four driver settings (automatic model, COM port type, port name, baud rate), then
    /// applies them and opens. A nonzero return from either step logs the driver error, closes, and
    /// returns false. Any exception, including a missing constant, is caught the same way.
    /// </summary>
    private bool TryConnectOnPortCore(Action<string> log, string com, int baudRate)
    {
        try
        {
            log($"Пробую {com} @ {baudRate}...");

            CreateIfNeededCore();

            string modelKey = GetConstStringCore("LIBFPTR_SETTING_MODEL");
            string portKey = GetConstStringCore("LIBFPTR_SETTING_PORT");
            string comKey = GetConstStringCore("LIBFPTR_SETTING_COM_FILE");
            string baudKey = GetConstStringCore("LIBFPTR_SETTING_BAUDRATE");

            int modelAuto = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
            int portCom = GetConstIntCore("LIBFPTR_PORT_COM");

            dynamic fD = Fptr;
            fD.setSingleSetting(modelKey, modelAuto);
            fD.setSingleSetting(portKey, portCom);
            fD.setSingleSetting(comKey, com);
            fD.setSingleSetting(baudKey, baudRate);

            // Convert.ToInt32 turns the dynamic COM return into an int for the comparison.
            if (Convert.ToInt32(fD.applySingleSettings()) != 0)
            {
                log($"applySingleSettings: {fD.errorCode()} {fD.errorDescription()}");
                SafeCloseCore();
                return false;
            }

            if (Convert.ToInt32(fD.open()) != 0)
            {
                log($"open: {fD.errorCode()} {fD.errorDescription()}");
                SafeCloseCore();
                return false;
            }

            // Connection state is set only after open succeeds.
            IsConnected = true;
            ConnectedComPort = com;
            log($"✅ УСПЕХ: {com} @ {baudRate}");
            return true;
        }
        catch (Exception ex)
        {
            SafeCloseCore();
            log($"❌ {com}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Подключение через LAN: TCP/IP-адрес + ipPort, затем open.</summary>
    private bool ConnectByIpCore(Action<string> log, string ipAddress, int port)
    {
        try
        {
            log($"Подключение по IP {ipAddress}:{port}...");
            CreateIfNeededCore();

            string modelKey = GetConstStringCore("LIBFPTR_SETTING_MODEL");
            string portKey = GetConstStringCore("LIBFPTR_SETTING_PORT");
            string ipKey = GetConstStringCore("LIBFPTR_SETTING_IPADDRESS");
            string ipPortKey = GetConstStringCore("LIBFPTR_SETTING_IPPORT");

            int modelAuto = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
            int portTcp = GetConstIntCore("LIBFPTR_PORT_TCPIP");

            dynamic fD = Fptr;
            fD.setSingleSetting(modelKey, modelAuto);
            fD.setSingleSetting(portKey, portTcp);
            fD.setSingleSetting(ipKey, ipAddress);
            fD.setSingleSetting(ipPortKey, port);

            if (Convert.ToInt32(fD.applySingleSettings()) != 0)
            {
                log($"applySingleSettings: {fD.errorCode()} {fD.errorDescription()}");
                SafeCloseCore();
                return false;
            }
            if (Convert.ToInt32(fD.open()) != 0)
            {
                log($"open: {fD.errorCode()} {fD.errorDescription()}");
                SafeCloseCore();
                return false;
            }

            IsConnected = true;
            // The connection is recorded with a "TCP:" prefix, address and port, so it fills the
            // same property as a COM port name.
            ConnectedComPort = $"TCP:{ipAddress}:{port}";
            log($"✅ УСПЕХ: {ipAddress}:{port}");
            return true;
        }
        catch (Exception ex)
        {
            SafeCloseCore();
            log($"❌ IP {ipAddress}:{port}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Лёгкий probe по IP: connect → модель + серийный → close.
    /// Не ставит IsConnected/ConnectedComPort — этот instance временный и выбрасывается после запроса.
    /// Возвращает (model,serial) или null при недоступности.</summary>
    private (string model, string serial)? ProbeByIpCore(Action<string> log, string ipAddress, int port)
    {
        // Failures return null without logging. Because every path ends in SafeCloseCore, this
        // instance is left disconnected even if it was connected before the probe.
        try
        {
            CreateIfNeededCore();
            string modelKey = GetConstStringCore("LIBFPTR_SETTING_MODEL");
            string portKey = GetConstStringCore("LIBFPTR_SETTING_PORT");
            string ipKey = GetConstStringCore("LIBFPTR_SETTING_IPADDRESS");
            string ipPortKey = GetConstStringCore("LIBFPTR_SETTING_IPPORT");

            int modelAuto = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
            int portTcp = GetConstIntCore("LIBFPTR_PORT_TCPIP");

            dynamic fD = Fptr;
            fD.setSingleSetting(modelKey, modelAuto);
            fD.setSingleSetting(portKey, portTcp);
            fD.setSingleSetting(ipKey, ipAddress);
            fD.setSingleSetting(ipPortKey, port);

            if (Convert.ToInt32(fD.applySingleSettings()) != 0)
            {
                SafeCloseCore();
                return null;
            }
            if (Convert.ToInt32(fD.open()) != 0)
            {
                SafeCloseCore();
                return null;
            }

            // "-" remains when a field cannot be read, so a reachable device still returns a
            // result.
            string model = "-";
            string serial = "-";
            try
            {
                int paramModelName = GetConstIntCore("LIBFPTR_PARAM_MODEL_NAME");
                int paramSerial = GetConstIntCore("LIBFPTR_PARAM_SERIAL_NUMBER");
                // Requests status data; queryData fills the parameters that getParamString reads
                // next.
                fD.setParam(GetConstIntCore("LIBFPTR_PARAM_DATA_TYPE"), GetConstIntCore("LIBFPTR_DT_STATUS"));
                fD.queryData();
                try { model = (string)fD.getParamString(paramModelName); } catch { }
                try { serial = (string)fD.getParamString(paramSerial); } catch { }
            }
            catch { }

            SafeCloseCore();
            log($"  Probe {ipAddress}:{port} → {model} / {serial}");
            return (model, serial);
        }
        catch
        {
            SafeCloseCore();
            return null;
        }
    }

    /// <summary>
    /// Errors from close are ignored, and the state is cleared whether or not close succeeded.
    /// </summary>
    private void SafeCloseCore()
    {
        try
        {
            if (_fptr is not null)
            {
                dynamic d = _fptr;
                d.close();
            }
        }
        catch
        {
            // ignore
        }

        IsConnected = false;
        ConnectedComPort = null;
    }

    /// <summary>
    /// Runs at most once per driver object; it throws if the ProgID is not registered.
    /// </summary>
    private void CreateIfNeededCore()
    {
        ThrowIfDisposed();

        if (_fptr is not null)
            return;

        var t = Type.GetTypeFromProgID("AddIn.Fptr10");
        if (t is null)
            throw new InvalidOperationException("Не найден COM AddIn.Fptr10. Проверь установку ДТО10 x86.");

        _fptr = Activator.CreateInstance(t);
        // Cached constants belong to the previous object, so the cache is emptied for the new one.
        lock (_constCache)
            _constCache.Clear();
    }

    // =========================
    //   Locking primitives
    // =========================

    public T WithDeviceLock<T>(Func<T> action)
    {
        // Entered before try, so if entry throws, the gate is not exited. The disposal check
        // inside catches a Dispose that finished while this caller waited.
        EnterDeviceGate();
        try
        {
            ThrowIfDisposed();
            return action();
        }
        finally
        {
            ExitDeviceGate();
        }
    }

    public void WithDeviceLock(Action action)
    {
        EnterDeviceGate();
        try
        {
            ThrowIfDisposed();
            action();
        }
        finally
        {
            ExitDeviceGate();
        }
    }

    // Async-aware variant: await'ит gate, сохраняет AsyncLocal-счётчик реэнтри через await.
    public async Task<T> WithDeviceLockAsync<T>(Func<Task<T>> action, CancellationToken ct = default)
    {
        // Already inside the gate on this flow, so only the depth is raised for the call.
        if (_deviceGateReentry.Value > 0)
        {
            _deviceGateReentry.Value++;
            try { ThrowIfDisposed(); return await action().ConfigureAwait(false); }
            finally { _deviceGateReentry.Value--; }
        }

        // A cancelled wait throws OperationCanceledException before the gate is taken; a disposed
        // semaphore returns the default value.
        try { await _deviceGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return default!; }
        // Set in this flow before action runs, so synchronous WithDeviceLock calls inside action
        // see depth 1 and do not block.
        _deviceGateReentry.Value = 1;
        try { ThrowIfDisposed(); return await action().ConfigureAwait(false); }
        finally
        {
            _deviceGateReentry.Value = 0;
            try { _deviceGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Suspensions stack: two outstanding tokens give a count of 2, and polling resumes only after
    /// both are disposed.
    /// </summary>
    public IDisposable SuspendPolling()
    {
        Interlocked.Increment(ref _pollingSuspendCount);
        return new ActionDisposable(() => Interlocked.Decrement(ref _pollingSuspendCount));
    }

    // =========================
    //  Const cache (lock-aware)
    // =========================

    private readonly Dictionary<string, (object? value, string? error)> _constCache = new(StringComparer.Ordinal);

    /// <summary>
    /// These wrappers take the gate; code already inside it uses the *Core versions.
    /// </summary>
    internal object GetConstObj(string name) => WithDeviceLock(() => GetConstObjCore(name));

    internal object? TryGetConstObj(string name)
    {
        try { return GetConstObj(name); }
        catch { return null; }
    }

    /// <summary>
    /// Invariant culture so numeric constants convert the same way on any locale.
    /// </summary>
    internal int GetConstInt(string name) => Convert.ToInt32(GetConstObj(name), CultureInfo.InvariantCulture);

    internal int? TryGetConstInt(string name)
    {
        try { return GetConstInt(name); }
        catch { return null; }
    }

    internal string GetConstString(string name) => Convert.ToString(GetConstObj(name), CultureInfo.InvariantCulture)
                                                  ?? throw new InvalidOperationException($"Константа {name} не строка.");

    internal string? TryGetConstString(string name)
    {
        try { return GetConstString(name); }
        catch { return null; }
    }

    /// <summary>
    /// A cached failure is rethrown as a new InvalidOperationException carrying the stored message.
    /// </summary>
    private object GetConstObjCore(string name)
    {
        lock (_constCache)
        {
            if (_constCache.TryGetValue(name, out var cached))
                return cached.value ?? throw new InvalidOperationException(cached.error);
        }

        try
        {
            var v = GetConstObjUncached(name);
            lock (_constCache)
                _constCache[name] = (v, null);
            return v;
        }
        catch (InvalidOperationException ex)
        {
            lock (_constCache)
                _constCache[name] = (null, ex.Message);
            throw;
        }
    }

    /// <summary>Читает константу драйвера по имени (поле или свойство COM-объекта).</summary>
    private object GetConstObjUncached(string name)
    {
        try
        {
            object fptr = Fptr;
            // Reads a public field or property by name on the COM object's runtime type, which
            // resolves through the object's late-bound dispatch.
            return fptr.GetType().InvokeMember(
                name,
                BindingFlags.GetField | BindingFlags.GetProperty
                    | BindingFlags.Instance | BindingFlags.Public,
                null,
                fptr,
                Array.Empty<object>())!;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Константа {name} недоступна в AddIn.Fptr10 (COM). Причина: {ex.Message}");
        }
    }

    private int GetConstIntCore(string name) => Convert.ToInt32(GetConstObjCore(name), CultureInfo.InvariantCulture);

    private string GetConstStringCore(string name) => Convert.ToString(GetConstObjCore(name), CultureInfo.InvariantCulture)
                                                     ?? throw new InvalidOperationException($"Константа {name} не строка.");

    /// <summary>
    /// The outermost entry blocks on the semaphore and sets the depth to 1; nested entries on the
    /// same flow only increment it.
    /// </summary>
    private void EnterDeviceGate()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AtolFptr10Service));
        if (_deviceGateReentry.Value > 0)
        {
            _deviceGateReentry.Value++;
            return;
        }

        try
        {
            _deviceGate.Wait();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        _deviceGateReentry.Value = 1;
    }

    /// <summary>
    /// Only the outermost exit releases the gate: Enter (1), Enter (2), Exit (1, kept), Exit (0,
    /// released). A call with depth 0 does nothing.
    /// </summary>
    private void ExitDeviceGate()
    {
        int current = _deviceGateReentry.Value;
        if (current <= 0) return;
        current--;
        _deviceGateReentry.Value = current;

        if (current == 0)
        {
            try { _deviceGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(AtolFptr10Service));
    }

    /// <summary>
    /// Null becomes an empty string; otherwise the name is trimmed and upper-cased, so " com3"
    /// becomes "COM3".
    /// </summary>
    private static string NormalizeCom(string? s)
        => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Runs its action once when disposed.
    /// </summary>
    private sealed class ActionDisposable : IDisposable
    {
        private Action? _dispose;

        public ActionDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            // Exchange takes the action and clears it in one step, so repeated or concurrent
            // Dispose calls run it only once.
            Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
