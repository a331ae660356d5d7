namespace EvvoDex.Models;

/// <summary>
/// Тип чека коррекции.
/// </summary>
public enum CorrectionReceiptType
{
    /// <summary>Приход</summary>
    Income = 0,

    /// <summary>Расход</summary>
    Expense = 1,

    /// <summary>Возврат прихода</summary>
    ReturnIncome = 2,

    /// <summary>Возврат расхода</summary>
    ReturnExpense = 3,
}

/// <summary>
/// Причина коррекции.
/// </summary>
public enum CorrectionCauseType
{
    /// <summary>Самостоятельно</summary>
    Self = 0,

    /// <summary>По предписанию</summary>
    Prescription = 1,
}

/// <summary>
/// Единица измерения.
/// </summary>
public enum CorrectionMeasurementUnit
{
    /// <summary>
    /// Codes are explicit and grouped with gaps (10s mass, 20s length, 40s volume, and so on). The
    /// number is the value, so members must not be renumbered.
    /// </summary>
    Piece = 0,
    Gram = 10,
    Kilogram = 11,
    Ton = 12,
    Centimeter = 20,
    Decimeter = 21,
    Meter = 22,
    SquareCentimeter = 30,
    SquareDecimeter = 31,
    SquareMeter = 32,
    Milliliter = 40,
    Liter = 41,
    CubicMeter = 42,
    KilowattHour = 50,
    Gkal = 51,
    Day = 70,
    Hour = 71,
    Minute = 72,
    Second = 73,
    Kilobyte = 80,
    Megabyte = 81,
    Gigabyte = 82,
    Terabyte = 83,
    OtherUnits = 255,
}

/// <summary>
/// Режим оплаты (способ расчёта).
/// </summary>
public enum CorrectionPaymentMethod
{
    /// <summary>
    /// Numbering starts at 1 and no member is 0, so default(CorrectionPaymentMethod) is not a named
    /// method.
    /// </summary>
    FullPrepayment = 1,

    Prepayment = 2,

    Advance = 3,

    FullPayment = 4,

    PartialPaymentAndCredit = 5,

    Credit = 6,

    CreditPayment = 7,
}

/// <summary>
/// Признак предмета расчёта.
/// </summary>
public enum CorrectionPaymentObject
{
    /// <summary>
    /// Starts at 1 with no zero member. 28 and 29 are not used, so the sequence jumps from 27 to
    /// 30.
    /// </summary>
    Commodity = 1,             // товар
    ExciseCommodity = 2,       // подакцизный товар
    Job = 3,                   // работа
    Service = 4,               // услуга
    GamblingBet = 5,           // ставка в азартной игре
    GamblingPrize = 6,         // выигрыш азартная игра
    Lottery = 7,               // лотерейный билет
    LotteryPrize = 8,          // выигрыш лотереи
    IntellectualActivity = 9,  // РИД
    Payment = 10,              // платёж
    AgentCommission = 11,      // агентское вознаграждение
    Composite = 12,            // составной предмет
    Another = 13,              // иной предмет
    PropertyRight = 14,        // имущественные права
    NonOperatingGain = 15,     // внереализационный доход
    InsurancePremium = 16,     // страховые взносы
    SalesTax = 17,             // торговый сбор
    ResortFee = 18,            // курортный сбор
    Deposit = 19,              // залог
    Expense = 20,              // расход
    PensionInsurance = 21,
    PensionInsuranceMain = 22,
    MedicalInsurance = 23,
    MedicalInsuranceMain = 24,
    SocialInsurance = 25,
    CasinoChips = 26,
    MoneyPayout = 27,          // выдача денег
    AtnmExciseCommodity = 30,
    AtnmExciseCommodityMark = 31,
    ProductWithoutMark = 32,   // товар без маркировки
    ProductWithMark = 33,      // товар с маркировкой
}

/// <summary>
/// Налоговая ставка позиции.
/// </summary>
public enum CorrectionVatType
{
    /// <summary>
    /// None is 0, so default(CorrectionVatType) means no VAT.
    /// </summary>
    None = 0,     // без НДС
    Vat0 = 1,     // НДС 0%
    Vat5 = 2,     // НДС 5%
    Vat7 = 3,     // НДС 7%
    Vat10 = 4,    // НДС 10%
    Vat20 = 5,    // НДС 20%
    /// <summary>
    /// Listed out of numeric order: 10 comes after the rates but before 6 to 9. Only the assigned
    /// number counts, not the position.
    /// </summary>
    Vat22 = 10,   // НДС 22%
    Vat105 = 6,   // 5/105
    Vat107 = 7,   // 7/107
    Vat110 = 8,   // 10/110
    Vat120 = 9,   // 20/120
    Vat122 = 11,  // 22/122
}

/// <summary>
/// Форма расчёта.
/// </summary>
public enum CorrectionPaymentType
{
    /// <summary>
    /// Cash is 0, so an unset payment type reads as cash.
    /// </summary>
    Cash = 0,       // наличные
    Electronic = 1, // безналичные
}

/// <summary>
/// Статусы документа коррекции, загруженного из Excel.
/// </summary>
public enum CorrectionImportStatus
{
    /// <summary>Только что загружен из файла — не проверен и не отправлен.</summary>
    Imported,

    /// <summary>Документ прошёл проверку.</summary>
    Valid,

    /// <summary>В документе есть ошибки — его нельзя отправить.</summary>
    Invalid,

    /// <summary>Чек коррекции уже был отправлен на ККТ.</summary>
    Sent,

    /// <summary>Попытка отправки завершилась неудачно.</summary>
    SendFailed,
}

/// <summary>
/// Результат отправки чека коррекции.
/// </summary>
public enum CorrectionSendResult
{
    /// <summary>Успешная отправка.</summary>
    Success,

    /// <summary>Драйвер вернул ошибку.</summary>
    DriverError,

    /// <summary>Бумага закончилась.</summary>
    PaperOut,

    /// <summary>Смена закрыта или истекла. Требуется открыть смену.</summary>
    ShiftClosed,

    /// <summary>ОФД ответил ошибкой после отправки.</summary>
    OfdReject,

    /// <summary>Пользователь отменил операцию.</summary>
    Cancelled,

    /// <summary>Неизвестная ошибка.</summary>
    Unknown,
}
