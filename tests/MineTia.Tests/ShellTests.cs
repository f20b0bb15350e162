/*
 * Covers the shell's tabs and their persistence, the risk gate, session health and sonar cues.
 * Tests connect accounts to the gateway through the harnesses, then check service state directly.
 * To prove what was saved, a test disposes AppState and builds a new one over the same database.
 */
using Bunit;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using MineTia.Ui;
using static MineTia.Tests.Harness;
using static MineTia.Tests.UiHarness;

namespace MineTia.Tests;

/// <summary>The shell and the services it starts with.</summary>
public class ShellTests
{
    [Fact]
    public async Task Shell_opens_and_closes_tabs_and_restores_them()
    {
        await using var h = new UiHarness();
        var s = await h.Core.Mgr.SaveAccountAsync(h.Core.Local("Alpha"));
        var shell = h.Ctx.Render<Shell>();
        Assert.Contains("Workspace", shell.Markup);

        var st = h.Get<AppState>();
        // Clicking the account node adds no tab; Live Quotes and Settings each add one after
        // overview.
        await Click(shell, ".node", n => n.TextContent.Contains("Alpha"));
        await Click(shell, ".node", n => n.TextContent.Contains("Live Quotes"));
        await Click(shell, ".node", n => n.TextContent.Contains("Settings"));
        Assert.Equal(["overview", $"acct:{s.Account.Id}:quotes", "settings"], st.Tabs.Select(t => t.Key));
        Assert.Equal("settings", st.ActiveTabKey);

        st.Activate($"acct:{s.Account.Id}:quotes");
        shell.WaitForAssertion(() => Assert.Contains("Alpha", shell.Find(".crumbs").TextContent));
        st.CloseTab($"acct:{s.Account.Id}:quotes");
        // Closing the active quotes tab hands activation back to settings.
        Assert.Equal("settings", st.ActiveTabKey);

        st.Dispose();
        var again = new AppState(h.Core.Db);
        // The closed tab is not restored, but the remaining tabs and the active key are.
        Assert.Equal(["overview", "settings"], again.Tabs.Select(t => t.Key));
        Assert.Equal("settings", again.ActiveTabKey);
    }

    [Fact]
    public async Task Risk_gate_allows_confirms_blocks_and_trips_on_daily_loss()
    {
        await using var h = new UiHarness();
        var s = await h.Core.ConnectAsync(h.Core.Local());
        var id = s.Account.Id;
        var risk = h.Get<RiskService>();
        // With MaxLot 5 and ConfirmOverLots 1, 0.5 lots is allowed, 2 asks for confirmation, and 6
        // is blocked.
        risk.SaveLimits(id, new RiskLimits { MaxLot = 5, ConfirmOverLots = 1 });

        Assert.Equal(RiskVerdict.Allow, risk.Evaluate(id, "EURUSD", "Buy", 0.5).Verdict);
        Assert.Equal(RiskVerdict.Confirm, risk.Evaluate(id, "EURUSD", "Buy", 2).Verdict);
        var blocked = risk.Evaluate(id, "EURUSD", "Buy", 6);
        Assert.Equal(RiskVerdict.Block, blocked.Verdict);
        Assert.Contains("max lot", blocked.Reason);
        // A blocked order is never placed: PlaceOrderAsync returns null.
        Assert.Null(await h.Core.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 6));

        var buy = await h.Core.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 1);
        await Until(() => buy!.Status == OrderStatus.Filled);
        // A loss limit of a cent is hit by the spread alone: new entries stop, the close still goes.
        risk.SaveLimits(id, new RiskLimits { MaxDailyLoss = 0.01 });
        await Until(() => risk.IsDisabled(id));
        Assert.Equal(RiskVerdict.Block, risk.Evaluate(id, "EURUSD", "Buy", 0.1).Verdict);
        Assert.Null(await h.Core.Mgr.PlaceOrderAsync(id, "GBPUSD", "Sell", 0.1));
        // Selling 1 EURUSD offsets the open 1-lot buy, so it passes despite the trip, while a new
        // GBPUSD sell does not.
        Assert.NotNull(await h.Core.Mgr.PlaceOrderAsync(id, "EURUSD", "Sell", 1));
    }

    [Fact]
    public async Task Session_health_has_a_row_per_account_with_both_legs()
    {
        await using var h = new UiHarness(ports: 2);
        await h.Core.ConnectAsync(h.Core.Local("Single"));
        var dual = h.Core.Local("Dual");
        (dual.SenderSubId, dual.TargetSubId, dual.SeparateTradeSession, dual.TradePort) = ("QUOTE", "QUOTE", true, h.Core.Port(1));
        await h.Core.ConnectAsync(dual);
        var health = h.Get<SessionHealthService>();
        await Until(() => health.Snapshot.Count == 2 && health.Snapshot.All(r => r.QuoteState == FixSessionState.LoggedOn)
                          && health.Snapshot.Single(r => r.AccountName == "Dual").TradeState == FixSessionState.LoggedOn);
        Assert.False(health.Snapshot.Single(r => r.AccountName == "Single").HasTrade);
        // Single has no trade leg, and Up and Total count accounts rather than sessions: 2 of 2,
        // though three sessions are up.
        Assert.Equal((2, 2), (health.Aggregate.Up, health.Aggregate.Total));
    }

    [Fact]
    public async Task Sonar_cues_a_drop_when_a_session_goes_down_and_a_recovery_when_it_logs_on()
    {
        await using var h = new Harness();
        var s = await h.ConnectAsync(h.Local());
        var sonar = new SonarService(h.Md, h.Orders, h.Mgr, new AppState(h.Db) { SonarEnabled = true });
        var cues = new List<SonarCueKind>();
        // The list is locked on both add and read, so the polling read sees a consistent list.
        sonar.Cue += c => { lock (cues) cues.Add(c.Kind); };
        await s.StopAsync();
        s.Start();
        await Until(() => s.State == FixSessionState.LoggedOn);
        await Until(() => { lock (cues) return cues.Contains(SonarCueKind.Recover); });
        // Stopping gives exactly one Drop and logging on again gives one Recover, in that order.
        Assert.Equal([SonarCueKind.Drop, SonarCueKind.Recover], cues);
    }
}
