/*
 * Turns one reading of a cash register's state (a KktSnapshot) and the driver's last error code
 * into a list of operator-facing reasons why the register is blocked or soon will be. Each reason
 * carries a severity and a suggested action. Analyze builds that list. IsBlocked, ToText and
 * ToSheetValue render it, and StripTimestamp removes the time line from ToSheetValue's output so
 * two status values can be compared. BuildDiagnostics shows the same snapshot as name–value pairs
 * without judging it. Everything is static and shares only constants and the error-code table;
 * status and reasons agree only when the list passed in came from Analyze on that same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoDex.Models;

namespace EvvoDex.Utils;

/// <summary>Причины блокировки ККТ по ФФД (для операторов кассы).</summary>
public static class KktBlockReasons
{
    /// <summary>Если ККТ долго не отправляет документы в ОФД — ФН блокируется через 30 дней.</summary>
    public const int OfdUnsentBlockDays = 30;

    /// <summary>URI окна «Причина блокировки».</summary>
    public const string WindowLink = "dorvilor://kkm-block";

    /// <summary>С этого дня без отправки показываем предупреждение до блокировки.</summary>
    private const int OfdUnsentWarnDays = 20;

    /// <summary>Значения колонки «Статус» в Google-таблице.</summary>
    public const string SheetStatusBlocked = "ЗАБЛОКИРОВАНА";
    /// <summary>
    /// ToSheetValue writes one of these three values as the first line of its output.
    /// StripTimestamp keeps that line, so a change of status always shows up when two stripped
    /// values are compared.
    /// </summary>
    public const string SheetStatusWarning = "ПРЕДУПРЕЖДЕНИЕ";
    public const string SheetStatusOk = "ОК";

    /// <summary>Префикс строки «Обновлено: …» в статусе, который программа шлёт в таблицу.
    /// По нему решаем, менялись ли причины блокировки — время обновления внутрь не входит,
    /// иначе запись уходила бы в таблицу каждый снимок.</summary>
    private const string SheetTimestampPrefix = "Обновлено: ";

    /// <summary>Порог напряжения батарейки часов (CR2032), ниже которого она считается севшей.</summary>
    public const double RtcBatteryLowVoltage = 2.5;

    /// <summary>Код ошибки драйвера блокирует работу ККТ?</summary>
    public static bool IsBlockingErrorCode(int code) => BlockingErrorActions.ContainsKey(code);

    /// <summary>
    /// Runs a fixed series of independent checks over the snapshot, and each check that fires
    /// appends one BlockReason. Some checks suppress others so the same fault is not reported
    /// twice, for example the expiry and memory-fault cases below. The now parameter replaces the
    /// clock for every age calculation. lastErrorCode is the driver's most recent error; 0 means
    /// none.
    /// </summary>
    public static List<BlockReason> Analyze(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null, DateTime? now = null)
    {
        // A null or disconnected snapshot yields this empty list rather than null, so callers can
        // enumerate the result without a check.
        var list = new List<BlockReason>();
        if (s == null || !s.IsConnected) return list;
        // Read once, so every age in this call (OFD backlog, ISM backlog, expiry) is measured
        // against the same instant.
        var nowTime = now ?? DateTime.Now;

        // Критические ошибки ФН
        if (s.FnCriticalError == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Критическая ошибка ФН", "ФН неисправен."));

        // Only the not-yet-activated and the closed lifecycle states add a reason here; FiscalMode
        // and unknown states fall through silently.
        switch (s.FnState)
        {
            case FnLifeState.Initial:
            case FnLifeState.Configured:
                list.Add(new BlockReason(BlockSeverity.Blocking,
                    "ФН не активирован — ККТ не зарегистрирована на этот ФН",
                    "Выполните регистрацию/перерегистрацию ККТ."));
                break;
            case FnLifeState.PostFiscalMode:
            case FnLifeState.AccessArchive:
                list.Add(new BlockReason(BlockSeverity.Blocking,
                    "ФН закрыт (постфискальный режим / доступ к архиву)",
                    "Установите и зарегистрируйте новый ФН."));
                break;
        }

        // Срок действия ФН истёк (после этого ФН переходит в постфискальный режим — документы не пробиваются).
        // Считаем по дате окончания, а если её нет — по числу оставшихся дней.
        var remainingDays = s.FnDaysLeft;
        // FnValidTo wins whenever it is present, compared by date only, so a validity date equal
        // to today is not yet expired. FnDaysLeft is consulted only when there is no date; for
        // example, null date with 0 days left counts as expired.
        var expired = s.FnValidTo.HasValue
            ? s.FnValidTo.Value.Date < nowTime.Date
            : remainingDays.HasValue && remainingDays.Value <= 0;
        // The action text is left empty, and ToText and ToSheetValue drop the arrow for blank
        // actions.
        if (expired)
            list.Add(new BlockReason(BlockSeverity.Blocking,
                "Истёк срок действия ФН" + (s.FnValidTo.HasValue ? $" ({s.FnValidTo:dd.MM.yyyy})" : ""),
                ""));

        // Память ФН заполнена на 99% (по архиву)
        if (s.FnMemoryOverflow == true)
            list.Add(new BlockReason(BlockSeverity.Warning,
                "Память (архив) ФН заполнена на 99% — скоро чеки перестанут пробиваться",
                "Срочно замените ФН."));

        // Ресурс ФН на исходе
        if (!expired && s.FnNeedReplacement == true)
        {
            // Exactly one of the two resource warnings is added, because of the else-if. Both are
            // skipped once expired, since the blocking expiry reason already covers them.
            list.Add(new BlockReason(BlockSeverity.Warning, "Ресурс ФН на исходе", ""));
        }
        else if (!expired && s.FnResourceExhausted == true)
        {
            // Reached only when FnNeedReplacement is not true, so this is the milder of the two
            // resource messages.
            list.Add(new BlockReason(BlockSeverity.Warning, "Ресурс ФН заканчивается (менее 30 дней)", ""));
        }

        // Документы не передаются в ОФД — через 30 дней ФН блокируется.
        if (s.OfdFirstUnsentDateTime.HasValue && s.OfdUnsentDocumentsCount.GetValueOrDefault(1) > 0)
        {
            // GetValueOrDefault(1) on the line above treats an unknown unsent count as one
            // document. The check is skipped only when the count is known to be zero or less.
            var firstUnsent = s.OfdFirstUnsentDateTime.Value;
            // Dates in year 2000 or earlier are ignored, so no age-based warning is produced from
            // them.
            if (firstUnsent.Year > 2000)
            {
                var age = nowTime - firstUnsent;
                // Whole days, rounded down: 29 days 23 hours gives 29, which stays a warning. A
                // first-unsent time in the future gives a negative value, and no branch below
                // fires.
                var days = (int)Math.Floor(age.TotalDays);
                // The document number is shown only when known, for example " ФД №1234"; otherwise
                // the text is empty.
                var fd = s.OfdFirstUnsentDocumentNumber.HasValue
                    ? $" ФД №{s.OfdFirstUnsentDocumentNumber}" : "";
                // Three bands from the age. At 30 or more days the reason is Blocking. From 20 to
                // 29 days it is a warning with the days left; for example 25 days shows "через 5
                // дн.". Under 20 days, a warning appears only once the backlog is at least 12
                // hours old.
                if (days >= OfdUnsentBlockDays)
                {
                    list.Add(new BlockReason(BlockSeverity.Blocking,
                        $"Документы не передаются в ОФД {days} дн. (первый неотправленный{fd} от {firstUnsent:dd.MM.yyyy})",
                        "Восстановите интернет/связь с ОФД и проверьте договор с ОФД."));
                }
                else if (days >= OfdUnsentWarnDays)
                {
                    list.Add(new BlockReason(BlockSeverity.Warning,
                        $"Документы не передаются в ОФД {days} дн. — через {OfdUnsentBlockDays - days} дн. ФН заблокируется",
                        "Восстановите интернет/связь с ОФД."));
                }
                else if (age.TotalHours >= 12)
                {
                    // This message gives the projected block date as the first unsent time plus
                    // OfdUnsentBlockDays. A backlog starting on 01.03 shows 31.03.
                    list.Add(new BlockReason(BlockSeverity.Warning,
                        $"Не отправлено в ОФД {s.OfdUnsentDocumentsCount?.ToString() ?? "несколько"} док. с {firstUnsent:dd.MM.yyyy HH:mm} — если не отправить, ФН заблокируется {firstUnsent.AddDays(OfdUnsentBlockDays):dd.MM.yyyy}",
                        "Проверьте интернет и настройки ОФД на ККМ."));
                }
            }
        }

        // Each flag or error check from here on is independent, so several reasons can come from
        // one snapshot.
        if (s.FnOfdTimeout == true)
            list.Add(new BlockReason(BlockSeverity.Warning, "Превышено время ожидания ответа от ОФД", "Проверьте интернет и настройки ОФД на ККМ."));
        if (s.IsShiftExpired24h)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Смена открыта более 24 часов", "Закройте смену (Z-отчёт)."));

        // Ошибки обмена ФН / ОФД
        if (s.FnErrorCode is not (null or 0))
            list.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ФН при обмене с ОФД: " + Describe(s.FnErrorCode.Value, s.FnErrorText)));
        // Error codes of null or 0 are both treated as no error. Describe adds the device's text
        // when it is present.
        if (s.OfdErrorCode is not (null or 0))
            list.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ОФД: " + Describe(s.OfdErrorCode.Value, s.OfdErrorText)));
        if (s.OfdNetworkErrorCode is not (null or 0))
            list.Add(new BlockReason(BlockSeverity.Warning, "Ошибка сети при связи с ОФД: " + Describe(s.OfdNetworkErrorCode.Value, s.OfdNetworkErrorText)));

        // Батарейка часов ККМ
        var rtcLow = s.RtcBatteryVoltage is > 0 and < RtcBatteryLowVoltage;
        // Fatal error strings are classified only by substrings in IsMemoryFault, which also
        // matches clock-related texts.
        var memFaults = s.FatalErrors.Where(IsMemoryFault).ToList();
        // Данные ККТ сбились из-за батарейки: батарейка села или часы сбиты, и есть сбои памяти.
        var rtcLost = (rtcLow || s.RtcFault == true) && memFaults.Count > 0;
        // A low battery alone is only a warning, added further down. Memory-type fatal errors with
        // a low battery or RTC fault are merged into this single blocking reason. For example, 2.3
        // V plus a fatal error mentioning "памяти" ends up here.
        if (rtcLost)
        {
            // Voltage is shown only when a positive reading exists, so an RTC fault with no
            // voltage reading omits it.
            var v = s.RtcBatteryVoltage is > 0 ? $" ({s.RtcBatteryVoltage.Value:0.00} В)" : "";
            list.Add(new BlockReason(BlockSeverity.Blocking,
                "Села батарейка часов ККМ" + v + " — из-за этого сбились данные ККТ: " + string.Join("; ", memFaults),
                "Замените батарейку часов (CR2032) и выполните технологическое обнуление ККТ в сервисном центре; затем восстановите настройки и дату/время. Регистрационные данные хранятся в ФН и не теряются. Обратитесь в поддержку КТО."));
        }

        // Фатальные ошибки ККТ (сбои памяти уже учтены выше вместе с батарейкой часов)
        foreach (var fatal in rtcLost ? s.FatalErrors.Where(f => !IsMemoryFault(f)).ToList() : s.FatalErrors)
        {
            // When rtcLost is true, the loop skips the memory faults already reported above. The
            // action is picked by the first matching substring, checked in order: restart hint,
            // then clock-battery hint, then the generic support hint.
            list.Add(new BlockReason(BlockSeverity.Blocking, "Фатальная ошибка ККТ: " + fatal,
                fatal.Contains("перезагрузка") ? "Выключите и включите ККМ."
                : fatal.Contains("часов") ? "Замените батарейку часов ККМ и установите дату/время — обратитесь в поддержку КТО."
                : "Обратитесь в поддержку КТО (сервисный центр)."));
        }

        // ФН отсутствует/не активен
        if (s.FnPresent == false && s.FnPresent.HasValue)
            list.Add(new BlockReason(BlockSeverity.Blocking, "ФН не обнаружен в ККМ", "Проверьте, установлен ли ФН и подключён ли шлейф."));
        else
        {
            // Checked only when the FN is not known to be absent. It is skipped when a fatal error
            // text already names an FN from another device, since the loop above reported that
            // case.
            if (s.FnInvalid == true && !s.FatalErrors.Exists(f => f.Contains("ФН из другой")))
                list.Add(new BlockReason(BlockSeverity.Blocking, "Установлен некорректный ФН (от другой ККТ)", "Установите ФН, на который зарегистрирована эта ККТ."));
        }
        // An unregistered device takes precedence. FnFiscal false is reported only outside the
        // Initial and Configured states, which already added their own activation reason in the
        // switch.
        if (s.KktFiscal == false && s.KktFiscal.HasValue)
            list.Add(new BlockReason(BlockSeverity.Blocking, "ККТ не зарегистрирована", "Выполните регистрацию ККТ."));
        else if (s.FnFiscal == false && s.FnFiscal.HasValue && s.FnState is not (FnLifeState.Initial or FnLifeState.Configured))
            list.Add(new BlockReason(BlockSeverity.Blocking, "ФН не фискализирован", "Выполните регистрацию/перерегистрацию с этим ФН."));

        // Бумага / крышка / принтер
        if (s.PaperPresent == false && s.PaperPresent.HasValue)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Нет бумаги", "Вставьте новый рулон чековой ленты."));
        else if (s.PaperNearEnd == true)
            list.Add(new BlockReason(BlockSeverity.Warning, "Бумага скоро закончится", "Подготовьте новый рулон."));

        // Printer conditions are independent, so an open cover and a cutter error can both appear
        // at once.
        if (s.CoverOpened == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Открыта крышка принтера", "Закройте крышку до щелчка."));
        if (s.PrinterConnectionLost == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Нет связи с принтером чеков", "Перезагрузите ККМ; если не помогло — сервисный центр."));
        if (s.PrinterError == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Ошибка печатающего устройства", "Перезагрузите ККМ, проверьте бумагу и крышку."));
        if (s.CutError == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Ошибка отрезчика", "Откройте крышку, уберите застрявшую бумагу, закройте крышку."));
        if (s.PrinterOverheat == true)
            list.Add(new BlockReason(BlockSeverity.Blocking, "Перегрев печатающей головки", "Дайте ККМ остыть 10–15 минут."));

        // An open document is a warning only; it does not by itself make IsBlocked true.
        if (s.HasOpenDocument == true)
            list.Add(new BlockReason(BlockSeverity.Warning, "В ККМ открыт незакрытый документ/чек", "Допробейте или отмените чек в кассовой программе."));

        // Расхождение часов ККМ с компьютером (документ с датой раньше последнего ФД ФН не примет)
        if (s.KktDateTime is { } kktClock && s.KktDateTimeReadAt is { } clockReadAt)
        {
            // Смещение считается от момента чтения часов, а не от текущего времени.
            var diff = kktClock - clockReadAt;
            // The absolute offset must reach 5 minutes. The sign chooses the advice: a negative
            // diff means the device clock is behind the moment it was read. For example, −90
            // minutes is rendered by FormatSpan as "1 ч 30 мин".
            if (Math.Abs(diff.TotalMinutes) >= 5)
                list.Add(new BlockReason(BlockSeverity.Warning,
                    $"Часы ККМ расходятся с компьютером на {FormatSpan(diff)} (ККМ: {kktClock:dd.MM.yyyy HH:mm})",
                    diff.TotalMinutes < 0
                        ? "Часы ККМ отстают — проверьте батарейку часов и синхронизируйте время."
                        : "Часы ККМ спешат — синхронизируйте время (документ с датой раньше последнего ФД ФН не примет)."));
        }

        // Аккумулятор / питание
        if (s.UseBattery == true)
        {
            // Battery checks run only when the device reports running on battery. Being unable to
            // print is blocking. Otherwise a charge of 20% or less is a warning; for example, 15%
            // gives a warning and 21% gives nothing.
            if (s.CanPrintOnBattery == false)
                list.Add(new BlockReason(BlockSeverity.Blocking, "Аккумулятор разряжен — ККМ не может печатать" + (s.BatteryCharge.HasValue ? $" (заряд {s.BatteryCharge}%)" : ""), "Подключите ККМ к блоку питания."));
            else if (s.BatteryCharge is { } charge && charge <= 20)
                list.Add(new BlockReason(BlockSeverity.Warning, $"Низкий заряд аккумулятора ККМ: {charge}%", "Подключите ККМ к блоку питания."));
        }
        // Батарейка часов села, но данные ККТ пока не сбились.
        if (rtcLow && !rtcLost)
            list.Add(new BlockReason(BlockSeverity.Warning,
                $"Села батарейка часов ККМ ({s.RtcBatteryVoltage!.Value:0.00} В)",
                "Замените батарейку часов — иначе после выключения ККМ собьются дата и время и ККМ заблокируется."));

        // Привязка к ПО: блокировка и приближающиеся сроки проверки
        if (s.SoftLocked == true)
            list.Add(new BlockReason(BlockSeverity.Blocking,
                "ККТ заблокирована привязкой к программе" + (string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»"),
                "Запустите программу, к которой привязана ККТ, или снимите привязку (поддержка КТО)."));
        else if (s.SoftBound == true && s.SoftLockDaysToCheck is { } toCheck && toCheck <= 3)
            list.Add(new BlockReason(BlockSeverity.Warning,
                $"ККТ привязана к программе{(string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»")} — проверка через {toCheck} дн.",
                "Запустите эту программу, иначе ККТ заблокируется."));

        // Ресурс ФН (приближение к исчерпанию)
        if (s.FnDocumentsResource is { } res && res is >= 0 and < 1000 && !expired)
            list.Add(new BlockReason(BlockSeverity.Warning, $"Память ФН почти заполнена: осталось ≈{res} документов", ""));
        // Only an exact remaining count of 0 triggers this. A null count or a positive count adds
        // nothing.
        if (s.FnRegistrationsRemain is { } reregs && reregs == 0)
            list.Add(new BlockReason(BlockSeverity.Warning, "Исчерпан лимит перерегистраций ФН",
                "Следующая перерегистрация — только с новым ФН."));
        // Fires for 1 to 15 days left. It is suppressed when the FN is expired or when
        // FnNeedReplacement already produced the resource warning earlier.
        if (!expired && s.FnDaysLeft is { } daysLeft && daysLeft is > 0 and <= 15 && s.FnNeedReplacement != true)
            list.Add(new BlockReason(BlockSeverity.Warning, $"ФН закончится через {daysLeft} дн.", "Замените ФН заранее."));

        // Маркировка и уведомления в ИСМ
        if (s.MarkingBlocked == true || s.MarkingNoticeMemoryPercent == 100)
            list.Add(new BlockReason(BlockSeverity.Blocking,
                "Работа с маркированным товаром заблокирована: переполнена память уведомлений ФН"
                + (s.MarkingNoticeCount is > 0 ? $" (неотправлено {s.MarkingNoticeCount})" : ""),
                "Восстановите интернет — уведомления должны уйти в ИСМ (ОФД)."));
        else if (s.MarkingNoticeMemoryPercent is { } notePct && notePct >= 80)
            list.Add(new BlockReason(BlockSeverity.Warning,
                $"Память уведомлений о маркировке заполнена более чем на {notePct}%",
                "Проверьте интернет — уведомления не уходят в ИСМ."));
        // Needs a positive unsent count and a first-unsent date after 2000. Without the date there
        // is no age to measure, so nothing is added.
        if (s.IsmUnsentCount is > 0 && s.IsmFirstUnsentDateTime is { } ismFirst && ismFirst.Year > 2000)
        {
            // Whole days, rounded down. A backlog of 23 hours gives 0 and stays silent; 1 day or
            // more produces the warning.
            var ismDays = (int)Math.Floor((nowTime - ismFirst).TotalDays);
            if (ismDays >= 1)
                list.Add(new BlockReason(BlockSeverity.Warning,
                    $"Уведомления о маркировке не передаются в ИСМ {ismDays} дн. (неотправлено {s.IsmUnsentCount})",
                    "Проверьте интернет и настройки ИСМ на ККМ."));
        }
        // Same null-or-zero rule as the OFD errors; network errors to ISM are checked separately
        // below.
        if (s.IsmErrorCode is not (null or 0))
            list.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ИСМ: " + Describe(s.IsmErrorCode.Value, s.IsmErrorText)));
        if (s.IsmNetworkErrorCode is not (null or 0))
            list.Add(new BlockReason(BlockSeverity.Warning, "Ошибка сети при связи с ИСМ: " + Describe(s.IsmNetworkErrorCode.Value, s.IsmNetworkErrorText)));

        // Последняя ошибка драйвера (если состояние ККТ не показывает, что она уже устранена)
        var alreadyCovered = lastErrorCode switch
        {
            44 => s.PaperPresent == true,
            45 => s.CoverOpened == false,
            46 => s.PrinterConnectionLost == false,
            114 => s.PrinterOverheat == false,
            150 => s.CutError == false,
            68 or 141 => !s.IsShiftExpired24h,
            _ => false,
        };
        // The driver error is added only when its code is in BlockingErrorActions and the switch
        // above did not find the snapshot already showing that condition cleared. For example,
        // code 44 is skipped when PaperPresent is true; a null state counts as not cleared, so the
        // reason is kept.
        if (lastErrorCode != 0 && !alreadyCovered && BlockingErrorActions.TryGetValue(lastErrorCode, out var action))
            list.Add(new BlockReason(BlockSeverity.Blocking, LibFptrErrors.Format(lastErrorCode, lastErrorText), action));

        // Страховка: ККТ заблокирована (DT_STATUS), но конкретная причина не диагностирована
        if (s.IsBlocked == true && !list.Any(r => r.Severity == BlockSeverity.Blocking))
            list.Add(new BlockReason(BlockSeverity.Blocking,
                "ККТ заблокирована из-за ошибок (причину ККТ не сообщила)",
                "Распечатайте отчёт о состоянии расчётов / диагностику и обратитесь в поддержку КТО."));

        // Reasons are ordered by Severity. OrderBy is stable, so reasons of equal severity keep
        // the order they were added. When IsBlocked was true, the fallback just above ensures at
        // least one Blocking entry is present.
        return list.OrderBy(r => r.Severity).ToList();
    }

    /// <summary>
    /// Blocked if the device flag says so or any reason is Blocking. A Warning-only list with the
    /// flag not true returns false.
    /// </summary>
    public static bool IsBlocked(KktSnapshot s, IEnumerable<BlockReason> reasons)
        => s.IsBlocked == true || reasons.Any(r => r.Severity == BlockSeverity.Blocking);

    /// <summary>
    /// One bullet line per reason, joined with the platform newline. " → action" is appended only
    /// when the action is not blank.
    /// </summary>
    public static string ToText(IEnumerable<BlockReason> reasons)
        => string.Join(Environment.NewLine, reasons.Select(r => "• " + r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));

    /// <summary>
    /// Значение колонки «Статус» для Google-таблицы:
    /// первая строка — ОК/ПРЕДУПРЕЖДЕНИЕ/ЗАБЛОКИРОВАНА,
    /// строка «Обновлено:» — момент снимка (<paramref name="now"/> или текущее время), дальше перечень причин.
    /// </summary>
    public static string ToSheetValue(KktSnapshot s, IReadOnlyCollection<BlockReason> reasons, DateTime? now = null)
    {
        // Precedence is blocked, then any remaining reason (a warning), then OK. An empty list
        // with the device flag set still gives the blocked status.
        var status = IsBlocked(s, reasons) ? SheetStatusBlocked : reasons.Count > 0 ? SheetStatusWarning : SheetStatusOk;
        // The timestamp is always the second line, and StripTimestamp removes it by its prefix.
        // Two calls that differ only in time then compare equal after stripping.
        var lines = new List<string>
        {
            status,
            SheetTimestampPrefix + (now ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm"),
        };
        // Blocking reasons get a cross mark and all others a warning mark, followed by the same
        // text and arrow format as ToText.
        lines.AddRange(reasons.Select(r =>
            (r.Severity == BlockSeverity.Blocking ? "✖ " : "⚠ ") + r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));
        // Lines are joined with '\n' rather than Environment.NewLine, matching the '\n' split in
        // StripTimestamp.
        return string.Join("\n", lines);
    }

    /// <summary>Статус без строки «Обновлено: …» — сравнивать, не записывать: причины те же, только часы идут.</summary>
    public static string StripTimestamp(string? sheetValue)
        => sheetValue == null
            ? string.Empty
            : string.Join("\n", sheetValue.Split('\n').Where(l => !l.StartsWith(SheetTimestampPrefix, StringComparison.Ordinal)));

    /// <summary>
    /// Все вычисляемые состояния ККМ — готовый список «название — значение» для журнала и окна «Диагностика ККМ».
    /// </summary>
    public static List<KeyValuePair<string, string>> BuildDiagnostics(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null)
    {
        // Three-state rendering: true, false, and null shown as "no data".
        string R(bool? v) => v == true ? "ДА" : v == false ? "нет" : "нет данных";
        // Null dates and dates in year 2000 or earlier render as a dash, the same cutoff Analyze
        // uses for unsent timestamps.
        string T(DateTime? v) => v is { Year: > 2000 } t ? t.ToString("dd.MM.yyyy HH:mm") : "—";
        // Lifecycle states not listed, including null, show as "no data".
        string fnState = s.FnState switch
        {
            FnLifeState.Initial => "настройка ФН",
            FnLifeState.Configured => "готовность к активации",
            FnLifeState.FiscalMode => "фискальный режим (норма)",
            FnLifeState.PostFiscalMode => "постфискальный режим (ФН закрыт)",
            FnLifeState.AccessArchive => "доступ к архиву (ФН закрыт)",
            _ => "нет данных",
        };

        // The order of entries here is the order in which they are displayed.
        var d = new List<KeyValuePair<string, string>>
        {
            new("Состояние прочитано с ККМ", s.ReadAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "—"),
            new("ККТ заблокирована (DT_STATUS)", R(s.IsBlocked)),
            new("Модель / заводской №", $"{s.ModelName} / {s.SerialNumber}"),
            new("РНМ", s.KktRegNumber),
            new("Номер ФН", s.FnNumber),
            new("Состояние ФН", fnState),
            new("Флаги ФН (байт)", s.FnFlags is { } fl ? $"0x{fl:X2}" : "нет данных"),
            new("Критическая ошибка ФН", R(s.FnCriticalError)),
            new("Память ФН заполнена", R(s.FnMemoryOverflow)),
            new("Ресурс ФН на исходе", R(s.FnNeedReplacement)),
            new("Ресурс ФН < 30 дней", R(s.FnResourceExhausted)),
            new("Таймаут ответа ОФД", R(s.FnOfdTimeout)),
            new("Срок действия ФН", s.FnValidTo is { } vt ? vt.ToString("dd.MM.yyyy") : "—"),
            new("Осталось дней ФН", s.FnDaysLeft is { } dl ? dl.ToString() : "—"),
            new("Смена", s.IsShiftExpired24h ? s.ShiftText + " — более 24 ч" : s.ShiftText),
            new("Неотправлено в ОФД", s.OfdUnsentDocumentsCount is { } u ? u.ToString() : "—"),
            new("Первый неотправленный", s.OfdFirstUnsentDocumentNumber is { } n
                ? $"ФД №{n} от {T(s.OfdFirstUnsentDateTime)}" : T(s.OfdFirstUnsentDateTime)),
            new("Последняя связь с ОФД", T(s.OfdLastSuccessfulConnection)),
            new("Ошибка сети", DiagnosticValue(s.OfdNetworkErrorCode, s.OfdNetworkErrorText)),
            new("Ошибка ОФД", DiagnosticValue(s.OfdErrorCode, s.OfdErrorText)),
            new("Ошибка ФН", DiagnosticValue(s.FnErrorCode, s.FnErrorText)),
            new("Последняя ошибка драйвера", lastErrorCode != 0 ? LibFptrErrors.Format(lastErrorCode, lastErrorText) : "нет"),
            new("ККТ зарегистрирована", R(s.KktFiscal)),
            new("ФН обнаружен / фискализирован", R(s.FnPresent) + " / " + R(s.FnFiscal)),
            new("ФН из другой ККТ", R(s.FnInvalid)),
            new("Фатальные ошибки ККТ", s.FatalErrors.Count > 0 ? string.Join("; ", s.FatalErrors) : "нет"),
            new("Бумага есть / скоро кончится", R(s.PaperPresent) + " / " + R(s.PaperNearEnd)),
            new("Крышка открыта", R(s.CoverOpened)),
            new("Принтер: нет связи / ошибка", R(s.PrinterConnectionLost) + " / " + R(s.PrinterError)),
            new("Отрезчик: ошибка / перегрев", R(s.CutError) + " / " + R(s.PrinterOverheat)),
            new("Открыт документ", R(s.HasOpenDocument)),
            new("Часы ККМ", s.KktDateTime is { } ck ? ck.ToString("dd.MM.yyyy HH:mm:ss") : "—"),
            new("Батарейка часов", s.RtcBatteryVoltage is { } rv
                ? $"{rv:0.00} В" + (rv > 0 && rv < RtcBatteryLowVoltage ? " — СЕЛА" : "")
                : "нет данных"),
            new("Аккумулятор", s.BatteryCharge is not null || s.UseBattery is not null
                ? (s.BatteryCharge is { } bc ? bc + "%" : "—") + (s.BatteryVoltage is { } bv ? $", {bv:0.00} В" : "")
                  + (s.UseBattery == true ? ", работает от аккумулятора" : ", от сети")
                  + (s.BatteryCharging == true ? ", заряжается" : "")
                  + (s.CanPrintOnBattery == false ? ", печать НЕВОЗМОЖНА" : "")
                : "нет (стационарная модель)"),
            new("Блок питания", s.PowerSupplyVoltage is { } pv ? $"{pv:0.00} В" : "нет данных"),
            new("Привязка к ПО", s.SoftBound != true ? (s.SoftBound == false ? "нет" : "нет данных")
                : (string.IsNullOrWhiteSpace(s.SoftLockName) ? "да" : s.SoftLockName)
                  + (s.SoftLocked == true ? " — ЗАБЛОКИРОВАНА" : "")
                  + (s.SoftLockDaysToCheck is { } td ? $", проверка через {s.SoftLockDaysToCheck} дн." : "")),
            new("Ресурс ФН (документов)", s.FnDocumentsResource?.ToString() ?? "—"),
            new("Осталось перерегистраций", s.FnRegistrationsRemain?.ToString() ?? "—"),
            new("Маркировка: блокировка", R(s.MarkingBlocked)),
            new("Память уведомлений КМ", s.MarkingNoticeMemoryPercent is null ? "—"
                : s.MarkingNoticeMemoryPercent == 0 ? "менее 50%"
                : s.MarkingNoticeMemoryPercent == 100 ? "ЗАПОЛНЕНА" : $"более {s.MarkingNoticeMemoryPercent}%"),
            new("Неотправлено в ИСМ",
                s.IsmUnsentCount is { } icnt
                    ? $"{icnt}{(s.IsmFirstUnsentDateTime is not null ? " (с " + T(s.IsmFirstUnsentDateTime) + ")" : "")}"
                    : "—"),
            new("Ошибка ИСМ", DiagnosticValue(s.IsmErrorCode, s.IsmErrorText)),
        };
        // Every entry is always present; missing values appear as dashes or "no data" rather than
        // being dropped.
        return d;
    }

    /// <summary>Фатальная ошибка — сбой данных ККТ (настройки, счётчики, память, регистры, реквизиты, часы)?</summary>
    private static bool IsMemoryFault(string fatal)
        => fatal.Contains("настроек") || fatal.Contains("счётчиков") || fatal.Contains("памяти")
            || fatal.Contains("регистров") || fatal.Contains("реквизитов") || fatal.Contains("часов");

    /// <summary>
    /// Formats the magnitude only; the caller chooses the wording for ahead or behind.
    /// </summary>
    private static string FormatSpan(TimeSpan d)
    {
        // Duration drops the sign, so −90 and +90 minutes give the same text.
        var a = d.Duration();
        // Takes the largest unit reached plus one smaller part. For example, 26 h 40 min gives "1
        // дн. 2 ч", with the minutes dropped.
        if (a.TotalDays >= 1) return $"{(int)a.TotalDays} дн. {a.Hours} ч";
        // 1 h 30 min gives "1 ч 30 мин".
        if (a.TotalHours >= 1) return $"{(int)a.TotalHours} ч {a.Minutes} мин";
        // Below an hour, whole minutes are shown, rounded down; for example 5 min 50 s gives "5
        // мин".
        return $"{(int)a.TotalMinutes} мин";
    }

    /// <summary>
    /// Blank text gives "код 7". Otherwise the text is trimmed and the code appended, for example "
    /// Timeout " with 7 gives "Timeout (код 7)".
    /// </summary>
    private static string Describe(int code, string? text)
        => string.IsNullOrWhiteSpace(text) ? $"код {code}" : $"{text.Trim()} (код {code})";

    /// <summary>Коды ошибок драйвера, блокирующие работу ККТ, и действие для оператора.</summary>
    private static readonly Dictionary<int, string> BlockingErrorActions = new()
    {
        { 28, "Подтвердите дату/время на ККМ (режим ввода даты)." },
        { 29, "Подтвердите дату/время на ККМ." },
        { 35, "Проверьте и установите дату и время ККМ." },
        { 104, "Нет обмена с фискальным модулем — перезагрузите ККМ; не помогло — поддержка КТО." },
        { 115, "Нет обмена с ФН — перезагрузите ККМ, проверьте шлейф ФН." },
        { 119, "Ошибка ФН — перезагрузите ККМ; не помогло — поддержка КТО." },
        { 159, "Ошибка интерфейса ФН — перезагрузите ККМ, проверьте шлейф ФН." },
        { 181, "Сбой микросхемы ККМ — обратитесь в сервисный центр." },
        { 206, "Сбой таблицы настроек ККМ — обратитесь в поддержку КТО." },
        { 207, "Сбой счётчиков и регистров ККМ — обратитесь в поддержку КТО." },
        { 208, "Сбой памяти ККМ — обратитесь в поддержку КТО." },
        { 209, "Сбой сервисных регистров ККМ — обратитесь в поддержку КТО." },
        { 210, "Сбой реквизитов ККМ — обратитесь в поддержку КТО." },
        { 32, "Повторите закрытие смены (Z-отчёт был прерван)." },
        { 34, "Перезагрузите ККМ и повторите операцию." },
        { 68, "Закройте смену (Z-отчёт)." },
        { 85, "Лимит перерегистраций исчерпан." },
        { 89, "ККТ не зарегистрирована — требуется регистрация." },
        { 95, "Требуется общее гашение — обратитесь в поддержку КТО." },
        { 105, "Необходимы профилактические работы — обратитесь в поддержку КТО." },
        { 106, "Номера смен в ККТ и ФН не совпадают — обратитесь в поддержку КТО." },
        { 117, "Неверное состояние ФН — обратитесь в поддержку КТО." },
        { 118, "Неисправимая ошибка ФН." },
        { 120, "Срок эксплуатации ФН закончен." },
        { 121, "Архив ФН переполнен." },
        { 136, "Ресурс ФН исчерпан." },
        { 132, "Недостаточно питания — подключите ККМ к блоку питания / зарядите аккумулятор." },
        { 137, "Ресурс хранения документов ФН исчерпан." },
        { 179, "Сбой часов ККМ — часто села батарейка часов; обратитесь в поддержку КТО." },
        { 180, "Сбой памяти ККМ — обратитесь в сервисный центр." },
        { 44, "Вставьте новый рулон чековой ленты." },
        { 45, "Закройте крышку принтера." },
        { 46, "Нет связи с принтером — перезагрузите ККМ." },
        { 47, "Механическая ошибка печати — перезагрузите ККМ, проверьте бумагу." },
        { 114, "Перегрев головки — дайте ККМ остыть." },
        { 150, "Ошибка отрезчика — уберите застрявшую бумагу." },
        { 140, "Документы не переданы в ОФД слишком долго — восстановите связь с ОФД и отправьте документы." },
        { 141, "Смена в ФН длится более 24 часов — закройте смену." },
        { 166, "ФН не найден — проверьте установку ФН." },
        { 173, "Повторите отчёт о регистрации (был прерван)." },
        { 174, "Повторите отчёт о закрытии ФН (был прерван)." },
        { 175, "Повторите открытие смены (было прервано)." },
        { 176, "Повторите отчёт о состоянии расчётов (был прерван)." },
        { 177, "Повторите закрытие чека (было прервано)." },
        { 188, "Перезагрузите ККМ (выключите и включите питание)." },
        { 198, "Синхронизируйте дату и время ККМ." },
        { 203, "Отмените текущий документ." },
        { 224, "Архив ФН закрыт." },
        { 225, "Требуется регистрация/перерегистрация ККТ." },
        { 226, "Дождитесь окончания обновления ПО ККМ." },
        { 263, "Режим фискального регистратора выключен — обратитесь в поддержку КТО." },
        { 406, "Работа с маркировкой запрещена — проверьте параметры регистрации." },
        { 407, "Работа с маркировкой временно заблокирована — отправьте уведомления в ОФД/ИСМ." },
    };

    // Значение для колонки диагностики: «код: описание ошибки» или «нет».
    internal static string DiagnosticValue(int? code, string? text)
        => code is not ({ } c and not 0) ? "нет" : $"{c}: {(string.IsNullOrWhiteSpace(text) ? "—" : text.Trim())}";
}
