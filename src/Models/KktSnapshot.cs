/*
 * Holds one reading of a KKT's state as settable properties, with display defaults so an unfilled
 * snapshot shows "-" for most text. Nullable bools, numbers and dates let null stand apart from a
 * read false or zero. The only computed members are the two FFD checks, which parse FfdNumber the
 * same way with different thresholds. Nothing in the class validates or links its values; whoever
 * fills it sets each property on its own.
 */
using System;
using System.Collections.Generic;

namespace EvvoDex.Models;

public sealed class KktSnapshot
{
    public bool IsConnected { get; set; }
    public bool? IsBlocked { get; set; }
    public DateTime? ReadAt { get; set; }
    /// <summary>
    /// Both start false, so a fresh snapshot reports neither read as having succeeded.
    /// </summary>
    public bool StatusReadOk { get; set; }
    public bool FatalReadOk { get; set; }

    /// <summary>
    /// Among the non-nullable strings, only this and OperatorInfoText start with something other
    /// than "-".
    /// </summary>
    public string StatusText { get; set; } = "Не подключено";
    public string ComPort { get; set; } = "-";
    public string Baud { get; set; } = "-";

    public string ModelName { get; set; } = "-";
    public string SerialNumber { get; set; } = "-";
    public string FnNumber { get; set; } = "-";

    public string Inn { get; set; } = "-";
    public string OrgName { get; set; } = "-";
    public string KktRegNumber { get; set; } = "-";

    public string OfdInn { get; set; } = "-";
    public string OfdName { get; set; } = "-";
    public bool? OfdHasConnection { get; set; }
    public bool? OfdHasUnsent     { get; set; }
    public int? OfdExchangeStatusBits { get; set; }
    public int? OfdUnsentDocumentsCount { get; set; }
    public int? OfdFirstUnsentDocumentNumber { get; set; }
    public DateTime? OfdFirstUnsentDateTime { get; set; }
    public DateTime? OfdLastSuccessfulOkp { get; set; }
    public bool? OfdMessageRead { get; set; }
    public DateTime? OfdLastSuccessfulConnection { get; set; }
    public int? OfdNetworkErrorCode { get; set; }
    public string? OfdNetworkErrorText { get; set; }
    public int? OfdErrorCode { get; set; }
    public string? OfdErrorText { get; set; }
    public int? FnErrorCode { get; set; }
    public string? FnErrorText { get; set; }
    public int? OfdErrorDocumentNumber { get; set; }
    public int? OfdErrorCommandCode { get; set; }
    public bool? OfdDataForSendIsEmpty { get; set; }
    public bool? FnMemoryOverflow { get; set; }
    public bool? FnOfdTimeout { get; set; }
    public bool? FnCriticalError { get; set; }

    /// <summary>
    /// Only FfdNumber feeds the two FFD checks below; FfdKkt and FfdFn are not read by them.
    /// </summary>
    public string FfdNumber { get; set; } = "-";
    public string FfdKkt { get; set; } = "-";
    public string FfdFn { get; set; } = "-";

    /// <summary>
    /// True for "1.2", for "1.x" where x is at least 2, and for a whole number of 4 or more. A minor
    /// with a leading zero ("1.05", "1.0") counts as 0, so it is below 1.1. Blank, "-" and forms
    /// like "2.0" give false.
    /// </summary>
    public bool IsFfd12OrHigher
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FfdNumber) || FfdNumber == "-")
                return false;

            // An exact "1.2" returns at once; it would also pass the minor check below.
            if (FfdNumber.Equals("1.2", StringComparison.Ordinal))
                return true;

            if (FfdNumber.StartsWith("1.", StringComparison.Ordinal))
            {
                // "1.05" is FFD 1.05, not 1.5: a minor that starts with a zero counts as 0.
                var tail = FfdNumber.Substring(2);
                if (tail.StartsWith('0')) tail = "0";

                // "1.3" gives tail 3 and returns true. "1.1" gives 1 and falls through. "1."
                // leaves an empty tail that fails to parse.
                if (int.TryParse(tail, out var mm) && mm >= 2)
                    return true;
            }

            // A bare integer like "4" or "10" passes. "1.1", "1.05" and "2.0" fail int.TryParse
            // because of the dot, so they end at false.
            if (int.TryParse(FfdNumber, out var plain) && plain >= 4)
                return true;

            return false;
        }
    }

    /// <summary>
    /// Same parse as IsFfd12OrHigher with thresholds one lower: an exact "1.1" or "1.2", a "1.x"
    /// minor of 1 or more, or a whole number of 3 or more; blank and "-" give false.
    /// </summary>
    public bool IsFfd11OrHigher
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FfdNumber) || FfdNumber == "-")
                return false;

            if (FfdNumber.Equals("1.1", StringComparison.Ordinal))
                return true;

            // Если доступен ФФД 1.2 — 1.1 тоже поддерживается
            if (FfdNumber.Equals("1.2", StringComparison.Ordinal))
                return true;

            if (FfdNumber.StartsWith("1.", StringComparison.Ordinal))
            {
                var tail = FfdNumber.Substring(2);
                // As above, "1.05" becomes tail "0", fails the minor test, then fails the integer
                // parse and gives false.
                if (tail.StartsWith('0')) tail = "0";

                // Any "1.x" with a minor of 1 or more passes here, so "1.2" is accepted and
                // "1.05" is not.
                if (int.TryParse(tail, out var mm) && mm >= 1)
                    return true;
            }

            // "3" passes here though it fails IsFfd12OrHigher; "2" gives false.
            if (int.TryParse(FfdNumber, out var plain) && plain >= 3)
                return true;

            return false;
        }
    }
    public string RetailAddress { get; set; } = "-";
    public string PlaceOfSettlement { get; set; } = "-";

    public string MarkingEnabled { get; set; } = "-";
    public string ExciseEnabled { get; set; } = "-";
    public string TaxSystems { get; set; } = "-";

    public string ShiftText { get; set; } = "-";
    public string Shift24hText { get; set; } = "-";
    public int? ShiftNumber { get; set; }
    /// <summary>
    /// These shift flags are plain bools that default to false, unlike most flags in the class, so
    /// false cannot be told apart from unread.
    /// </summary>
    public bool IsShiftExpired24h { get; set; }
    public DateTime? ShiftOpenedAt { get; set; }
    public bool CanOpenShift { get; set; }

    public double? ShiftRevenue { get; set; }
    public int? ShiftReceiptCount { get; set; }
    public double? ShiftCashSum { get; set; }

    public int? FnDaysLeft { get; set; }
    public DateTime? FnValidTo { get; set; }

    public int? FnRegistrationsCount { get; set; }
    public int? FnRegistrationsRemain { get; set; }

    /// <summary>
    /// Starts as Unknown, the enum's zero value, rather than null.
    /// </summary>
    public FnLifeState FnState { get; set; } = FnLifeState.Unknown;

    /// <summary>
    /// Kept as a raw int with no decoding in this class.
    /// </summary>
    public int? FnFlags { get; set; }

    public bool? FnNeedReplacement { get; set; }
    public bool? FnResourceExhausted { get; set; }

    public bool? KktFiscal { get; set; }
    public bool? FnFiscal { get; set; }
    public bool? FnPresent { get; set; }
    public bool? FnInvalid { get; set; }

    public bool? PaperPresent { get; set; }
    public bool? PaperNearEnd { get; set; }
    public bool? CoverOpened { get; set; }

    public bool? PrinterConnectionLost { get; set; }
    public bool? PrinterError { get; set; }
    public bool? CutError { get; set; }
    public bool? PrinterOverheat { get; set; }

    public DateTime? KktDateTime { get; set; }

    public DateTime? KktDateTimeReadAt { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated or added to at once; the
    /// public setter can still replace it.
    /// </summary>
    public List<string> FatalErrors { get; set; } = new List<string>();

    /// <summary>
    /// Default operator text, kept until something sets it.
    /// </summary>
    public string OperatorInfoText { get; set; } = "Оператор: системный администратор";

    public bool? HasOpenDocument { get; set; }
    public bool? RtcFault { get; set; }

    // Питание: источник (от сети / от батареи), заряд аккумулятора, напряжения
    public int?    BatteryCharge      { get; set; }    // 0..100, null если недоступно
    public double? BatteryVoltage     { get; set; }    // В, null если недоступно
    public bool?   UseBattery         { get; set; }    // true = питание от аккумулятора
    public bool?   BatteryCharging    { get; set; }
    public bool?   CanPrintOnBattery  { get; set; }
    public double? RtcBatteryVoltage  { get; set; }
    public double? PowerSupplyVoltage { get; set; }

    public bool?   SoftBound            { get; set; }
    public bool?   SoftLocked           { get; set; }
    public int?    SoftLockDaysToCheck  { get; set; }
    /// <summary>
    /// Nullable strings such as this one start as null, not "-".
    /// </summary>
    public string?                 SoftLockName         { get; set; }
    public int?    FnDocumentsResource  { get; set; }
    public int?    FnFreeMemoryKb       { get; set; }

    // Маркировка — признаки блокировок / уведомлений
    public bool?   MarkingBlocked             { get; set; }
    public int?    MarkingNoticeMemoryPercent { get; set; }
    public int?    MarkingNoticeCount         { get; set; }

    public int?      IsmUnsentCount           { get; set; }
    public DateTime? IsmFirstUnsentDateTime   { get; set; }
    public int?      IsmNetworkErrorCode      { get; set; }
    public string?                   IsmNetworkErrorText      { get; set; }
    public int?      IsmErrorCode             { get; set; }
    public string?                   IsmErrorText             { get; set; }

    /// <summary>
    /// All defaults come from the property initializers; the constructor adds nothing.
    /// </summary>
    public KktSnapshot() { }
}
