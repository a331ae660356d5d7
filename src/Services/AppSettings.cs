/*
 * Holds the application's persisted settings as mutable properties with defaults, plus the last
 * device details in KkmApiLastKkt. The System.Text.Json JsonIgnore attribute marks one flag as
 * runtime-only, so the class is shaped for JSON round-tripping. Nullable strings mean not yet set,
 * and dates are kept as strings rather than parsed types.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvvoDex.Services;

public sealed class AppSettings
{
    public string?      LastComPort            { get; set; }
    public string?      LastBaud               { get; set; }
    public string?      LastIpAddress          { get; set; }
    /// <summary>
    /// Initializer defaults hold for a new instance and for any property absent from the
    /// deserialized JSON.
    /// </summary>
    public int          LastIpPort             { get; set; } = 5555;
    public string       LastConnectionMode     { get; set; } = "USB";
    public bool         GoogleSheetsEnabled    { get; set; } = true;
    public string?      GoogleSpreadsheetId    { get; set; }
    public string       GoogleWorksheetName    { get; set; } = "KKT_INFO";
    public string       Theme                  { get; set; } = "Light";
    public bool         StartWithWindows       { get; set; } = true;
    public bool         TrayNotifications      { get; set; } = true;
    public string?      SubscriptionEndDate    { get; set; }
    public string?      ToiletCode             { get; set; }
    /// <summary>
    /// Collections start empty, so code can add to a new instance without a null check.
    /// </summary>
    public Dictionary<string, int> CloseShiftCounts { get; set; } = new();
    public List<string> ComBlacklist { get; set; } = new();
    public bool AutoConnectOnStartup { get; set; } = false;
    public bool MinimizeToTray { get; set; } = false;
    public string? CachedExternalIp { get; set; }
    public string? CachedInternalIp { get; set; }
    public string? CachedMacAddress { get; set; }

    public Dictionary<string, int> PrintLastDocCopyCounts { get; set; } = new();

    public bool KkmApiEnabled { get; set; } = true;
    public string KkmApiEnvironment { get; set; } = "prod";
    public Dictionary<string, string> KkmApiTokens { get; set; } = new();
    public string? KkmApiTokensMovedAt { get; set; }
    public KkmApiLastKkt? KkmApiLastKkt { get; set; }

    public bool NightRunEnabled { get; set; } = true;
    public bool NightShutdownEnabled { get; set; } = true;
    public string? NightRunLastDate      { get; set; }
    public string? NightShutdownLastDate { get; set; }
    public string? NightRunStartedAt     { get; set; }
    public bool NightRunKkmConnected     { get; set; }

    /// <summary>
    /// JsonIgnore keeps this flag out of the saved JSON, so it is never read back from it.
    /// </summary>
    [JsonIgnore]
    internal bool IsReadFailure { get; set; }
}

public sealed class KkmApiLastKkt
{
    /// <summary>
    /// Each field defaults to an empty string rather than null.
    /// </summary>
    public string Rnm { get; set; } = "";
    public string Inn { get; set; } = "";
    public string Fn { get; set; } = "";
    public string Address { get; set; } = "";
    public string Ofd { get; set; } = "";
}
