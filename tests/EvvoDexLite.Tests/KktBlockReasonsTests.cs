/*
 * Checks KktBlockReasons.Analyze and IsBlocked on snapshots built in memory. Healthy() yields no
 * reasons, and each test changes a few fields, then checks the texts, severities and order that
 * come out. A fixed Now is passed as now, so day counts such as 31 or 10 don't depend on the
 * clock.
 */
using EvvoDex.Models;
using EvvoDex.Utils;
using Xunit;

namespace EvvoDex.Tests;

public class KktBlockReasonsTests
{
    private static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0);

    private static KktSnapshot Healthy() => new()
    {
        IsConnected = true, IsBlocked = false, FnState = FnLifeState.FiscalMode,
        FnValidTo = Now.AddDays(200), FnDaysLeft = 200, FnPresent = true, KktFiscal = true, FnFiscal = true,
        PaperPresent = true, CoverOpened = false,
    };

    [Fact]
    public void Healthy_register_has_no_reasons()
    {
        var s = Healthy();
        var reasons = KktBlockReasons.Analyze(s, now: Now);
        Assert.Empty(reasons);
        Assert.False(KktBlockReasons.IsBlocked(s, reasons));
    }

    [Fact]
    public void Blocked_register_lists_blocking_reasons_first()
    {
        var s = Healthy();
        s.PaperPresent = false;
        s.IsShiftExpired24h = true;
        // 31 days before Now gives the text "31 дн." with Blocking severity.
        s.OfdFirstUnsentDateTime = Now.AddDays(-31);
        s.OfdUnsentDocumentsCount = 5;
        s.PaperNearEnd = true;
        s.FnErrorCode = 3;

        var reasons = KktBlockReasons.Analyze(s, now: Now);

        Assert.True(KktBlockReasons.IsBlocked(s, reasons));
        Assert.Equal(BlockSeverity.Blocking, reasons[0].Severity);
        Assert.Contains(reasons, r => r.Text.StartsWith("Документы не передаются в ОФД 31 дн.") && r.Severity == BlockSeverity.Blocking);
        Assert.Contains(reasons, r => r.Text == "Смена открыта более 24 часов");
        Assert.Contains(reasons, r => r.Text == "Нет бумаги");
        // With the paper out, the near-end warning is not listed. Blocking reasons come first, and
        // a warning comes last.
        Assert.DoesNotContain(reasons, r => r.Text == "Бумага скоро закончится");
        Assert.Equal(BlockSeverity.Warning, reasons[^1].Severity);
    }

    [Fact]
    public void Device_blocked_flag_alone_gives_an_undiagnosed_reason()
    {
        var s = Healthy();
        s.IsBlocked = true;
        var reasons = KktBlockReasons.Analyze(s, now: Now);
        // The device's blocked flag alone, with nothing else wrong, yields one generic reason.
        Assert.Single(reasons);
        Assert.StartsWith("ККТ заблокирована из-за ошибок", reasons[0].Text);
    }

    [Fact]
    public void Fn_near_its_end_warns()
    {
        var s = Healthy();
        s.FnValidTo = Now.AddDays(10);
        s.FnDaysLeft = 10;
        var near = KktBlockReasons.Analyze(s, now: Now);
        Assert.Equal("ФН закончится через 10 дн.", Assert.Single(near).Text);
        Assert.False(KktBlockReasons.IsBlocked(s, near));
    }

    [Fact]
    public void Driver_error_is_dropped_once_the_snapshot_shows_it_cleared()
    {
        var s = Healthy();
        // Error 44 is dropped while the snapshot is healthy. Once PaperPresent is unknown (null),
        // the same code gives one reason.
        Assert.Empty(KktBlockReasons.Analyze(s, lastErrorCode: 44, now: Now));
        s.PaperPresent = null;
        Assert.Single(KktBlockReasons.Analyze(s, lastErrorCode: 44, now: Now));
    }
}
