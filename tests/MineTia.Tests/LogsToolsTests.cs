/*
 * Drives the FIX log dock, message inspector, SQL console, alert engine, theme and title bar
 * through bUnit renders over a UiHarness and its Core harness. Each test connects sessions or
 * feeds ticks straight into the MarketDataStore, then sets AppState fields and re-renders or
 * clicks. It waits with Until or WaitForAssertion because captures, fills and renders arrive
 * asynchronously.
 */
using Bunit;
using MineTia.Core;
using MineTia.Core.Services;
using MineTia.Ui;
using MineTia.Ui.Views;
using static MineTia.Tests.Harness;
using static MineTia.Tests.UiHarness;

namespace MineTia.Tests;

/// <summary>Jobs 34–43: FIX logs, the inspector, SQL, alerts, theme and window chrome.</summary>
public class LogsToolsTests
{
    [Fact]
    public async Task Dock_fix_log_hides_heartbeats_and_narrows_to_one_leg()
    {
        await using var h = new UiHarness(ports: 2);
        // A dual account: the quote leg carries the QUOTE sub-IDs, and a separate trade leg logs
        // on to the gateway's second port.
        var acc = h.Core.Local("Dual");
        (acc.SenderSubId, acc.TargetSubId, acc.SeparateTradeSession, acc.TradePort) = ("QUOTE", "QUOTE", true, h.Core.Port(1));
        var s = await h.Core.ConnectAsync(acc);
        var trade = h.Core.Mgr.TradeLeg(s.Account.Id)!;
        await Until(() => trade.State == FixSessionState.LoggedOn);
        // Pinging both legs puts traffic on each log, and the wait on LastRttMs ensures both round
        // trips are done before the dock renders.
        await s.PingRttAsync();
        await trade.PingRttAsync();
        await Until(() => s.LastRttMs is not null && trade.LastRttMs is not null);
        var st = h.Get<AppState>();
        (st.DockTab, st.HideHeartbeats, st.DockLogScope) = ("FIXLOG", false, "");
        var dock = h.Ctx.Render<TradeDock>();
        // With heartbeats shown, at least one line carries 35=0, the FIX Heartbeat type; the
        // trailing space matches only that whole field value.
        dock.WaitForAssertion(() => Assert.Contains(dock.FindAll(".logline"), l => l.TextContent.Contains("35=0 ")));

        st.HideHeartbeats = true;
        // This scope narrows the log to the account's trade leg. After Raise, Render redraws at
        // once, so the lines read next reflect both settings.
        st.DockLogScope = $"a:{s.Account.Id}:td";
        st.Raise();
        dock.Render();
        var lines = dock.FindAll(".logline");
        Assert.NotEmpty(lines);
        Assert.All(lines, l => Assert.DoesNotContain("35=0 ", l.TextContent));
        // Every line left carries 57=TRADE, the TargetSubID the trade leg sends, so no quote-leg
        // line got through.
        Assert.All(lines, l => Assert.Contains("57=TRADE", l.TextContent));
    }

    [Fact]
    public async Task Inspector_shows_one_column_per_tag_for_a_message_type()
    {
        await using var h = new UiHarness();
        var s = await h.Core.ConnectAsync(h.Core.Local());
        h.Get<MessageInspectorService>();
        var o = await h.Core.Mgr.PlaceOrderAsync(s.Account.Id, "EURUSD", "Buy", 0.1);
        await Until(() => o!.Status == OrderStatus.Filled);
        var view = h.Ctx.Render<MessageInspectorView>();
        await Click(view, ".mti-tab", t => t.TextContent.Contains("NewOrderSingle(D)"));
        view.WaitForAssertion(() =>
        {
            // The NewOrderSingle tab has columns for 55 (Symbol) and 38 (OrderQty) but none for
            // 270, a market data price tag, so the columns come from this message type alone.
            var tags = view.FindAll(".h.c-tag .tag").Select(t => t.TextContent).ToList();
            Assert.Contains("55", tags);
            Assert.Contains("38", tags);
            Assert.DoesNotContain("270", tags);
        });
    }

    [Fact]
    public async Task Sql_console_returns_captured_rows_and_reports_a_bad_query()
    {
        await using var h = new UiHarness();
        var s = await h.Core.ConnectAsync(h.Core.Local());
        var duck = h.Get<DuckDbSink>();
        // Waits until the ticks table holds more than 8 rows; the list pattern matches only a
        // result of one row with one cell.
        await Until(() => duck.Query("SELECT count(*) FROM ticks").Rows is [[var n]] && long.Parse(n) > 8);
        h.Get<AppState>().DockTab = "SQL";
        var dock = h.Ctx.Render<TradeDock>();
        await Click(dock, ".sql-tab", t => t.TextContent.StartsWith("ticks"));
        dock.WaitForAssertion(() => Assert.Contains("EURUSD", dock.Find(".sql-res").TextContent));
        await dock.InvokeAsync(() => dock.Find(".sql-src").Input("SELECT nope FROM ticks"));
        await Click(dock, ".runbtn");
        dock.WaitForAssertion(() => Assert.Contains("nope", dock.Find(".sql-err").TextContent));
    }

    [Fact]
    public async Task Price_alert_fires_once_on_a_cross_and_fires_again_once_rearmed()
    {
        await using var h = new UiHarness();
        var alerts = h.Get<AlertEngine>();
        var sym = new SymbolInfo("1", "EURUSD", 5);
        var fired = 0;
        alerts.Fired += e => { if (e.Kind == AlertKind.Price) Interlocked.Increment(ref fired); };
        var rule = new AlertRule { AccountId = 9, Symbol = "EURUSD", Condition = AlertCondition.CrossesAbove, Price = 1.2000 };
        alerts.SaveRule(rule);
        // Feeds account 9 a tick with bid and ask 0.00001 either side of m, so the mid is m; the
        // 150 ms pause lets the engine handle each tick before the next.
        async Task Mid(double m) { h.Core.Md.OnTick(9, sym, m - 0.00001, m + 0.00001); await Task.Delay(150); }

        // The mid goes 1.1990 → 1.2005, crossing 1.2000, which fires and disarms the rule. It then
        // goes 1.1990 → 1.2010, and this second cross is ignored.
        await Mid(1.1990); await Mid(1.2005); await Mid(1.1990); await Mid(1.2010);
        Assert.Equal(1, fired);
        Assert.False(alerts.Rules.Single().Armed);
        Assert.Equal(1, alerts.UnreadCount);

        alerts.ToggleArmed(rule.Id);
        await Mid(1.1990); await Mid(1.2005);
        Assert.Equal(2, fired);

        // A quote with only its bid has no mid to cross with.
        alerts.SaveRule(new AlertRule { AccountId = 9, Symbol = "EURUSD", Condition = AlertCondition.CrossesBelow, Price = 1.1000 });
        await Mid(1.2000);
        h.Core.Md.OnTick(9, sym, 1.2000, 0); await Task.Delay(150);
        Assert.Equal(2, fired);
    }

    [Fact]
    public async Task Theme_is_kept_and_the_title_bar_drives_the_window()
    {
        await using var h = new UiHarness();
        var shell = h.Ctx.Render<Shell>();
        await Click(shell, ".sb-theme");
        Assert.Equal("light", h.Get<AppState>().Theme);
        h.Get<AppState>().Dispose();
        // A fresh AppState over the same database reads light, so the theme was saved and not only
        // held in memory.
        Assert.Equal("light", new AppState(h.Core.Db).Theme);

        await Click(shell, ".tl-min");
        await Click(shell, ".tl-max");
        await Click(shell, ".tl-close");
        Assert.Equal(["minimize", "maximize", "close"], h.WindowCalls);
    }
}
