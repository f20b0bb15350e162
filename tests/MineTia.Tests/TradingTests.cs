/*
 * Drives order entry end to end: the dock ticket, risk prompts, brackets, cancels, P&L buckets,
 * bulk actions, the ladder and palette hotkeys, against gateway sessions that fill or rest the
 * orders. Dock builds the common setup: a connected account with a live EURUSD quote and the
 * ticket pointed at it. It hands the harness to the caller to dispose. Assertions read the store's
 * orders and the sessions' logged outbound messages once Until shows the fills, cancels or acks
 * have landed.
 */
using System.Globalization;
using Bunit;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using MineTia.Ui;
using MineTia.Ui.Views;
using static MineTia.Tests.Harness;
using static MineTia.Tests.UiHarness;

namespace MineTia.Tests;

/// <summary>Jobs 22–33: the dock ticket, the risk gate, brackets, cancels, positions, bulk actions,
/// the price ladder and the palette's hotkeys.</summary>
public class TradingTests
{
    /// <summary>
    /// Opens two gateway ports so a dual account can put its trade leg on the second. Waits for a
    /// EURUSD quote so ticket prices can be derived from it.
    /// </summary>
    static async Task<(UiHarness H, FixSession S, AppState St)> Dock(bool dual = false, AccountMode mode = AccountMode.Hedging)
    {
        var h = new UiHarness(ports: 2);
        var acc = h.Core.Local();
        acc.AccountMode = mode;
        if (dual) (acc.SenderSubId, acc.TargetSubId, acc.SeparateTradeSession, acc.TradePort) = ("QUOTE", "QUOTE", true, h.Core.Port(1));
        var s = await h.Core.ConnectAsync(acc);
        // A dual account also waits for its trade leg, which carries the orders.
        if (dual) await Until(() => h.Core.Mgr.TradeLeg(s.Account.Id)!.State == FixSessionState.LoggedOn);
        await Until(() => h.Core.Md.GetByName(s.Account.Id, "EURUSD") is { Bid: > 0 });
        var st = h.Get<AppState>();
        (st.TicketAccountId, st.TicketSymbol, st.TicketQty) = (s.Account.Id, "EURUSD", 0.1);
        return (h, s, st);
    }

    [Fact]
    public async Task Ticket_sends_each_order_type_and_time_in_force_with_its_tags()
    {
        var (h, s, st) = await Dock();
        await using var _ = h;
        var dock = h.Ctx.Render<TradeDock>();
        var mid = h.Core.Md.GetByName(s.Account.Id, "EURUSD")!.Mid;
        var expire = DateTime.Now.AddHours(2);
        (string Type, string Tif, double Price, double Stop, string Tags)[] cases =
        [
            ("Market", "GTC", 0, 0, "40=1 59=1"),
            ("Limit", "DAY", mid - 0.01, 0, "40=2 59=0 44="),
            ("Stop", "IOC", 0, mid + 0.01, "40=3 59=3 99="),
            ("StopLimit", "FOK", mid + 0.011, mid + 0.01, "40=4 59=4 99="),
            ("Limit", "GTD", mid - 0.01, 0, "40=2 59=6 44="),
        ];
        // Tags are FIX: 40 OrdType (1 market, 2 limit, 3 stop, 4 stop limit), 59 TimeInForce (0
        // day, 1 GTC, 3 IOC, 4 FOK, 6 GTD), 44 Price and 99 StopPx. A tag ending in = checks only
        // that the tag is present. Limits sit 0.01 below mid and stops 0.01 above.
        foreach (var c in cases)
        {
            (st.TicketType, st.TicketTif, st.TicketPrice, st.TicketStopPx) = (c.Type, c.Tif, c.Price, c.Stop);
            // The expiry is set for every case, but only the GTD case checks it.
            st.TicketExpire = expire.ToString("yyyy-MM-dd HH:mm:ss");
            var before = h.Core.Orders.All.Count;
            await Click(dock, ".bigpx.buy");
            await Until(() => h.Core.Orders.All.Count == before + 1);
            // The newest outbound NewOrderSingle (D) is the one this click sent, since the order
            // count rose by one.
            var sent = s.LogSnapshot().Last(e => e.Outbound && e.MsgType == "D").Preview;
            Assert.All(c.Tags.Split(' '), t => Assert.Contains(t, sent));
            var o = h.Core.Orders.All.OrderBy(o => o.CreatedUtc).Last();
            Assert.Equal((c.Type, c.Tif), (o.Type, o.Tif));
            // The ticket reads the expiry as local time and stores it in UTC, matched here within
            // a second.
            if (c.Tif == "GTD") Assert.Equal(expire.ToUniversalTime(), o.ExpireTimeUtc!.Value, TimeSpan.FromSeconds(1));
        }
    }

    [Fact]
    public async Task Ticket_asks_to_confirm_large_orders_and_shows_why_an_order_is_blocked()
    {
        var (h, s, st) = await Dock();
        await using var _ = h;
        h.Get<RiskService>().SaveLimits(s.Account.Id, new RiskLimits { ConfirmOverLots = 1, MaxLot = 3 });
        var dock = h.Ctx.Render<TradeDock>();
        st.TicketQty = 2;
        await Click(dock, ".bigpx.buy");
        // 2 lots is over ConfirmOverLots 1, so a prompt appears and nothing is sent until it is
        // confirmed.
        dock.WaitForAssertion(() => Assert.Contains("over the confirm size", dock.Find(".risk-confirm").TextContent));
        Assert.Empty(h.Core.Orders.All);
        await Click(dock, ".risk-confirm .risk-danger");
        await Until(() => h.Core.Orders.All.Count == 1);

        st.TicketQty = 4;
        await Click(dock, ".bigpx.buy");
        // 4 lots is over MaxLot 3, so the order is blocked and the count stays at 1.
        dock.WaitForAssertion(() => Assert.Contains("blocked", dock.Markup));
        Assert.Single(h.Core.Orders.All);
    }

    [Fact]
    public async Task Attached_protection_closes_the_position_and_ends_closed()
    {
        var (h, s, st) = await Dock();
        await using var _ = h;
        var q = h.Core.Md.GetByName(s.Account.Id, "EURUSD")!;
        (st.TicketAttach, st.TicketSlPrice, st.TicketTpPrice) = (true, q.Bid - 0.00003, q.Ask + 0.00003);
        var dock = h.Ctx.Render<TradeDock>();
        await Click(dock, ".bigpx.buy");
        var store = h.Get<BracketStore>();
        // The engine is resolved so it exists to act on the stored bracket; the instance itself
        // goes unused.
        h.Get<BracketEngine>();
        await Until(() => store.All.SingleOrDefault()?.State == BracketState.Closed, 20000);
        // Once the bracket is closed, the position it protected is gone too.
        await Until(() => !h.Core.Orders.Positions().Any());
    }

    [Fact]
    public async Task Cancel_from_the_blotter_goes_on_the_trade_leg_of_a_dual_account()
    {
        var (h, s, st) = await Dock(dual: true);
        await using var _ = h;
        (st.TicketType, st.TicketPrice, st.DockTab) = ("Limit", 0.5, "ORDERS");
        var o = await h.Core.Mgr.PlaceOrderAsync(s.Account.Id, "EURUSD", "Buy", 0.1, "Limit", 0.5);
        // A non-empty ticket means the gateway acknowledged the order, so there is something to
        // cancel.
        await Until(() => o!.Ticket.Length > 0);
        var dock = h.Ctx.Render<TradeDock>();
        await Click(dock, ".cxl");
        await Until(() => o!.Status == OrderStatus.Canceled);
        Assert.Contains(h.Core.Mgr.TradeLeg(s.Account.Id)!.LogSnapshot(), e => e.Outbound && e.MsgType == "F");
        // The cancel request (F) went out on the trade leg and never on the quote leg.
        Assert.DoesNotContain(s.LogSnapshot(), e => e.Outbound && e.MsgType == "F");
    }

    [Theory]
    [InlineData(AccountMode.Hedging, 2)]
    [InlineData(AccountMode.Netting, 1)]
    public async Task Positions_and_pnl_bucket_by_position_on_hedging_and_by_symbol_on_netting(AccountMode mode, int rows)
    {
        var (h, s, _) = await Dock(mode: mode);
        await using var __ = h;
        var id = s.Account.Id;
        var a = await h.Core.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 0.2);
        var b = await h.Core.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 0.1);
        await Until(() => a!.Status == OrderStatus.Filled && b!.Status == OrderStatus.Filled);
        var pnl = h.Get<PnlService>().Compute(id);
        // Buys of 0.2 and 0.1 give 2 position rows on hedging and 1 netted row on netting, with
        // 0.3 in total either way.
        Assert.Equal(rows, pnl.Positions.Count);
        Assert.Equal(0.3, pnl.Positions.Sum(p => p.Row.NetQty), 6);
        Assert.All(pnl.Positions, p => Assert.True(p.MarkKnown));
        // Equity is the balance plus the day's P&L.
        Assert.Equal(pnl.Balance + pnl.DayPnl, pnl.Equity, 6);
        // The spread makes a fresh long lose a little.
        Assert.True(pnl.Unrealized < 0);
    }

    [Fact]
    public async Task Bulk_cancel_and_flatten_act_on_their_scope_only()
    {
        await using var h = new UiHarness(ports: 2);
        var (one, two) = await h.Core.ConnectTwoAsync();
        var bulk = h.Get<BulkActionService>();
        foreach (var s in new[] { one, two })
        {
            await h.Core.Mgr.PlaceOrderAsync(s.Account.Id, "EURUSD", "Buy", 0.1);
            await h.Core.Mgr.PlaceOrderAsync(s.Account.Id, "EURUSD", "Buy", 0.1, "Limit", 0.5);
        }
        // Each account ends with one filled position and one acknowledged limit resting at 0.5.
        await Until(() => h.Core.Orders.Positions().Count() == 2 && h.Core.Orders.Working.Count(o => o.Ticket.Length > 0) == 2);

        await bulk.CancelAllAsync(one.Account.Id);
        await bulk.FlattenAsync(one.Account.Id);
        await Until(() => !h.Core.Orders.Working.Any(o => o.AccountId == one.Account.Id)
                          && !h.Core.Orders.Positions().Any(p => p.AccountId == one.Account.Id));
        Assert.Single(h.Core.Orders.Working, o => o.AccountId == two.Account.Id);
        // Account Two keeps both its working order and its position.
        Assert.Single(h.Core.Orders.Positions(), p => p.AccountId == two.Account.Id);
    }

    [Fact]
    public async Task Reverse_flips_the_position_and_opens_nothing_when_the_close_fails()
    {
        var (h, s, _) = await Dock();
        await using var _ = h;
        var bulk = h.Get<BulkActionService>();
        await h.Core.Mgr.PlaceOrderAsync(s.Account.Id, "EURUSD", "Buy", 0.1);
        await Until(() => h.Core.Orders.Positions().Any());
        await bulk.ReverseAsync(h.Core.Orders.Positions().Single());
        // Reversing the 0.1 long leaves a 0.1 short.
        await Until(() => h.Core.Orders.Positions().SingleOrDefault() is { NetQty: -0.1 });

        await s.StopAsync();
        var result = await bulk.ReverseAsync(h.Core.Orders.Positions().Single());
        // With the session stopped, the close leg fails and the result holds that leg alone, so no
        // opening order was tried.
        Assert.Equal(("close", false), (Assert.Single(result.Legs).Kind, result.Legs[0].Ok));
    }

    [Fact]
    public async Task Ladder_spaces_rows_by_the_symbols_digits_once_it_logs_on_and_a_click_sends_its_lots()
    {
        await using var h = new UiHarness();
        var s = await h.Core.Mgr.SaveAccountAsync(h.Core.Local());
        var st = h.Get<AppState>();
        // The symbol is set before the session starts, so the ladder must pick up its digits once
        // logon brings them.
        st.LadderSymbol = "USDJPY";
        var view = h.Ctx.Render<LadderView>(p => p.Add(v => v.AccountId, s.Account.Id));
        s.Start();
        view.WaitForAssertion(() =>
        {
            var px = view.FindAll(".lad-px").Select(e => double.Parse(e.TextContent, CultureInfo.InvariantCulture)).ToArray();
            // Adjacent USDJPY rows differ by 0.01.
            Assert.Equal(0.01, px[0] - px[1], 6);
        }, TimeSpan.FromSeconds(10));

        // A comma is no thousands mark in a lot size.
        await view.InvokeAsync(() => view.Find(".qt-lot").Change("0,5"));
        // "0,5" is rejected, and LadderLots stays 0.1 instead of becoming 5 or 0.5.
        Assert.Equal(0.1, st.LadderLots);
        await view.InvokeAsync(() => view.Find(".qt-lot").Change("0.5"));
        await Click(view, ".askrow .lad-cell.buy");
        // Clicking the ask row's buy cell sends a market buy for the ladder's lots, 0.5.
        await Until(() => h.Core.Orders.All.SingleOrDefault() is { Type: "Market", Side: "Buy", Qty: 0.5 });
    }

    [Fact]
    public async Task Palette_filters_commands_and_hotkeys_stay_quiet_in_an_editable_field()
    {
        var (h, s, st) = await Dock();
        await using var _ = h;
        var pal = h.Ctx.Render<CommandPalette>();
        await pal.InvokeAsync(() => pal.Instance.OnKey("b", false, false, false, false, editable: true));
        // In an editable field, neither b nor Escape acts, so no order is placed.
        await pal.InvokeAsync(() => pal.Instance.OnKey("Escape", false, false, false, false, editable: true));
        Assert.Empty(h.Core.Orders.All);
        // Outside an editable field, b places an order from the ticket.
        await pal.InvokeAsync(() => pal.Instance.OnKey("b", false, false, false, false, editable: false));
        await Until(() => h.Core.Orders.All.Count == 1);
        // Ctrl+S and Cmd+F are the browser's.
        await pal.InvokeAsync(() => pal.Instance.OnKey("s", true, false, false, false, editable: false));
        await pal.InvokeAsync(() => pal.Instance.OnKey("f", false, true, false, false, editable: false));
        // Neither modified keystroke placed an order.
        Assert.Single(h.Core.Orders.All);

        // This chord opens the palette even from an editable field.
        await pal.InvokeAsync(() => pal.Instance.OnKey("k", true, false, false, false, editable: true));
        var all = pal.FindAll(".pal-row").Count;
        await pal.InvokeAsync(() => pal.Find(".pal-input").Input("settings"));
        // Filtering on "settings" keeps at least one row but fewer than all of them.
        pal.WaitForAssertion(() => Assert.InRange(pal.FindAll(".pal-row").Count, 1, all - 1));
        Assert.All(pal.FindAll(".pal-row"), r => Assert.Contains("settings", r.TextContent, StringComparison.OrdinalIgnoreCase));
        await pal.InvokeAsync(() => pal.Instance.OnKey("Enter", false, false, false, false, editable: true));
        // Enter runs a filtered command, which here makes settings the active tab.
        Assert.Equal("settings", st.ActiveTabKey);
    }
}
