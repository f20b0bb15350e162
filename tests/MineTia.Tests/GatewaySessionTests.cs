using MineTia.Core;
using MineTia.Core.Fix;
using static MineTia.Tests.Harness;

namespace MineTia.Tests;

/// <summary>The core's session jobs over the stand-in gateway.</summary>
public class GatewaySessionTests
{
    [Fact]
    public async Task Local_preset_logs_on_and_streams_quotes()
    {
        await using var h = new Harness();
        var s = await h.ConnectAsync(h.Local());
        Assert.Equal("EURUSD", s.FindByName("EURUSD")!.Name);
        // Quotes stream in after logon, so the test polls until USDJPY has a bid.
        await Until(() => h.Md.GetByName(s.Account.Id, "USDJPY") is { Bid: > 0 });
        var q = h.Md.GetByName(s.Account.Id, "USDJPY")!;
        Assert.True(q.Bid < q.Ask);
        Assert.Equal(3, q.Digits);
    }

    [Fact]
    public async Task Reconnect_without_sequence_reset_carries_the_outbound_sequence_on()
    {
        await using var h = new Harness();
        var acc = h.Local();
        // With no reset on logon, the logon message carries 141=N and outbound numbering goes on
        // from where it stopped.
        acc.ResetSeqOnLogon = false;
        var s = await h.ConnectAsync(acc);
        await s.StopAsync();
        // SeqOut is read after the stop; being higher after the new logon shows numbering did not
        // start again.
        var sent = s.SeqOut;
        s.Start();
        await Until(() => s.State == FixSessionState.LoggedOn);
        Assert.True(s.SeqOut > sent);
        Assert.Contains(s.LogSnapshot(), e => e.Outbound && e.MsgType == "A" && e.Preview.Contains("141=N"));
    }

    [Fact]
    public async Task Orders_fill_rest_cancel_and_unknown_symbols_are_refused()
    {
        await using var h = new Harness();
        var s = await h.ConnectAsync(h.Local());
        var id = s.Account.Id;

        var buy = await h.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 0.1);
        Assert.NotNull(buy);
        await Until(() => buy!.Status == OrderStatus.Filled);
        Assert.Equal(0.1, buy!.FilledQty, 6);
        Assert.True(buy.AvgPx > 0);
        Assert.NotEmpty(buy.PositionId);

        // A buy limit at 0.5 sits far below the market, so it rests; a non-empty Ticket shows the
        // gateway accepted it.
        var limit = await h.Mgr.PlaceOrderAsync(id, "EURUSD", "Buy", 0.1, "Limit", 0.5);
        await Until(() => limit!.Ticket.Length > 0);
        Assert.Contains(limit, h.Orders.Working);
        await s.CancelOrderAsync(limit!.ClOrdId, limit.Ticket);
        await Until(() => limit.Status == OrderStatus.Canceled);

        // An unknown symbol gives null from PlaceOrderAsync, and the reason is left in
        // LastPlaceError.
        Assert.Null(await h.Mgr.PlaceOrderAsync(id, "NOPE", "Buy", 0.1));
        Assert.Equal("unknown symbol", h.Mgr.LastPlaceError);
    }

    [Fact]
    public async Task Dual_session_account_sends_orders_on_the_trade_leg()
    {
        // Two gateway ports: the trade leg connects to Port(1) while the quote session uses the
        // first.
        await using var h = new Harness(ports: 2);
        var acc = h.Local("Dual");
        (acc.SenderSubId, acc.TargetSubId) = ("QUOTE", "QUOTE");
        (acc.SeparateTradeSession, acc.TradePort, acc.TradeSenderSubId, acc.TradeTargetSubId) = (true, h.Port(1), "TRADE", "TRADE");
        var s = await h.ConnectAsync(acc);
        var trade = h.Mgr.TradeLeg(s.Account.Id)!;
        await Until(() => trade.State == FixSessionState.LoggedOn);

        var order = await h.Mgr.PlaceOrderAsync(s.Account.Id, "XAUUSD", "Sell", 0.5);
        await Until(() => order!.Status == OrderStatus.Filled);
        Assert.Equal(0.5, order!.FilledQty, 6);
        // The NewOrderSingle (D) must appear in the trade leg's outbound log and nowhere in the
        // quote session's.
        Assert.Contains(trade.LogSnapshot(), e => e.Outbound && e.MsgType == "D");
        Assert.DoesNotContain(s.LogSnapshot(), e => e.Outbound && e.MsgType == "D");
    }

    [Fact]
    public async Task Probe_succeeds_against_the_gateway_and_fails_on_a_closed_port()
    {
        await using var h = new Harness();
        // The info text serves as the assertion message, so a failed probe shows why it failed.
        var (ok, info) = await FixProbe.TestAsync(h.Local());
        Assert.True(ok, info);

        var closed = h.Local();
        // Disposing the gateway closes its port, so the same settings must now fail with a
        // non-empty reason.
        h.Gateway.Dispose();
        var (ok2, info2) = await FixProbe.TestAsync(closed);
        Assert.False(ok2);
        Assert.NotEmpty(info2);
    }
}
