/*
 * Exercises market data from subscription to display: manual subscribe and unsubscribe, the quotes
 * and watchlist views, the consolidated book, depth books, bars and the tape. Some tests run a
 * full session against the gateway or a scripted TcpListener acceptor. Others push ticks straight
 * into a MarketDataStore, which the book, bar and tape services read from.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using MineTia.Ui;
using MineTia.Ui.Views;
using static MineTia.Tests.Harness;
using static MineTia.Tests.UiHarness;

namespace MineTia.Tests;

/// <summary>Jobs 13–21: subscriptions, quotes, depth, watchlists, bars and the tape.</summary>
public class MarketDataTests
{
    /// <summary>
    /// True when the session's log has an outbound MarketDataRequest (35=V) whose preview contains
    /// the fragment.
    /// </summary>
    static bool Sent(FixSession s, string fragment) =>
        s.LogSnapshot().Any(e => e.Outbound && e.MsgType == "V" && e.Preview.Contains(fragment));

    [Fact]
    public async Task Manual_mode_subscribes_and_unsubscribes_the_chosen_symbols_and_keeps_them_across_a_reconnect()
    {
        await using var h = new Harness();
        var acc = h.Local();
        acc.SubscribeMode = SubscribeMode.Manual;
        var s = await h.ConnectAsync(acc);
        var id = s.Account.Id;
        // Manual mode subscribes nothing at logon.
        Assert.Equal(0, s.SubscribedCount);

        await h.Mgr.SetSymbolSubscriptionAsync(id, "USDJPY", true);
        Assert.True(s.IsSubscribed("4"));
        // The request subscribes (263=1) and names the symbol by its gateway ID 4, not by
        // "USDJPY".
        Assert.True(Sent(s, "263=1") && Sent(s, "55=4"));
        await Until(() => h.Md.GetByName(id, "USDJPY") is { Bid: > 0 });
        // Only the chosen symbol gets quotes; EURUSD was never requested and has none.
        Assert.Null(h.Md.GetByName(id, "EURUSD"));

        await h.Mgr.SetSymbolSubscriptionAsync(id, "USDJPY", false);
        Assert.False(s.IsSubscribed("4"));
        // Unsubscribing sends 263=2.
        Assert.True(Sent(s, "263=2"));

        await h.Mgr.SetSymbolSubscriptionAsync(id, "XAUUSD", true);
        await s.StopAsync();
        s.Start();
        // After the reconnect only XAUUSD (ID 5) is subscribed again; USDJPY, switched off, stays
        // off.
        await Until(() => s.CatalogSynced && s.IsSubscribed("5"));
        Assert.Equal(1, s.SubscribedCount);
    }

    [Fact]
    public async Task Quotes_view_orders_rows_by_activity_and_filters_them()
    {
        await using var h = new UiHarness();
        // The account is saved but never started, so only the ticks fed below reach the store.
        var id = (await h.Core.Mgr.SaveAccountAsync(h.Core.Local())).Account.Id;
        SymbolInfo eur = new("1", "EURUSD", 5), jpy = new("4", "USDJPY", 3), gbp = new("2", "GBPUSD", 5);
        h.Core.Md.OnTick(id, eur, 1.1, 1.1002);
        for (var i = 0; i < 5; i++) h.Core.Md.OnTick(id, jpy, 151 + i * 0.01, 151.02 + i * 0.01);
        for (var i = 0; i < 3; i++) h.Core.Md.OnTick(id, gbp, 1.26, 1.2602);
        var view = h.Ctx.Render<QuotesView>(p => p.Add(v => v.AccountId, id));
        // Rows sort by tick count: USDJPY 5, GBPUSD 3, EURUSD 1.
        view.WaitForAssertion(() => Assert.Equal(["USDJPY", "GBPUSD", "EURUSD"], view.FindAll(".tk-r .c-sym").Select(c => c.TextContent.Trim())));
        await view.InvokeAsync(() => view.Find(".tk-search input").Input("usd"));
        // "usd" matches all three regardless of case and keeps that order; "jp" leaves only
        // USDJPY.
        view.WaitForAssertion(() => Assert.Equal(["USDJPY", "GBPUSD", "EURUSD"], view.FindAll(".tk-r .c-sym").Select(c => c.TextContent.Trim())));
        await view.InvokeAsync(() => view.Find(".tk-search input").Input("jp"));
        view.WaitForAssertion(() => Assert.Equal(["USDJPY"], view.FindAll(".tk-r .c-sym").Select(c => c.TextContent.Trim())));
    }

    [Fact]
    public async Task Quotes_view_of_a_watchlist_marks_only_the_clicked_row_of_a_symbol_on_two_accounts()
    {
        await using var h = new UiHarness(ports: 2);
        var (one, two) = await h.Core.ConnectTwoAsync();
        var wl = h.Core.Db.SaveWatchlist(new Watchlist { Name = "both", AccountId = one.Account.Id });
        // The same symbol is added once per account, so two EURUSD rows render.
        foreach (var s in new[] { one, two }) h.Core.Db.SetWatchlistSymbol(wl, s.Account.Id, "EURUSD", true);
        await Until(() => new[] { one, two }.All(s => h.Core.Md.GetByName(s.Account.Id, "EURUSD") is { Bid: > 0 }));
        var view = h.Ctx.Render<QuotesView>(p => p.Add(v => v.WatchlistId, wl));
        view.WaitForAssertion(() => Assert.Equal(2, view.FindAll(".tk-r").Count));
        await view.InvokeAsync(() => view.FindAll(".tk-r")[1].Click());
        // The two rows differ only by account, yet clicking the second selects just that one.
        view.WaitForAssertion(() => Assert.Single(view.FindAll(".tk-r.sel")));
    }

    [Fact]
    public void Consolidated_book_takes_the_best_prices_from_live_quotes_only()
    {
        using var md = new MarketDataStore();
        var eur = new SymbolInfo("1", "EURUSD", 5);
        md.OnTick(1, eur, 1.1003, 1.1005);
        md.OnTick(2, eur, 1.1000, 1.1004);
        md.OnTick(3, eur, 1.1001, 1.1006);
        // Account 1 holds the highest bid, 1.1003, but its last tick is moved 5 s back, so it
        // counts as stale.
        md.Get(1, "1")!.LastUtc = DateTime.UtcNow.AddSeconds(-5);
        var book = new ConsolidatedBookService(md, () => [new(1, "A", true), new(2, "B", true), new(3, "C", true)]);
        var row = book.Compute().Rows.Single();
        // Among live venues the best bid is max(1.1000, 1.1001) = 1.1001 from account 3, and the
        // best ask is min(1.1004, 1.1006) = 1.1004 from account 2. Had account 1 counted, the bid
        // would be 1.1003.
        Assert.Equal((1.1001, 3L, 1.1004, 2L), (row.BestBid, row.BestBidAcct, row.BestAsk, row.BestAskAcct));
        // The stale venue stays listed with a flag rather than being dropped.
        Assert.True(row.Venues[0].Stale);
    }

    /// <summary>A one-connection acceptor that logs on, lists EURUSD, then sends the given messages.</summary>
    static async Task ServeAsync(TcpListener l, params (string Type, (int, string)[] Body)[] messages)
    {
        // Serves a single connection. FixCodec.Framer splits the byte stream into messages, and
        // seq numbers every reply from 1.
        using var c = await l.AcceptTcpClientAsync();
        var st = c.GetStream();
        var framer = new FixCodec.Framer();
        var buf = new byte[8192];
        var seq = 0;
        async Task Send(string t, (int, string)[] body) => await st.WriteAsync(FixCodec.Encode(t, "GW", "C", ++seq, body));
        while (true)
        {
            var n = await st.ReadAsync(buf);
            // A zero-byte read means the client closed, so the acceptor ends.
            if (n == 0) return;
            foreach (var m in framer.Push(buf.AsSpan(0, n)))
            {
                // Logon (A) is answered with 98=0 and a 30 s heartbeat interval, and the security
                // list request (x) with a one-symbol list. Only a request for 5 depth levels
                // (264=5) releases the scripted messages.
                if (m.MsgType == "A") await Send("A", [(98, "0"), (108, "30")]);
                if (m.MsgType == "x") await Send("y", [(320, "1"), (146, "1"), (55, "1"), (1007, "EURUSD"), (1008, "5")]);
                if (m.MsgType == "V" && m.First(264) == "5")
                    foreach (var (t, b) in messages) await Send(t, b);
            }
        }
    }

    [Fact]
    public async Task Depth_books_aggregate_snapshot_levels_by_price_and_apply_incremental_updates()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The snapshot (W) holds bids of 2 and 3 at 1.1000, 1 at 1.0999, and an ask of 4 at
        // 1.1002. The incremental (X) adds bid 1.1001×6, adds asks 1.1003×2 and 1.1004×7, and
        // deletes 1.1003 (279=2).
        _ = ServeAsync(l,
            ("W", [(55, "1"), (269, "0"), (270, "1.1000"), (271, "2"), (269, "0"), (270, "1.1000"), (271, "3"), (269, "0"), (270, "1.0999"), (271, "1"),
                   (269, "1"), (270, "1.1002"), (271, "4")]),
            ("X", [(279, "0"), (269, "0"), (55, "1"), (270, "1.1001"), (271, "6"), (279, "0"), (269, "1"), (270, "1.1003"), (271, "2"),
                   (279, "2"), (269, "1"), (270, "1.1003"), (271, "0"), (279, "0"), (269, "1"), (270, "1.1004"), (271, "7")]));
        await using var h = new Harness();
        var acc = h.Local();
        (acc.Port, acc.SubscribeMode, acc.SupportsDepth, acc.DepthLevels) = (((IPEndPoint)l.LocalEndpoint).Port, SubscribeMode.None, true, 5);
        var s = await h.ConnectAsync(acc);
        await h.Mgr.SubscribeDepthAsync(s.Account.Id, "EURUSD");
        // Waiting until the asks are exactly 1.1004 means the whole incremental, delete included,
        // has been applied.
        await Until(() => h.Md.GetBook(s.Account.Id, "1")?.Asks.Length == 1 && h.Md.GetBook(s.Account.Id, "1")!.Asks[0].Price == 1.1004);
        var book = h.Md.GetBook(s.Account.Id, "1")!;
        Assert.Equal([(1.1001, 6.0)], book.Bids.Select(b => (b.Price, b.Size)));
        // The plain quote for the symbol ends at the book's top: bid 1.1001, ask 1.1004.
        await Until(() => h.Md.GetByName(s.Account.Id, "EURUSD") is { Bid: 1.1001, Ask: 1.1004 });
        l.Stop();
    }

    [Fact]
    public async Task Watchlists_are_created_filled_and_deleted_from_the_panel_with_lots_kept_per_row()
    {
        await using var h = new UiHarness();
        var s = await h.Core.ConnectAsync(h.Core.Local());
        var panel = h.Ctx.Render<WatchlistPanel>();
        await Click(panel, "button[title='New watchlist']");
        await panel.InvokeAsync(() => panel.Find(".popover input").Input("Majors"));
        await Click(panel, ".popover .btn.primary");
        var wl = h.Core.Db.GetWatchlists().Single();
        // The new watchlist is tied to the one connected account.
        Assert.Equal(("Majors", s.Account.Id), (wl.Name, wl.AccountId));

        await Click(panel, "button[title='Add symbols']");
        await Change(panel, ".modal input[type=checkbox]", true, x => x.ParentElement!.TextContent.Contains("EURUSD"));
        await Click(panel, ".modal-foot .btn.primary");
        panel.WaitForAssertion(() => Assert.Single(h.Core.Db.GetWatchlists().Single().Symbols));

        await Click(panel, ".mdp-r");
        await Change(panel, ".qt-lot", "0.4");
        // The lot typed on the selected row is stored on that watchlist symbol.
        Assert.Equal(0.4, h.Core.Db.GetWatchlists().Single().Symbols.Single().QtLots);

        h.Get<AppState>().OpenTab($"wl:{wl.Id}", "star", "Majors");
        await Click(panel, "button[title='Delete watchlist']");
        Assert.Empty(h.Core.Db.GetWatchlists());
        // Deleting the watchlist also closes its open tab.
        Assert.DoesNotContain(h.Get<AppState>().Tabs, t => t.Key == $"wl:{wl.Id}");
    }

    [Fact]
    public async Task Bars_fold_ticks_into_one_second_and_one_hour_buckets()
    {
        using var md = new MarketDataStore();
        using var bars = new BarStore(md);
        var sym = new SymbolInfo("1", "EURUSD", 5);
        md.OnTick(7, sym, 1.1000, 1.1002);
        md.OnTick(7, sym, 1.1010, 1.1012);
        // Sleeping just over a second puts the third tick in a new one-second bucket.
        await Task.Delay(1100);
        md.OnTick(7, sym, 1.0990, 1.0992);
        var s1 = bars.Snapshot(7, "1", BarTimeframe.S1);
        Assert.Equal(2, s1.Count);
        // Bars use the mid. The first two ticks give 1.1001 and 1.1011, so the first S1 bar opens
        // at 1.1001 and closes at its high, 1.1011; the third tick's mid, 1.0991, starts the
        // second bar.
        Assert.Equal((1.1001, 1.1011, 1.1011), (s1[0].O, s1[0].H, s1[0].C));
        var h1 = bars.Snapshot(7, "1", BarTimeframe.H1);
        var bar = Assert.Single(h1);
        // All three ticks fall in one hour bar: open 1.1001, high 1.1011, low and close 1.0991,
        // opening on the hour.
        Assert.Equal((1.1001, 1.1011, 1.0991, 1.0991), (bar.O, bar.H, bar.L, bar.C));
        Assert.Equal(0, bar.OpenTime.Minute);
    }

    [Fact]
    public void Tape_keeps_only_the_focused_symbol_newest_first_with_direction_and_range()
    {
        using var md = new MarketDataStore();
        using var tape = new TapeStore(md);
        SymbolInfo eur = new("1", "EURUSD", 5), jpy = new("4", "USDJPY", 3);
        // Only EURUSD (ID 1, 5 digits) on account 7 is recorded; the USDJPY tick is skipped.
        tape.Focus(7, "1", 5, "EURUSD");
        md.OnTick(7, eur, 1.1000, 1.1002);
        md.OnTick(7, jpy, 151.0, 151.02);
        md.OnTick(7, eur, 1.1004, 1.1006);
        md.OnTick(7, eur, 1.0996, 1.0998);
        var snap = tape.Snapshot(10);
        // Newest first, the mids are 1.0997 (down, -1), 1.1005 (up, 1) and 1.1001 (0, with no
        // earlier print).
        Assert.Equal([-1, 1, 0], snap.Prints.Select(p => p.Dir));
        // The session high and low are taken over the mids: 1.1005 and 1.0997.
        Assert.Equal((1.1005, 1.0997), (snap.SessionHi, snap.SessionLo));
        tape.Focus(7, "4", 3, "USDJPY");
        // Refocusing clears the prints; the earlier USDJPY tick was never kept.
        Assert.Empty(tape.Snapshot(10).Prints);
    }
}
