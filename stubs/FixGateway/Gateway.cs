// Stand-in for the broker's FIX gateway: the sessions it serves and the orders, fills and positions it keeps.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using MineTia.Core.Fix;

namespace FixGateway;

/// <summary>An order the gateway holds: resting until filled, canceled or expired.</summary>
public sealed class GatewayOrder
{
    public required string OrderId, ClOrdId, Side, OrdType, Tif, PositionId;
    public required Instrument Instrument;
    public required GatewaySession Owner;
    public double Qty, Price, StopPx;
    public DateTime? ExpireUtc;
}

/// <summary>Listens on loopback ports, runs the market and matches resting orders on each move.</summary>
public sealed class Gateway : IDisposable
{
    public Market Market { get; } = new();
    readonly ConcurrentDictionary<GatewaySession, byte> _sessions = new();
    readonly List<GatewayOrder> _resting = [];
    readonly Dictionary<string, (string Side, double Qty)> _positions = [];
    readonly List<TcpListener> _listeners = [];
    readonly CancellationTokenSource _cts = new();
    readonly Timer _ticker;
    readonly Random _rng = new();
    long _ids;

    public Gateway(IEnumerable<int> ports, int tickMs = 500)
    {
        foreach (var port in ports)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            _listeners.Add(l);
            _ = AcceptAsync(l);
        }
        Market.Moved += OnMoved;
        _ticker = new Timer(_ => { lock (_rng) Market.Step(_rng); }, null, tickMs, tickMs);
    }

    /// <summary>The ports actually bound (port 0 asks the system for a free one).</summary>
    public IEnumerable<int> Ports => _listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port);

    public string NextId(string prefix) => $"{prefix}{Interlocked.Increment(ref _ids)}";

    async Task AcceptAsync(TcpListener l)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await l.AcceptTcpClientAsync(_cts.Token); } catch { return; }
            var s = new GatewaySession(this, c);
            _sessions[s] = 0;
            _ = s.RunAsync(_cts.Token).ContinueWith(_ => Drop(s));
        }
    }

    void Drop(GatewaySession s) => _sessions.TryRemove(s, out _);

    /// <summary>The session that gets an order's reports: its own, or after a reconnect another
    /// live order session of the same account.</summary>
    GatewaySession Route(GatewayOrder o) =>
        o.Owner.Open ? o.Owner
        : _sessions.Keys.FirstOrDefault(s => s.Open && s.Account == o.Owner.Account && s.TakesOrders) is { } live ? o.Owner = live
        : o.Owner;

    void OnMoved(IReadOnlyList<Instrument> moved)
    {
        foreach (var s in _sessions.Keys) _ = s.PublishAsync(moved);
        List<(GatewayOrder, double)> fills = [];
        List<GatewayOrder> expired = [];
        lock (_resting)
        {
            foreach (var o in _resting.ToArray())
            {
                if (o.ExpireUtc is { } exp && exp <= DateTime.UtcNow) { _resting.Remove(o); expired.Add(o); continue; }
                Trigger(o);
                if (Marketable(o) is double px) { _resting.Remove(o); fills.Add((o, px)); }
            }
        }
        foreach (var (o, px) in fills) _ = Fill(o, px);
        foreach (var o in expired) _ = Route(o).ReportAsync(o, "4", "4", 0, 0, "GTD expired");
    }

    /// <summary>A stop whose price is reached becomes a market order, a stop limit a limit order.</summary>
    static void Trigger(GatewayOrder o)
    {
        if (o.OrdType is "3" or "4" && (o.Side == "1" ? o.Instrument.Ask >= o.StopPx : o.Instrument.Bid <= o.StopPx))
            o.OrdType = o.OrdType == "3" ? "1" : "2";
    }

    /// <summary>The fill price when the order can trade now, else null. Stops wait for their trigger.</summary>
    static double? Marketable(GatewayOrder o)
    {
        var (bid, ask) = (o.Instrument.Bid, o.Instrument.Ask);
        return o.OrdType switch
        {
            "1" => o.Side == "1" ? ask : bid,
            "2" when o.Side == "1" && ask <= o.Price => ask,
            "2" when o.Side == "2" && bid >= o.Price => bid,
            _ => null,
        };
    }

    /// <summary>Takes a new order: rejects, fills, rests or cancels it, answering its owner.</summary>
    public async Task SubmitAsync(GatewayOrder o)
    {
        string? reason = o.Qty <= 0 ? "quantity must be above 0"
            : o.OrdType is "2" or "4" && o.Price <= 0 ? "limit price required"
            : o.OrdType is "3" or "4" && o.StopPx <= 0 ? "stop price required"
            : o.Tif == "6" && o.ExpireUtc is null ? "GTD requires ExpireTime (126)"
            : null;
        if (reason is null && o.PositionId.Length > 0)
        {
            lock (_positions)
                reason = !_positions.TryGetValue(o.PositionId, out var p) ? "unknown position " + o.PositionId
                       : p.Side == o.Side ? "a close must take the opposite side" : null;
        }
        if (reason is not null) { await o.Owner.ReportAsync(o, "8", "8", 0, 0, reason); return; }

        Trigger(o);
        if (Marketable(o) is double px) { await Fill(o, px); return; }
        if (o.Tif is "3" or "4") { await o.Owner.ReportAsync(o, "4", "4", 0, 0, "not marketable: " + (o.Tif == "3" ? "IOC" : "FOK")); return; }
        lock (_resting) _resting.Add(o);
        await o.Owner.ReportAsync(o, "0", "0", 0, 0, null);
    }

    async Task Fill(GatewayOrder o, double px)
    {
        lock (_positions)
        {
            if (o.PositionId.Length == 0)
            {
                o.PositionId = NextId("P");
                _positions[o.PositionId] = (o.Side, o.Qty);
            }
            else if (_positions.TryGetValue(o.PositionId, out var p))
            {
                if (p.Qty - o.Qty > 0) _positions[o.PositionId] = (p.Side, p.Qty - o.Qty);
                else _positions.Remove(o.PositionId);
            }
        }
        await Route(o).ReportAsync(o, "F", "2", o.Qty, px, null);
    }

    /// <summary>Cancels a resting order named by its ClOrdID; null when none is resting.</summary>
    public GatewayOrder? Cancel(GatewaySession owner, string origClOrdId)
    {
        lock (_resting)
        {
            var o = _resting.FirstOrDefault(x => x.Owner.Account == owner.Account && x.ClOrdId == origClOrdId);
            if (o is not null) _resting.Remove(o);
            return o;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _ticker.Dispose();
        foreach (var l in _listeners) l.Stop();
        foreach (var s in _sessions.Keys) s.Close();
    }
}
