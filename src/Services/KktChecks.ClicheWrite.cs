/*
 * Wraps the fiscal-register driver's cliche settings so that a toilet-code line can be added,
 * updated or removed. Both core methods first read the cliche and decide which line indexes to
 * touch. They then write inside InClicheProgrammingMode, commit with CommitCliche, and confirm the
 * result by reading the code line back after a short pause. When a write or the read-back check
 * fails, RestoreClicheLines puts the touched lines back from the snapshot taken before writing and
 * commits again. TryEnableAutoMeasurementUnitInDriver is a guarded entry point that runs its core
 * under the device lock with polling suspended, and turns any exception into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Threading;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        // ---------------------------------------------------------------------
        //  Клише — обёртки над драйвером (setParam/setMode/commitSettings).
        // ---------------------------------------------------------------------

        /// <summary>Включает режим программирования ККМ на время работы с клише; в конце восстанавливает
        /// режим регистрации, если включал его сам.</summary>
        private static T InClicheProgrammingMode<T>(AtolFptr10Service svc, Action<string> log, Func<T> action)
        {
            // Driver calls on d are bound at runtime, so a missing method or a wrong argument
            // shows up as an exception at the call site; the surrounding catch blocks log these.
            dynamic d = svc.Fptr;
            // Two constant names are tried in turn; the first one the service resolves is used as
            // the programming mode.
            int? programmingMode = svc.TryGetConstInt("LIBFPTR_MODE_PROGRAMMING") ?? svc.TryGetConstInt("LIBFPTR_MODE_CONFIGURATION");
            int? registrationMode = svc.TryGetConstInt("LIBFPTR_MODE_REGISTRATION");
            int? modeParam = svc.TryGetConstInt("LIBFPTR_PARAM_MODE");
            // Only a successful switch sets this flag, so the finally block restores registration
            // mode only when this method changed the mode itself.
            bool enteredProgramming = false;
            try
            {
                if (modeParam.HasValue && programmingMode.HasValue)
                {

                    // A mode switch takes two steps: setParam stores the target mode in
                    // LIBFPTR_PARAM_MODE, then setMode applies it.
                    d.setParam(modeParam.Value, programmingMode.Value);
                    int? rc = InvokeFptrMethod(d, "setMode", log);

                    // rc is nullable, so a null result from InvokeFptrMethod counts as a failure,
                    // the same as any non-zero code.
                    if (rc == 0)
                    {
                        enteredProgramming = true; log("Клише: режим программирования включён.");
                    }
                    else
                    {
                        // The driver's error code and description are logged next to rc so a
                        // refused switch can be diagnosed.
                        log($"Клише setMode(PROGRAMMING): rc={rc} {d.errorCode()} {d.errorDescription()}");
                    }

                }
            }
            catch (Exception ex) { log("Клише setMode(PROGRAMMING) EX: " + ex.Message); }

            // The action runs even when the switch was skipped or failed; whether its writes are
            // then accepted is left to the device and is reported through the action's own result.
            try
            {
                return action();
            }
            finally
            {
                // Switching back happens after the action returns or throws, so the register is
                // not left in programming mode when this method entered it.
                if (enteredProgramming)
                {
                    // Errors while switching back are only logged, so they cannot replace the
                    // action's result or exception.
                    try
                    {
                        if (modeParam.HasValue && registrationMode.HasValue)
                        {
                            d.setParam(modeParam.Value, registrationMode.Value);
                            int? rc = InvokeFptrMethod(d, "setMode", log);
                            // Nothing here changes on failure: the action's value is still
                            // returned, and only the log records the failed switch.
                            if (rc == 0) log("Клише: режим регистрации восстановлен.");
                            else log($"Клише setMode(REGISTRATION): rc={rc}");
                        }
                    }
                    catch (Exception ex) { log("Клише setMode(REGISTRATION) EX: " + ex.Message); }
                }
            }
        }

        /// <summary>Сохранить настройки ККМ в энергонезависимую память.</summary>
        private static bool CommitCliche(AtolFptr10Service svc, Action<string> log)
        {
            dynamic d = svc.Fptr;
            // The result is true only for rc 0; a null rc from InvokeFptrMethod also counts as a
            // failure.
            int? rc = InvokeFptrMethod(d, "commitSettings", log);
            if (rc == 0) { log("Клише commitSettings rc=0 — сохранено в EEPROM."); return true; }
            log($"Клише commitSettings rc={rc} {d.errorCode()} {d.errorDescription()}");
            return false;
        }

        /// <summary>Вернуть предыдущее содержимое строк клише (проба упала).</summary>
        private static void RestoreClicheLines(AtolFptr10Service svc, string[] original, int[] indices, Action<string> log)
        {
            foreach (int i in indices)
            {
                try
                {
                    // A null entry in the snapshot means the line could not be read earlier; it is
                    // written back as an empty string.
                    if (!TryWriteClicheLine(svc, ClicheFirstLineSettingId + i, original[i] ?? "", log))
                        log($"Клише: строку {i + 1} вернуть не удалось.");
                }
                catch (Exception ex) { log($"Клише: возврат строки {i + 1} EX: {ex.Message}"); }
            }
            // The commit runs once after all lines and its result is ignored; a failed commit only
            // appears in the log.
            CommitCliche(svc, log);
        }

        /// <summary>Вписать код от туалета в пользовательское клише: строка с кодом между двумя
        /// разделителями в первых трёх свободных строках либо на месте уже записанного кода.
        /// Сначала пробуется двойная ширина, затем обычная — берётся первый вариант, который
        /// подтверждает read-back; если ни один не подошёл, клише возвращается в исходное состояние.</summary>
        private static (ToiletCodeWriteResult, string) TryWriteToiletCodeToClicheCore(AtolFptr10Service svc, string code, string terminator, Action<string> log)
        {
            // This snapshot is used for placement and is also the copy the cliche is restored from
            // on failure.
            string[] lines = ReadCliche(svc, log, out int count);
            if (lines == null)
                return (ToiletCodeWriteResult.Failed, "Не удалось прочитать клише с ККМ.");

            for (int i = 0; i < count; i++)
                log($"Клише[{i + 1}] = '{lines[i] ?? "<нет>"}'");

            int existingIdx = FindToiletCodeLine(lines);
            int lastUsed = -1;
            for (int i = 0; i < count; i++)
            {
                // An unreadable (null) line counts as used, so new lines are never placed at or
                // before it.
                if (lines[i] == null || !string.IsNullOrWhiteSpace(lines[i]))
                    lastUsed = i;
            }

            if (existingIdx < 0 && lastUsed + 3 >= count)
            {
                log($"Клише: нет 3 свободных строк (занято до строки {lastUsed + 1} из {count}).");
                return (ToiletCodeWriteResult.NoFreeLines, "В клише нет трёх свободных строк — освободите место через тест драйвера.");
            }

            int start = lastUsed + 1;
            int codeLineIdx = existingIdx >= 0 ? existingIdx : start + 1;
            // Only these indexes are restored on failure; an update touches just the existing code
            // line and leaves its separators alone.
            int[] touched = existingIdx >= 0 ? new[] { existingIdx } : new[] { start, start + 1, start + 2 };
            string plain = "Код от туалета " + code;
            // Double width is tried first; plain text is the fallback for models whose line cannot
            // hold the wider form.
            var variants = new (string Text, bool DoubleWidth)[]
            {
                (FormatClicheDoubleWidthLine(plain, terminator), true),
                (plain + terminator, false)
            };

            return InClicheProgrammingMode<(ToiletCodeWriteResult, string)>(svc, log, () =>
            {
                // A variant that fails is rolled back before the next one is tried, so each
                // attempt starts from the original cliche.
                foreach (var (text, doubleWidth) in variants)
                {
                    bool written;
                    if (existingIdx >= 0)
                    {
                        written = TryWriteClicheLine(svc, ClicheFirstLineSettingId + existingIdx, text, log);
                    }
                    else
                    {
                        // The code line is written first; because && short-circuits, the
                        // separators above and below are written only if the code line was
                        // accepted.
                        written = TryWriteClicheLine(svc, ClicheFirstLineSettingId + start + 1, text, log)
                                  && TryWriteClicheSeparator(svc, ClicheFirstLineSettingId + start, log)
                                  && TryWriteClicheSeparator(svc, ClicheFirstLineSettingId + start + 2, log);
                    }
                    // A failed commit does not reject the variant; it only adds a warning to the
                    // message if the read-back succeeds.
                    bool committed = written && CommitCliche(svc, log);

                    string readBack = null;
                    if (written)
                    {
                        // A short pause before reading back; any exception from the sleep is
                        // ignored.
                        try { Thread.Sleep(200); } catch { }
                        readBack = TryReadClicheLine(svc, ClicheFirstLineSettingId + codeLineIdx, log);
                    }

                    // Formatting is stripped and a case-insensitive substring match on the plain
                    // text is used, so both variants are checked against the same string.
                    if (written && readBack != null && StripClicheFormatting(readBack).IndexOf(plain, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log($"Клише: read-back подтвердил код (строка {codeLineIdx + 1}, {(doubleWidth ? "двойная ширина" : "обычная ширина")}).");
                        string message = existingIdx >= 0
                            ? $"Код обновлён в строке {codeLineIdx + 1} клише."
                            : $"Код записан в клише (строки {codeLineIdx}–{codeLineIdx + 2}).";
                        if (!doubleWidth)
                            message += "\nКод записан обычной шириной: двойной шириной он не помещается в строку этой модели ККМ.";
                        if (!committed)
                            message += "\nВнимание: ККМ не подтвердила сохранение настроек — после перезагрузки ККМ код может пропасть. Проверьте чек после перезагрузки.";
                        return (existingIdx >= 0 ? ToiletCodeWriteResult.Updated : ToiletCodeWriteResult.Written, message);
                    }

                    log($"Клише: {(doubleWidth ? "двойной" : "обычной")} шириной не записалось " +
                        $"(запись={(written ? "принята" : "отклонена")}, строка {codeLineIdx + 1} = '{readBack ?? "<нет>"}'). Возвращаю клише как было.");
                    RestoreClicheLines(svc, lines, touched, log);
                }

                // This is reached only when both variants failed and were rolled back.
                return (ToiletCodeWriteResult.Failed, "ККМ не приняла строку с кодом: код слишком длинный для строки клише этой модели или запись настроек запрещена (см. лог). Клише возвращено в прежний вид.");
            });
        }

        /// <summary>Убрать строку с кодом от туалета из клише вместе с соседними разделителями;
        /// при неудаче клише возвращается в исходное состояние.</summary>
        private static (ToiletCodeWriteResult, string) TryRemoveToiletCodeFromClicheCore(AtolFptr10Service svc, Action<string> log)
        {
            string[] lines = ReadCliche(svc, log, out int count);
            if (lines == null)
                return (ToiletCodeWriteResult.Failed, "Не удалось прочитать клише с ККМ.");

            int idx = FindToiletCodeLine(lines);
            if (idx < 0)
                return (ToiletCodeWriteResult.NotFound, "В клише этой ККМ нет строки с кодом от туалета.");

            // Separators are cleared only when they sit directly next to the code line, so
            // unrelated lines are left as they were.
            var touched = new List<int> { idx };
            if (idx > 0 && IsClicheSeparator(lines[idx - 1]))
                touched.Add(idx - 1);
            if (idx + 1 < count && IsClicheSeparator(lines[idx + 1]))
                touched.Add(idx + 1);

            return InClicheProgrammingMode<(ToiletCodeWriteResult, string)>(svc, log, () =>
            {
                bool written = true;
                // &= does not short-circuit, so every touched line is attempted even after an
                // earlier write was refused.
                foreach (int i in touched)
                    written &= TryWriteClicheLine(svc, ClicheFirstLineSettingId + i, "", log);
                bool committed = written && CommitCliche(svc, log);

                try { Thread.Sleep(200); } catch { }
                // The read-back runs even if a write was refused, so the log shows the line's
                // actual content.
                string readBack = TryReadClicheLine(svc, ClicheFirstLineSettingId + idx, log);
                // The line counts as cleared only if it could be read and no longer contains
                // ToiletCodeLabel.
                bool cleared = readBack != null && StripClicheFormatting(readBack).IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase) < 0;

                if (written && cleared)
                {
                    log($"Клише: код от туалета убран (строк очищено: {touched.Count}).");
                    return (ToiletCodeWriteResult.Removed, "Код от туалета убран из клише." +
                        (committed ? "" : "\nВнимание: ККМ не подтвердила сохранение настроек — после перезагрузки ККМ код может вернуться."));
                }

                log($"Клише: убрать код не удалось (строка {idx + 1} = '{readBack ?? "<нет>"}'). Возвращаю клише как было.");
                // The snapshot from before the writes is put back for every touched line,
                // separators included.
                RestoreClicheLines(svc, lines, touched.ToArray(), log);
                return (ToiletCodeWriteResult.Failed, "ККМ не дала очистить строки клише (см. лог). Клише не изменено.");
            });
        }

        public static bool TryEnableAutoMeasurementUnitInDriver(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                // The core runs inside svc.WithDeviceLock and within the using scope of
                // SuspendPolling, so polling resumes when the core returns or throws.
                return svc.WithDeviceLock(() =>
                {
                    using (svc.SuspendPolling())
                        return TryEnableAutoMeasurementUnitInDriverCore(svc, log);
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the lock or by SuspendPolling, is logged
                // and reported as false rather than passed on.
                log("TryEnableAutoMeasurementUnitInDriver EX: " + ex.Message);
                return false;
            }
        }
    }
}
