/*
 * Models for correction receipts: the request handed on for sending, its positions, imported rows
 * grouped into documents that a bound view can observe, send-log entries, and helpers that turn
 * send results into tokens and display text. A CorrectionImportDoc collects CorrectionImportItem
 * rows and issues, and ToRequest copies it into a CorrectionReceiptRequest, turning each row into
 * a CorrectionReceiptPosition. Validate is then the step that checks the request and may fill its
 * Amount from the positions. Send outcomes travel as CorrectionSendResult codes or strings, and
 * CorrectionSendResultExtensions converts them both ways.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvvoDex.Models;

/// <summary>
/// Запрос на чек коррекции.
/// </summary>
public sealed class CorrectionReceiptRequest
{
    /// <summary>Тип расчета (приход/расход/возвраты).</summary>
    public CorrectionReceiptType ReceiptType { get; set; }

    /// <summary>Тип основания: самостоятельно / по предписанию.</summary>
    public CorrectionCauseType CauseType { get; set; }

    /// <summary>Дата основания. Не в будущем.</summary>
    public DateTime BaseDate { get; set; } = DateTime.Today;

    /// <summary>Номер основания. Обязателен при «по предписанию».</summary>
    public string BaseNumber { get; set; } = "";

    /// <summary>Описание коррекции.</summary>
    public string Description { get; set; } = "Чек коррекции";

    /// <summary>Общая сумма расчета.</summary>
    public decimal Amount { get; set; }

    /// <summary>Форма оплаты.</summary>
    public CorrectionPaymentType PaymentType { get; set; } = CorrectionPaymentType.Electronic;

    /// <summary>Позиции чека коррекции.</summary>
    public List<CorrectionReceiptPosition> Items { get; set; } = new();

    /// <summary>Общий тип НДС документа.</summary>
    public CorrectionVatType VatType { get; set; }

    /// <summary>Имя кассира.</summary>
    public string OperatorName { get; set; } = "Кассир";

    /// <summary>ИНН кассира.</summary>
    public string OperatorInn { get; set; } = "";

    /// <summary>
    /// Внешний идентификатор документа коррекции.
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// Версия ФФД кассы 1.2 или выше.
    /// </summary>
    public bool IsFfd12OrHigher { get; set; }

    /// <summary>
    /// Throws InvalidOperationException on the first rule broken, checking them in order: basis
    /// number, basis date, each position, then the total. It also changes Amount: when positions
    /// exist and Amount is zero or negative, Amount becomes the rounded position total. Example:
    /// one position with Quantity 3 and Price 0.335 gives 1.005, which rounds away from zero to
    /// 1.01, so Amount 0 becomes 1.01.
    /// </summary>
    public void Validate()
    {
        // A number made only of whitespace counts as missing.
        if (CauseType == CorrectionCauseType.Prescription && string.IsNullOrWhiteSpace(BaseNumber))
            throw new InvalidOperationException("Тип_Основания = «по предписанию»: укажите Номер_Основания.");
        // Only the date parts are compared, so any time later today still passes.
        if (BaseDate.Date > DateTime.Today)
            throw new InvalidOperationException("Дата основания не может быть в будущем.");
        // The pattern is false for both a null and an empty list, so the position checks are
        // skipped and Amount must already be positive.
        if (Items is { Count: > 0 })
        {
            foreach (var item in Items)
            {
                if (string.IsNullOrWhiteSpace(item.Name))
                    throw new InvalidOperationException("У позиции должно быть заполнено наименование.");
                // Fractional quantities below one, such as 0.5, are rejected, while 1.5 passes.
                if (item.Quantity < 1m)
                    throw new InvalidOperationException("Количество по позиции должно быть минимум 1.");
                if (item.Price < 0m)
                    throw new InvalidOperationException("Цена по позиции не может быть отрицательной.");
            }
            // Each Sum is already rounded to two decimals, so the outer rounding leaves the total
            // unchanged. Zero-price positions pass one by one, but if every price is zero the
            // document is rejected here.
            var computed = Math.Round(Items.Sum(x => x.Sum), 2, MidpointRounding.AwayFromZero);
            if (computed <= 0m)
                throw new InvalidOperationException("Сумма документа должна быть больше 0.");
            // A positive Amount given by the caller is kept even when it differs from the position
            // total.
            if (Amount <= 0m)
                Amount = computed;
        }
        // Catches requests without positions whose Amount was never set, and any negative Amount.
        if (Amount <= 0)
            throw new InvalidOperationException("Сумма должна быть больше 0.");
    }
}

/// <summary>Позиция чека коррекции.</summary>
public sealed class CorrectionReceiptPosition
{
    /// <summary>
    /// ToRequest uses this same text when an imported row has a blank name.
    /// </summary>
    public string Name { get; set; } = "Коррекция расчета";
    /// <summary>Количество.</summary>
    public decimal Quantity { get; set; } = 1m;
    /// <summary>Цена за единицу.</summary>
    public decimal Price { get; set; }
    /// <summary>Тип НДС позиции.</summary>
    public CorrectionVatType VatType { get; set; }
    /// <summary>Вид предмета расчета.</summary>
    public CorrectionPaymentObject PaymentObject { get; set; } = CorrectionPaymentObject.Commodity;
    /// <summary>Способ расчета.</summary>
    public CorrectionPaymentMethod PaymentMethod { get; set; } = CorrectionPaymentMethod.FullPayment;
    /// <summary>Сумма по позиции (рассчитывается).</summary>
    public decimal Sum => Math.Round(Quantity * Price, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Строка документа коррекции, прочитанная из Excel.
/// </summary>
public sealed class CorrectionImportItem
{
    public int ExcelRow { get; set; }
    /// <summary>
    /// Defaults to empty, unlike the position's name. A blank value is replaced with the default
    /// position name when ToRequest converts the row.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Количество.</summary>
    public decimal Quantity { get; set; } = 1m;
    /// <summary>Цена за единицу.</summary>
    public decimal Price { get; set; }
    /// <summary>Тип НДС позиции.</summary>
    public CorrectionVatType VatType { get; set; }
    /// <summary>
    /// ToRequest copies this and the payment method into the position unchanged.
    /// </summary>
    public CorrectionPaymentObject PaymentObject { get; set; } = CorrectionPaymentObject.Commodity;
    public CorrectionPaymentMethod PaymentMethod { get; set; } = CorrectionPaymentMethod.FullPayment;
    /// <summary>Сумма по позиции (рассчитывается).</summary>
    public decimal Sum => Math.Round(Quantity * Price, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Values not listed fall back to the same label as None.
    /// </summary>
    public string VatText => VatType switch
    {
        CorrectionVatType.None => "Без НДС",
        CorrectionVatType.Vat0 => "0%",
        CorrectionVatType.Vat5 => "5%",
        CorrectionVatType.Vat7 => "7%",
        CorrectionVatType.Vat10 => "10%",
        CorrectionVatType.Vat20 => "20%",
        CorrectionVatType.Vat22 => "22%",
        CorrectionVatType.Vat105 => "5/105",
        CorrectionVatType.Vat107 => "7/107",
        CorrectionVatType.Vat110 => "10/110",
        CorrectionVatType.Vat120 => "20/120",
        CorrectionVatType.Vat122 => "22/122",
        _ => "Без НДС",
    };
}

/// <summary>
/// Raises PropertyChanged only for ReceiptType, Status and their text properties, IssuesCount and
/// TotalSum. The other setters are plain, so a bound view does not refresh when they change.
/// </summary>
public sealed class CorrectionImportDoc : INotifyPropertyChanged
{
    private CorrectionImportStatus _status;
    private CorrectionReceiptType _receiptType;

    public string Id { get; set; } = "";
    public DateTime BaseDate { get; set; } = DateTime.Today;
    public string BaseNumber { get; set; } = "-";
    public string Description { get; set; } = "Чек коррекции";
    /// <summary>Форма оплаты.</summary>
    public CorrectionPaymentType PaymentType { get; set; } = CorrectionPaymentType.Electronic;
    /// <summary>Тип расчета (приход/расход/возвраты).</summary>
    public CorrectionReceiptType ReceiptType
    {
        get => _receiptType;
        set
        {
            // The equality guard keeps a repeated assignment from raising events.
            if (_receiptType == value) return;
            _receiptType = value;
            OnPropertyChanged();
            // ReceiptTypeText is derived from this value and has no setter, so its change is
            // announced here.
            OnPropertyChanged(nameof(ReceiptTypeText));
        }
    }

    /// <summary>Тип основания коррекции.</summary>
    public CorrectionCauseType CauseType { get; set; }
    /// <summary>Сумма документа.</summary>
    public decimal Amount { get; set; }
    /// <summary>Строки документа.</summary>
    public ObservableCollection<CorrectionImportItem> Items { get; } = new();
    /// <summary>Сумма по строкам документа.</summary>
    public decimal TotalSum => Math.Round(Items.Sum(i => i.Sum), 2, MidpointRounding.AwayFromZero);
    public CorrectionImportStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            // StatusText is derived, so it is announced together with Status.
            OnPropertyChanged(nameof(StatusText));
        }
    }
    /// <summary>
    /// Any value not listed shows as "-".
    /// </summary>
    public string StatusText => Status switch
    {
        CorrectionImportStatus.Imported => "Загружен",
        CorrectionImportStatus.Valid => "Готов",
        CorrectionImportStatus.Invalid => "Ошибки",
        CorrectionImportStatus.Sent => "Отправлен",
        CorrectionImportStatus.SendFailed => "Ошибка отправки",
        _ => "-",
    };
    /// <summary>
    /// Values not listed read as income.
    /// </summary>
    public string ReceiptTypeText => ReceiptType switch
    {
        CorrectionReceiptType.Income => "Приход",
        CorrectionReceiptType.Expense => "Расход",
        CorrectionReceiptType.ReturnIncome => "Возврат прихода",
        CorrectionReceiptType.ReturnExpense => "Возврат расхода",
        _ => "Приход",
    };
    /// <summary>
    /// CauseType has a plain setter, so this text raises no change event of its own.
    /// </summary>
    public string CauseTypeText => CauseType switch
    {
        CorrectionCauseType.Self => "Самостоятельно",
        CorrectionCauseType.Prescription => "По предписанию",
        _ => "Самостоятельно",
    };
    public string PaymentTypeText => PaymentType switch
    {
        CorrectionPaymentType.Cash => "Наличные",
        CorrectionPaymentType.Electronic => "Безнал",
        _ => "Безнал",
    };
    /// <summary>
    /// Kept current by the handler that the constructor attaches to Issues.
    /// </summary>
    public int IssuesCount => Issues.Count;
    /// <summary>Имя кассира.</summary>
    public string OperatorName { get; set; } = "";
    public string OperatorInn { get; set; } = "";
    /// <summary>Имя листа книги.</summary>
    public string SheetName { get; set; } = "";
    /// <summary>Замечания по документу.</summary>
    public ObservableCollection<string> Issues { get; } = new();

    /// <summary>
    /// TotalSum is re-announced only when rows are added, removed or replaced. A change to a row's
    /// quantity or price raises nothing, because CorrectionImportItem does not notify.
    /// </summary>
    public CorrectionImportDoc()
    {
        Issues.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IssuesCount));
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalSum));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Собирает запрос на отправку документа. Кассир берётся из параметра,
    /// затем из документа, иначе — «Кассир».</summary>
    public CorrectionReceiptRequest ToRequest(string? operatorName = null)
    {
        // The parameter wins over the document's value, and a blank value at either step is
        // skipped. Example: " Cashier 2 " gives "Cashier 2"; null together with a blank
        // OperatorName gives "Кассир".
        var name = !string.IsNullOrWhiteSpace(operatorName)
            ? operatorName.Trim()
            : !string.IsNullOrWhiteSpace(OperatorName) ? OperatorName.Trim() : "Кассир";
        // The single document-level VAT type is derived from the rows.
        var vat = ResolveVatType();
        // Amount is copied as it stands; a non-positive value is replaced with the row total only
        // later, when Validate runs on the request. The ?? "" guards cover null assigned through
        // the public setters.
        return new CorrectionReceiptRequest
        {
            ReceiptType = ReceiptType,
            CauseType = CauseType,
            BaseDate = BaseDate,
            BaseNumber = (BaseNumber ?? "").Trim(),
            Description = (Description ?? "").Trim(),
            Amount = Amount,
            PaymentType = PaymentType,
            VatType = vat,
            OperatorName = name,
            OperatorInn = (OperatorInn ?? "").Trim(),
            Items = Items.Select(i => new CorrectionReceiptPosition
            {
                Name = string.IsNullOrWhiteSpace(i.Name) ? "Коррекция расчета" : i.Name.Trim(),
                Quantity = i.Quantity,
                Price = i.Price,
                VatType = i.VatType,
                PaymentObject = i.PaymentObject,
                PaymentMethod = i.PaymentMethod,
            }).ToList(),
        };
    }

    /// <summary>
    /// Returns the VAT type shared by every row, or None when there are no rows or the rows differ.
    /// Example: [Vat20, Vat20] gives Vat20, and [Vat20, Vat10] gives None.
    /// </summary>
    private CorrectionVatType ResolveVatType()
    {
        if (Items.Count == 0)
            return CorrectionVatType.None;
        var first = Items[0].VatType;
        foreach (var i in Items)
        {
            if (i.VatType != first)
                return CorrectionVatType.None;
        }
        return first;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>Запись журнала отправки чеков коррекции.</summary>
public sealed class CorrectionSendLogEntry
{
    /// <summary>
    /// Defaults to local time at the moment the entry is created.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Id { get; set; } = "";
    /// <summary>Код результата отправки.</summary>
    public CorrectionSendResult ResultCode { get; set; } = CorrectionSendResult.Unknown;
    /// <summary>Токен результата.</summary>
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>Сумма (руб.)</summary>
    public decimal Amount { get; set; }
    public long SequenceId { get; set; }
}

/// <summary>
/// ToToken and Parse form a round trip, because Map uses the same token constants as keys. Codes
/// without their own token become FAIL_OTHER and are read back as Unknown.
/// </summary>
public static class CorrectionSendResultExtensions
{
    /// <summary>
    /// These strings are keys in Map. Changing one also changes which stored text Parse maps
    /// exactly.
    /// </summary>
    public const string TokenSuccess   = "OK";
    public const string TokenDriver    = "FAIL_DRIVER";
    public const string TokenPaper     = "FAIL_PAPER";
    public const string TokenShift     = "FAIL_SHIFT";
    public const string TokenOfd       = "FAIL_OFD";
    public const string TokenCancelled = "CANCELLED";
    public const string TokenOther     = "FAIL_OTHER";

    /// <summary>Машинный токен результата.</summary>
    public static string ToToken(this CorrectionSendResult r) => r switch
    {
        CorrectionSendResult.Success     => TokenSuccess,
        CorrectionSendResult.DriverError => TokenDriver,
        CorrectionSendResult.PaperOut    => TokenPaper,
        CorrectionSendResult.ShiftClosed => TokenShift,
        CorrectionSendResult.OfdReject   => TokenOfd,
        CorrectionSendResult.Cancelled   => TokenCancelled,
        _                                => TokenOther,
    };
    /// <summary>Текст результата для отображения.</summary>
    public static string ToDisplay(this CorrectionSendResult r, string? message = null) => r switch
    {
        CorrectionSendResult.Success     => "✅ Успешно",
        CorrectionSendResult.PaperOut    => "❌ Нет бумаги",
        CorrectionSendResult.ShiftClosed => "❌ Смена закрыта",
        CorrectionSendResult.OfdReject   => "❌ Отказ ОФД",
        CorrectionSendResult.DriverError => "❌ Ошибка драйвера",
        CorrectionSendResult.Cancelled   => "⏸ Отменено пользователем",
        _ => string.IsNullOrWhiteSpace(message) ? "❌ Ошибка" : "❌ " + message,
    };
    public static bool IsSuccess(this CorrectionSendResult r) => r == CorrectionSendResult.Success;

    /// <summary>Разбирает токен или текст результата и приводит к коду.</summary>
    public static CorrectionSendResult Parse(string? token)
    {
        // Null, empty and whitespace-only input all give Unknown.
        if (string.IsNullOrWhiteSpace(token)) return CorrectionSendResult.Unknown;
        var t = token.Trim();
        // An exact match, ignoring case, wins over the substring checks; for example "ошибка" maps
        // to Unknown through Map.
        if (Map.TryGetValue(t, out var mapped)) return mapped;
        // Эвристика по подстрокам.
        // "OK" counts only as a whole word, so a text such as "invalid token" is not a success.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"\bOK\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return CorrectionSendResult.Success;
        // The first matching substring decides the result. For example, "Ошибка ОФД: нет бумаги"
        // gives PaperOut, because "бумаг" is checked before "ОФД".
        if (t.IndexOf("Успех", StringComparison.OrdinalIgnoreCase)    >= 0) return CorrectionSendResult.Success;
        if (t.IndexOf("бумаг", StringComparison.OrdinalIgnoreCase)    >= 0) return CorrectionSendResult.PaperOut;
        if (t.IndexOf("ОФД",   StringComparison.OrdinalIgnoreCase)    >= 0) return CorrectionSendResult.OfdReject;
        if (t.IndexOf("драйвер",StringComparison.OrdinalIgnoreCase)   >= 0) return CorrectionSendResult.DriverError;
        if (t.IndexOf("смена закрыт", StringComparison.OrdinalIgnoreCase) >= 0) return CorrectionSendResult.ShiftClosed;
        if (t.IndexOf("отмен",  StringComparison.OrdinalIgnoreCase)   >= 0) return CorrectionSendResult.Cancelled;
        return CorrectionSendResult.Unknown;
    }

    /// <summary>
    /// Uses a case-insensitive comparer. Apart from the tokens, it maps a few status and display
    /// words as well.
    /// </summary>
    private static readonly Dictionary<string, CorrectionSendResult> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        [TokenSuccess]   = CorrectionSendResult.Success,
        [TokenDriver]    = CorrectionSendResult.DriverError,
        [TokenPaper]     = CorrectionSendResult.PaperOut,
        [TokenShift]     = CorrectionSendResult.ShiftClosed,
        [TokenOfd]       = CorrectionSendResult.OfdReject,
        [TokenCancelled] = CorrectionSendResult.Cancelled,
        [TokenOther]     = CorrectionSendResult.Unknown,
        // Текстовые значения.
        ["Отправлен"]    = CorrectionSendResult.Success,
        ["Успех"]        = CorrectionSendResult.Success,
        ["Успешно"]      = CorrectionSendResult.Success,
        ["success"]      = CorrectionSendResult.Success,
        ["Ошибка"]       = CorrectionSendResult.Unknown,
    };
}
