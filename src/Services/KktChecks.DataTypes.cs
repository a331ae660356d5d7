using System;
using System.Linq;
using System.Windows;
using EvvoDex.Models;

namespace EvvoDex.Services
{
    /// <summary>
    /// Диагностика ККТ перед началом смены: период действия ФН, исчерпание ресурса,
    /// переполнение памяти, ошибка ОФД, таймаут ОФД, ошибка чтения из ФН,
    /// ошибка обмена с ОФД.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Универсальное чтение числового параметра по имени константы драйвера.
        /// Пробует getParamDouble, затем getParamInt, затем getParamString с разбором в double.
        /// </summary>
        private static double? TryGetParamDouble(AtolFptr10Service svc, string paramConstName)
        {
            // An unresolved constant name returns null before the driver is queried, so callers
            // need no exception handling of their own.
            int code;
            try { code = svc.GetConstInt(paramConstName); }
            catch { return null; }
            // The calls below bind at run time, so a missing method or an unconvertible result
            // throws and falls through to the next reader.
            dynamic fptr = svc.Fptr;
            try { return Convert.ToDouble(fptr.getParamDouble(code), System.Globalization.CultureInfo.InvariantCulture); }
            catch
            {
                // Reached only when reading the parameter as a double throws.
                try { return Convert.ToDouble(fptr.getParamInt(code), System.Globalization.CultureInfo.InvariantCulture); }
                catch
                {
                    string s;
                    // This is the last fallback. If reading the text also throws, the result is
                    // null.
                    try { s = fptr.getParamString(code); }
                    catch { return null; }
                    // NumberStyles.Any with the invariant culture treats a dot as the decimal
                    // point and a comma as a group separator, so "1,234.5" gives 1234.5.
                    if (double.TryParse(s, System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                        return d;
                    // Empty or unparsable text yields null, not zero.
                    return null;
                }
            }
        }

        public sealed class OfdExchangeStatusData
        {
            /// <summary>
            /// This is a bit mask read by the properties below. For example, 5 (binary 0101) means
            /// connected and awaiting an acknowledgement, with no pending data and no command. When
            /// it is null, all four flags are null.
            /// </summary>
            public int? ExchangeStatusBits { get; set; }

            /// <summary>Есть связь с ОФД.</summary>
            public bool? TransportConnected => ExchangeStatusBits.HasValue ? (ExchangeStatusBits.Value & 1) != 0 : null;
            /// <summary>Есть данные для отправки.</summary>
            public bool? HasDataToSend => ExchangeStatusBits.HasValue ? (ExchangeStatusBits.Value & 2) != 0 : null;
            /// <summary>Ожидается квитанция от ОФД.</summary>
            public bool? WaitingAck => ExchangeStatusBits.HasValue ? (ExchangeStatusBits.Value & 4) != 0 : null;
            /// <summary>Есть нерассмотренная команда от ОФД (важная!).</summary>
            public bool? HasCommandFromOfd => ExchangeStatusBits.HasValue ? (ExchangeStatusBits.Value & 8) != 0 : null;

            public int? UnsentDocumentsCount { get; set; }
            public int? FirstUnsentDocumentNumber { get; set; }
            public DateTime? FirstUnsentDocumentDateTime { get; set; }
            public DateTime? LastSuccessfulOkpDateTime { get; set; }
            public bool? OfdMessageRead { get; set; }
        }

        /// <summary>Параметры срока действия ФН.</summary>
        public sealed class FnValidityData
        {
            /// <summary>Срок действия ФН.</summary>
            public DateTime? ValidTo { get; set; }
            /// <summary>Число регистраций.</summary>
            public int? RegistrationsCount { get; set; }
            /// <summary>Оставшееся число регистраций.</summary>
            public int? RegistrationsRemain { get; set; }
        }

        /// <summary>
        /// Состояние ФН: жизненный цикл, флаги ресурса/памяти/замен, ошибки.
        /// </summary>
        public sealed class FnInfoData
        {
            public FnLifeState State { get; set; }
            public int? RawFlags { get; set; }

            /// <summary>Требуется срочная замена ФН.</summary>
            public bool? NeedReplacement { get; set; }
            /// <summary>Ресурс ФН исчерпан.</summary>
            public bool? ResourceExhausted { get; set; }
            /// <summary>Исчерпана память ФН.</summary>
            public bool? MemoryOverflow { get; set; }
            /// <summary>Таймаут ОФД.</summary>
            public bool? OfdTimeout { get; set; }
            /// <summary>Критическая ошибка ФН.</summary>
            public bool? CriticalError { get; set; }
        }

        /// <summary>Состояние обмена с ОФД (ошибки, последняя успешная связь).</summary>
        public sealed class OfdExchangeErrorsData
        {
            public DateTime? LastSuccessfulConnectionDateTime { get; set; }

            public int? NetworkErrorCode { get; set; }
            public string? NetworkErrorText { get; set; }
            public int? OfdErrorCode { get; set; }
            public string? OfdErrorText { get; set; }
            public int? FnErrorCode { get; set; }
            public string? FnErrorText { get; set; }
            public int? DocumentNumber { get; set; }
            public int? CommandCode { get; set; }
            public bool? DataForSendIsEmpty { get; set; }
        }

        /// <summary>Краткие итоги за текущую смену.</summary>
        public sealed class ShiftTotals
        {
            public double? Revenue { get; set; }         // Выручка за смену
            public int? ReceiptCount { get; set; }       // Кол-во кассовых чеков
            public double? CashSum { get; set; }         // Выручка наличными

            /// <summary>
            /// Any single value that was read counts, including a zero. A shift with 0 revenue
            /// still reports true.
            /// </summary>
            public bool HasAnything => Revenue.HasValue || ReceiptCount.HasValue || CashSum.HasValue;
        }
    }
}
