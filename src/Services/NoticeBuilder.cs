/*
 * Turns a health snapshot into an ordered list of UI notices. A blocked snapshot gives an
 * aggregated error, each Warning-severity reason gives a warning, and FN, OFD and shift notices
 * follow.
 */
using EvvoDex.Utils;
using EvvoDex.Models;

namespace EvvoDex.Services;

public sealed class NoticeBuilder
{
    private readonly string _fnReplaceLink;

    public NoticeBuilder(string fnReplaceLink)
    {
        _fnReplaceLink = fnReplaceLink;
    }

    public List<UiNotice> Build(KktHealthSnapshot h)
    {
        var list = new List<UiNotice>();

        // ── Блокирующие причины (агрегированные) ──
        var blocking = h.BlockReasons.Where(r => r.Severity == BlockSeverity.Blocking).ToList();
        // The blocking list is built even when not blocked, but it is used only here, joined into
        // one message with a details link.
        if (h.IsBlocked)
        {
            var reasons = KktBlockReasons.ToText(blocking);
            var message = "ККМ заблокирована — чеки не пробиваются. Причина:\n" + reasons;
            list.Add(new UiNotice(NoticeLevel.Error, message, "Подробнее", KktBlockReasons.WindowLink));
        }

        // ── Предупреждения из блокирующих причин (c Severity=Warning) ──
        foreach (var r in h.BlockReasons.Where(r => r.Severity == BlockSeverity.Warning))
            list.Add(new UiNotice(NoticeLevel.Warning, r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : ". " + r.Action)));

        // ── ФН ──
        if (h.FnDaysLeft.HasValue)
        {
            // Both bounds are exclusive: 44 down to 16 days give a warning, while 45 or 15 give
            // nothing. No warning appears while IsBlocked is set.
            if (h.FnDaysLeft.Value < 45 && h.FnDaysLeft.Value > 15 && !h.IsBlocked)
            {
                var fnText = $"ФН закончится через {h.FnDaysLeft.Value} дней.";
                list.Add(new UiNotice(NoticeLevel.Warning, fnText));
            }
        }

        // ── ОФД ──
        if (h.OfdHasUnsent == true)
        {
            // A null OfdHasUnsent counts as no problem. The count is appended only when known,
            // e.g. " (3 шт.)".
            var sent = h.OfdUnsentDocumentsCount.HasValue ? $" ({h.OfdUnsentDocumentsCount.Value} шт.)" : "";
            list.Add(new UiNotice(NoticeLevel.Error, $"У вас есть проблемы с ОФД: неотправленные документы{sent}. Обратитесь в поддержку КТО"));
        }

        // ── Смена ──
        if (h.ShiftExpired && !h.IsBlocked)
        {
            list.Add(new UiNotice(NoticeLevel.Error, "ККМ не создает чеки, нажмите «Закрыть смену»"));
        }

        return list;
    }
}
