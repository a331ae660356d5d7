/*
 * Prints a copy of the last fiscal document through the driver object held by the service. It
 * first runs a report with the last-document report type. If that fails or cannot run, it probes a
 * fixed list of driver method names by reflection. The core method reads the last document number
 * once and passes it to every fallback. The per-name helper tries every overload of a name, and
 * the signature helper builds a single argument from the parameter's type. Only the report's error
 * code and text are stored back on the service.
 */
using System;
using System.Linq;
using System.Reflection;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        private static bool PrintLastDocumentCopyCore(AtolFptr10Service svc, Action<string> log)
        {
            dynamic f = svc.Fptr;
            var rc = 0;
            string err = "";
            try
            {
                // Both constants are looked up by name, and if either comes back null the report
                // path is skipped.
                var reportTypeParam = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE");
                var rtLastDocument = svc.TryGetConstInt("LIBFPTR_RT_LAST_DOCUMENT");
                if (reportTypeParam != null && rtLastDocument != null)
                {
                    f.setParam(reportTypeParam.Value, rtLastDocument.Value);
                    int reportRc = f.report();
                    if (reportRc == 0)
                    {
                        log("✅ Копия последнего документа распечатана (report + RT_LAST_DOCUMENT).");
                        return true;
                    }

                    try { rc = (int)f.errorCode(); err = (string)f.errorDescription() ?? ""; } catch { }
                    log($"report(RT_LAST_DOCUMENT): {rc} {err}");
                }
                else
                {
                    log("RT_LAST_DOCUMENT: константы недоступны в текущей версии драйвера, использую fallback.");
                }
            }
            catch (Exception ex)
            {
                log("report(RT_LAST_DOCUMENT) EX: " + ex.Message);
            }

            // The number is read once for all fallbacks; when it is null, integer parameters get
            // 0.
            var lastDocNumber = TryReadLastDocumentNumber(svc, log);
            string[] methods =
            {
                "repeatDocument",
                "reprintDocument",
                "printLastDocumentCopy",
                "repeatReceipt",
                "printDocumentCopy"
            };

            // Names are tried in list order and the first success returns, so later names never
            // run.
            foreach (var m in methods)
            {
                try
                {
                    if (TryInvokeDriverMethod(f, log, m, lastDocNumber))
                    {
                        log($"✅ Копия последнего документа распечатана ({m}).");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log(m + " EX: " + ex.Message);
                }
            }

            // rc is nonzero only when the report ran and returned an error code. A report that
            // threw, or fallback failures, leave rc at 0 and lead to the "method not found"
            // message.
            if (rc != 0)
            {
                svc.LastErrorCode = rc;
                svc.LastErrorText = err;
                svc.LastErrorStage = "printCopy";
                log("Копия последнего документа не напечатана.");
                return false;
            }

            log("Не найден поддерживаемый метод печати копии последнего документа в текущей версии драйвера.");
            return false;
        }

        private static bool TryInvokeDriverMethod(dynamic f, Action<string> log, string methodName, int? lastDocNumber = null)
        {
            // Names match case-insensitively, so every overload with that name in any casing is
            // collected.
            var methods = ((Type)f.GetType()).GetMethods()
                .Where(mi => string.Equals(mi.Name, methodName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (methods.Length == 0) return false;

            foreach (var mi in methods)
            {
                if (!InvokeWithSignatures(f, mi, lastDocNumber, out int rc, out string err))
                {
                    if (!string.IsNullOrWhiteSpace(err)) log($"{methodName}/{mi}: {err}");
                    continue;
                }

                // The first overload returning 0 wins. A nonzero result is logged, and the next
                // overload is tried.
                if (rc == 0) return true;
                try
                {
                    log(string.Format("{0}: {1} {2}", methodName, f.errorCode(), f.errorDescription()));
                }
                catch
                {
                    log($"{methodName}: rc={rc}");
                }
            }

            return false;
        }

        private static bool InvokeWithSignatures(dynamic f, MethodInfo mi, int? lastDocNumber, out int rc, out string error)
        {
            rc = -1;
            error = string.Empty;
            var ps = mi.GetParameters();

            try
            {
                if (ps.Length == 0)
                {
                    object res = mi.Invoke(f, Array.Empty<object>());
                    // A return value that is not an int counts as 0. A void method yields null
                    // here, so it is treated as success.
                    rc = (res is int i) ? i : 0;
                    return true;
                }

                if (ps.Length == 1)
                {
                    var pType = ps[0].ParameterType;
                    object arg;
                    if (pType == typeof(int) || pType == typeof(long) || pType == typeof(short))
                    {
                        // Converted to the parameter's own type: reflection does not narrow an int
                        // to a short.
                        arg = Convert.ChangeType(lastDocNumber ?? 0, pType);
                    }
                    else if (pType == typeof(bool))
                    {
                        arg = true;
                    }
                    else
                    {
                        arg = pType.IsValueType ? Activator.CreateInstance(pType) : string.Empty;
                    }

                    object res = mi.Invoke(f, new[] { arg });
                    rc = (res is int i) ? i : 0;
                    return true;
                }

                // Methods with two or more parameters are not invoked.
                error = "неподдерживаемая сигнатура";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
