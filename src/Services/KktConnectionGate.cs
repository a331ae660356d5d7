namespace EvvoDex.Services;

/// <summary>
/// Опасные операции с Dashboard (перезапуск) не должны вызываться, когда ККМ подключена —
/// иначе upsert/остановка может рвать активное подключение или сбивать флаги UI.
/// </summary>
public static class KktConnectionGate
{
    /// <summary>
    /// Stored as 0 or 1 and accessed only through Volatile, so a flag set on one thread is seen by
    /// restart checks on another.
    /// </summary>
    private static int _connected;

    public static bool IsConnected
    {
        get => System.Threading.Volatile.Read(ref _connected) != 0;
        set => System.Threading.Volatile.Write(ref _connected, value ? 1 : 0);
    }

    /// <summary>
    /// Derived from the reason, so both always agree.
    /// </summary>
    public static bool CanRestartApp => RestartBlockedReason == null;

    /// <summary>
    /// Null means restart is allowed; any text is the reason shown for blocking it.
    /// </summary>
    public static string? RestartBlockedReason
    {
        get
        {
            if (!IsConnected)
            {
                return null;
            }

            return "ККМ подключена";
        }
    }
}
