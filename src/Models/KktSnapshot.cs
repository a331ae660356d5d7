using System;
using System.Collections.Generic;

namespace EvvoDex.Models;

/// <summary>
/// One read of the register's state. String fields start as "-" and nullable fields stay null until
/// a value has been read, so "-" and null both mean "not read", not an empty or false value.
/// </summary>
public sealed class KktSnapshot
{
    public bool IsConnected { get; set; }
    /// <summary>
    /// Null means the blocked state is unknown, which is kept apart from false.
    /// </summary>
    public System.Nullable<bool> IsBlocked { get; set; }
    public System.Nullable<DateTime> ReadAt { get; set; }
    public bool StatusReadOk { get; set; }
    public bool FatalReadOk { get; set; }

    /// <summary>
    /// Shown before any connection is made, and stays until a reader replaces it.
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
    public System.Nullable<bool> OfdHasConnection { get; set; }
    public System.Nullable<bool> OfdHasUnsent     { get; set; }
    public System.Nullable<int> OfdExchangeStatusBits { get; set; }
    public System.Nullable<int> OfdUnsentDocumentsCount { get; set; }
    public System.Nullable<int> OfdFirstUnsentDocumentNumber { get; set; }
    public System.Nullable<DateTime> OfdFirstUnsentDateTime { get; set; }
    public System.Nullable<DateTime> OfdLastSuccessfulOkp { get; set; }
    public System.Nullable<bool> OfdMessageRead { get; set; }
    public System.Nullable<DateTime> OfdLastSuccessfulConnection { get; set; }
    public System.Nullable<int> OfdNetworkErrorCode { get; set; }
    public string? OfdNetworkErrorText { get; set; }
    public System.Nullable<int> OfdErrorCode { get; set; }
    public string? OfdErrorText { get; set; }
    public System.Nullable<int> FnErrorCode { get; set; }
    public string? FnErrorText { get; set; }
    public System.Nullable<int> OfdErrorDocumentNumber { get; set; }
    public System.Nullable<int> OfdErrorCommandCode { get; set; }
    public System.Nullable<bool> OfdDataForSendIsEmpty { get; set; }
    public System.Nullable<bool> FnMemoryOverflow { get; set; }
    public System.Nullable<bool> FnOfdTimeout { get; set; }
    public System.Nullable<bool> FnCriticalError { get; set; }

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

            if (FfdNumber.Equals("1.2", StringComparison.Ordinal))
                return true;

            if (FfdNumber.StartsWith("1.", StringComparison.Ordinal))
            {
                // "1.05" is FFD 1.05, not 1.5: a minor that starts with a zero counts as 0.
                var tail = FfdNumber.Substring(2);
                if (tail.StartsWith('0')) tail = "0";

                if (int.TryParse(tail, out var mm) && mm >= 2)
                    return true;
            }

            // Only a bare integer gets here. "1.2" fails int.TryParse, so the dotted and
            // whole-number forms never overlap.
            if (int.TryParse(FfdNumber, out var plain) && plain >= 4)
                return true;

            return false;
        }
    }

    /// <summary>
    /// Same parsing as IsFfd12OrHigher with lower limits: the minor must be at least 1 ("1.10"
    /// gives 10, true; "1.0" false), or a bare integer at least 3.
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
                if (tail.StartsWith('0')) tail = "0";

                // Any "1.x" with a minor of 1 or more passes here, so "1.2" is accepted and
                // "1.05" is not.
                if (int.TryParse(tail, out var mm) && mm >= 1)
                    return true;
            }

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
    public System.Nullable<int> ShiftNumber { get; set; }
    public bool IsShiftExpired24h { get; set; }
    public System.Nullable<DateTime> ShiftOpenedAt { get; set; }
    public bool CanOpenShift { get; set; }

    public System.Nullable<double> ShiftRevenue { get; set; }
    public System.Nullable<int> ShiftReceiptCount { get; set; }
    public System.Nullable<double> ShiftCashSum { get; set; }

    public System.Nullable<int> FnDaysLeft { get; set; }
    public System.Nullable<DateTime> FnValidTo { get; set; }

    public System.Nullable<int> FnRegistrationsCount { get; set; }
    public System.Nullable<int> FnRegistrationsRemain { get; set; }

    public FnLifeState FnState { get; set; } = FnLifeState.Unknown;

    public System.Nullable<int> FnFlags { get; set; }

    public System.Nullable<bool> FnNeedReplacement { get; set; }
    public System.Nullable<bool> FnResourceExhausted { get; set; }

    public System.Nullable<bool> KktFiscal { get; set; }
    public System.Nullable<bool> FnFiscal { get; set; }
    public System.Nullable<bool> FnPresent { get; set; }
    public System.Nullable<bool> FnInvalid { get; set; }

    public System.Nullable<bool> PaperPresent { get; set; }
    public System.Nullable<bool> PaperNearEnd { get; set; }
    public System.Nullable<bool> CoverOpened { get; set; }

    public System.Nullable<bool> PrinterConnectionLost { get; set; }
    public System.Nullable<bool> PrinterError { get; set; }
    public System.Nullable<bool> CutError { get; set; }
    public System.Nullable<bool> PrinterOverheat { get; set; }

    public System.Nullable<DateTime> KktDateTime { get; set; }

    public System.Nullable<DateTime> KktDateTimeReadAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so a fresh snapshot can be enumerated without a null check.
    /// </summary>
    public List<string> FatalErrors { get; set; } = new List<string>();

    /// <summary>
    /// Default text until an operator is read from the register.
    /// </summary>
    public string OperatorInfoText { get; set; } = "Оператор: системный администратор";

    public System.Nullable<bool> HasOpenDocument { get; set; }
    public System.Nullable<bool> RtcFault { get; set; }

    // Питание: источник (от сети / от батареи), заряд аккумулятора, напряжения
    public System.Nullable<int>    BatteryCharge      { get; set; }    // 0..100, null если недоступно
    public System.Nullable<double> BatteryVoltage     { get; set; }    // В, null если недоступно
    public System.Nullable<bool>   UseBattery         { get; set; }    // true = питание от аккумулятора
    public System.Nullable<bool>   BatteryCharging    { get; set; }
    public System.Nullable<bool>   CanPrintOnBattery  { get; set; }
    public System.Nullable<double> RtcBatteryVoltage  { get; set; }
    public System.Nullable<double> PowerSupplyVoltage { get; set; }

    public System.Nullable<bool>   SoftBound            { get; set; }
    public System.Nullable<bool>   SoftLocked           { get; set; }
    public System.Nullable<int>    SoftLockDaysToCheck  { get; set; }
    public string?                 SoftLockName         { get; set; }
    public System.Nullable<int>    FnDocumentsResource  { get; set; }
    public System.Nullable<int>    FnFreeMemoryKb       { get; set; }

    // Маркировка — признаки блокировок / уведомлений
    public System.Nullable<bool>   MarkingBlocked             { get; set; }
    public System.Nullable<int>    MarkingNoticeMemoryPercent { get; set; }
    public System.Nullable<int>    MarkingNoticeCount         { get; set; }

    public System.Nullable<int>      IsmUnsentCount           { get; set; }
    public System.Nullable<DateTime> IsmFirstUnsentDateTime   { get; set; }
    public System.Nullable<int>      IsmNetworkErrorCode      { get; set; }
    public string?                   IsmNetworkErrorText      { get; set; }
    public System.Nullable<int>      IsmErrorCode             { get; set; }
    public string?                   IsmErrorText             { get; set; }

    /// <summary>
    /// Explicit parameterless constructor. Every property has a setter or an initial value, so an
    /// instance can be filled in field by field.
    /// </summary>
    public KktSnapshot() { }
}
