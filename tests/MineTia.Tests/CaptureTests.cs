/*
 * Writes trades and quotes through a live harness session into a DuckDbSink and reads them back
 * through its query methods, then round-trips analysis watchlists through ConfigDb. The capture
 * test places a market buy and a resting limit sell, cancels the limit, and waits until every read
 * it checks shows data before asserting anything. The watchlist test saves, edits, saves again and
 * reloads through a new ConfigDb on the same file, so it checks what was stored rather than the
 * object in memory.
 */
using MineTia.Core;
using MineTia.Core.Services;
using static MineTia.Tests.Harness;

namespace MineTia.Tests;

/// <summary>Job 44's readers: the DuckDB capture read back for charts, replay and the table
/// browser, and the analysis watchlists in ConfigDb.</summary>
public class CaptureTests
{
    [Fact]
    public async Task Readers_return_the_captured_ticks_bars_replay_events_and_filtered_pages()
    {
        await using var h = new Harness();
        // The sink takes the harness's market-data and order stores plus a file in the harness
        // directory, and is disposed at the end of the test.
        using var duck = new DuckDbSink(h.Md, h.Orders, h.Dir.File("capture.duckdb"));
        var s = await h.ConnectAsync(h.Local());
        var id = s.Account.Id;
        // The 0.1 lot market buy fills; the limit sell at 2.0 sits far above EURUSD, so it rests
        // until cancelled.
        var fill = await h.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 0.1);
        var rest = await h.Mgr.PlaceOrderAsync(id, "EURUSD", "Sell", 0.2, "Limit", 2.0);
        await Until(() => fill!.Status == OrderStatus.Filled && rest!.Ticket.Length > 0);
        await s.CancelOrderAsync(rest!.ClOrdId, rest.Ticket);
        await Until(() => rest.Status == OrderStatus.Canceled);
        // These are the same reads asserted below, polled together so none of the later checks
        // runs before the capture holds the data.
        await Until(() => duck.ReplayEvents(id, "EURUSD", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, 100).Count == 2
                          && duck.ReadTicks(id, "EURUSD", DateTime.UtcNow.AddSeconds(1), 100).Count >= 3
                          && duck.Page("main", "ticks", 5, 0, [new("symbol", "=", "USDJPY")], true).Total >= 5
                          && duck.ColumnStats("main", "ticks", "symbol", [new("bid", ">", "100")]).Distinct == 4);

        // The bound is one second ahead of now, so every tick captured so far falls inside it; 100
        // caps the count.
        var ticks = duck.ReadTicks(id, "EURUSD", DateTime.UtcNow.AddSeconds(1), 100);
        Assert.True(ticks.SequenceEqual(ticks.OrderBy(t => t.Ts)));
        Assert.All(ticks, t => Assert.True(t.Bid < t.Ask));
        Assert.Equal(2, duck.ReadTicks(id, "EURUSD", DateTime.UtcNow.AddSeconds(1), 2).Count);

        var bars = duck.ReadBars(id, "EURUSD", "1m", DateTime.UtcNow.AddMinutes(1), 10);
        Assert.NotEmpty(bars);
        // Bar volume counts ticks: the sum over the 1m bars equals the day's tick count that
        // ReadSessionsForSymbol reports.
        Assert.Equal(duck.ReadSessionsForSymbol(id, "EURUSD").Sum(d => d.Ticks), bars.Sum(b => b.Volume));
        Assert.All(bars, b => Assert.True(b.Low <= b.Open && b.Open <= b.High && b.Low <= b.Close && b.Close <= b.High));
        Assert.Equal(0, bars[0].Ts.Second);
        // An unsupported timeframe such as 7m gives an empty list rather than an exception.
        Assert.Empty(duck.ReadBars(id, "EURUSD", "7m", DateTime.UtcNow, 10));
        Assert.Equal(DateTime.UtcNow.Date, duck.ReadSessionsForSymbol(id, "EURUSD").Single().Day);

        var events = duck.ReplayEvents(id, "EURUSD", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, 100);
        // Quantities come back in units: 0.1 lot reads as 10000 and 0.2 lot as 20000; the cancel
        // keeps the limit price 2.0 and the fill its average price.
        Assert.Equal([(ReplayEventKind.Fill, "Buy", 10000.0), (ReplayEventKind.Cancel, "Sell", 20000.0)], events.Select(e => (e.Kind, e.Side, e.Qty)));
        Assert.Equal(2.0, events[1].Px);
        Assert.Equal(fill!.AvgPx, events[0].Px);

        var page = duck.Page("main", "ticks", 5, 0, [new("symbol", "=", "USDJPY")], true);
        Assert.True(page.Ok, page.Error);
        Assert.Equal(5, page.Rows.Count);
        var sym = Array.FindIndex(page.Columns, c => c.Name == "symbol");
        Assert.All(page.Rows, r => Assert.Equal("USDJPY", r[sym]));
        Assert.InRange(page.Total, 5, h.Md.GetByName(id, "USDJPY")!.Ticks);
        // The filter value is taken as a literal, so text written as a query fragment matches no
        // symbol and Total is 0.
        Assert.Equal(0, duck.Page("main", "ticks", 5, 0, [new("symbol", "=", "x' OR '1'='1")], true).Total);
        // An unknown column is reported through Ok being false instead of an exception.
        Assert.False(duck.Page("main", "ticks", 5, 0, [new("nope", "=", "1")], true).Ok);

        var stats = duck.ColumnStats("main", "ticks", "symbol", [new("bid", ">", "100")]);
        Assert.True(stats.Ok, stats.Error);
        Assert.Equal((4L, 0L), (stats.Distinct, stats.Nulls));

        // A failed scroll-back read (DuckDB refuses a negative LIMIT) throws, so the chart views
        // don't take it for "nothing older".
        using var chart = new TickChartService(duck, h.Md);
        // A negative count gives an empty list for the recent load but an exception for both older
        // loads.
        Assert.Empty(chart.LoadRecentTicks(id, "EURUSD", -1));
        Assert.ThrowsAny<Exception>(() => chart.LoadOlderTicks(id, "EURUSD", DateTime.UtcNow, -1));
        Assert.ThrowsAny<Exception>(() => chart.LoadOlderBars(id, "EURUSD", "1m", DateTime.UtcNow, -1));
    }

    [Fact]
    public void Analysis_watchlists_round_trip_with_their_series()
    {
        using var tmp = new TempDir();
        var db = new ConfigDb(tmp.File("c.db"));
        var wl = new AnalysisWatchlist { Name = "FX", Digits = 3, PriceMode = "mid" };
        // This series is removed before the second save, so only the one below must survive.
        wl.Series.Add(new AnalysisSeries { AccountId = 1, Symbol = "USDJPY", Color = "ask", ChartType = "line" });
        // Color and ChartType are left unset here and read back as bid and step, the stored
        // defaults.
        wl.Series.Add(new AnalysisSeries { AccountId = 2, Symbol = "EURUSD", SortOrder = 1 });
        db.SaveAnalysisWatchlist(wl);
        wl.Name = "Majors";
        wl.Series.RemoveAt(0);
        db.SaveAnalysisWatchlist(wl);

        // A fresh ConfigDb on the same file proves the rename and the removal reached disk.
        var back = new ConfigDb(tmp.File("c.db")).GetAnalysisWatchlists().Single();
        Assert.Equal(("Majors", 3, "mid"), (back.Name, back.Digits, back.PriceMode));
        Assert.Equal([(2L, "EURUSD", "bid", "step")], back.Series.Select(x => (x.AccountId, x.Symbol, x.Color, x.ChartType)));
        db.DeleteAnalysisWatchlist(back.Id);
        Assert.Empty(db.GetAnalysisWatchlists());
    }
}
