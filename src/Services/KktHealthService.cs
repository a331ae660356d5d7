/*
 * Builds a KktHealthSnapshot from a KktSnapshot and the given subscription and error inputs,
 * copying counters and deriving shift expiry and blocking.
 */
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services
{
    public sealed class KktHealthService
    {
        public KktHealthSnapshot ReadHealth(KktSnapshot snap, bool hasCorrectionsSubscription, int lastErrorCode = 0, string? lastErrorText = null)
        {
            // The reasons are computed once and passed to IsBlocked, so the returned list and flag
            // come from one analysis.
            var blockReasons = KktBlockReasons.Analyze(snap, lastErrorCode, lastErrorText);

            // ShiftExpired is true only for non-blank Shift24hText containing the marker word;
            // null or blank gives false.
            return new KktHealthSnapshot
            {
                HasCorrectionsSubscription = hasCorrectionsSubscription,
                FnDaysLeft = snap.FnDaysLeft,
                OfdHasUnsent = snap.OfdHasUnsent,
                OfdUnsentDocumentsCount = snap.OfdUnsentDocumentsCount,
                ShiftExpired = !string.IsNullOrWhiteSpace(snap.Shift24hText) && snap.Shift24hText.Contains("Превышено"),
                BlockReasons = blockReasons,
                IsBlocked = KktBlockReasons.IsBlocked(snap, blockReasons)
            };
        }
    }
}
