// Stand-in for the broker's FIX gateway: one client connection, a FIX 4.4 session from its logon on.
using System.Globalization;
using System.Net.Sockets;
using MineTia.Core.Fix;

namespace FixGateway;

/// <summary>One FIX session. A session logged on with TargetSubID QUOTE serves market data only;
/// TRADE, or no sub ids, takes orders.</summary>
public sealed class GatewaySession(Gateway gw, TcpClient client)
{
    readonly NetworkStream _stream = client.GetStream();
    readonly SemaphoreSlim _write = new(1, 1);
    readonly HashSet<string> _top = [];
    readonly Dictionary<string, int> _depth = [];
    string _sender = "GATEWAY", _target = "CLIENT", _senderSub = "", _targetSub = "";
    int _seq;
    bool _loggedOn;

    /// <summary>The client's SenderCompID: sessions of one account share it.</summary>
    public string Account => _target;
    public bool Open { get; private set; } = true;
    public bool TakesOrders => !string.Equals(_senderSub, "QUOTE", StringComparison.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        using var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var framer = new FixCodec.Framer();
        var buf = new byte[16 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await _stream.ReadAsync(buf, ct);
                if (n == 0) break;
                foreach (var m in framer.Push(buf.AsSpan(0, n)))
                    if (!await HandleAsync(m, hbCts)) return;
            }
        }
        catch { }
        finally { hbCts.Cancel(); Close(); }
    }

    public void Close()
    {
        Open = false;
        try { client.Close(); } catch { }
    }

    async Task<bool> HandleAsync(FixCodec.Message m, CancellationTokenSource hbCts)
    {
        if (!_loggedOn && m.MsgType != FixCodec.Logon) return m.MsgType != FixCodec.Logout;
        switch (m.MsgType)
        {
            case FixCodec.Logon:
                // Answer with the comp ids (and sub ids) swapped; our sequence starts at 1 on every logon.
                (_sender, _target) = (m.Target, m.Sender);
                (_senderSub, _targetSub) = (m.First(57) ?? "", m.First(50) ?? "");
                _seq = 0;
                _loggedOn = true;
                var hb = Math.Max(1, m.Int(108, 30));
                await SendAsync(FixCodec.Logon, [(98, "0"), (108, hb.ToString(CultureInfo.InvariantCulture)), (141, "Y")]);
                _ = HeartbeatAsync(hb, hbCts.Token);
                return true;
            case FixCodec.Logout:
                await SendAsync(FixCodec.Logout, [(58, "logout acknowledged")]);
                return false;
            case FixCodec.TestRequest:
                await SendAsync(FixCodec.Heartbeat, [(112, m.First(112) ?? "")]);
                return true;
            case FixCodec.SecurityListRequest:
                await SendSecurityListAsync(m);
                return true;
            case FixCodec.MarketDataRequest:
                await MarketDataRequestAsync(m);
                return true;
            case FixCodec.NewOrderSingle or FixCodec.OrderCancelRequest when !TakesOrders:
                await SendAsync(FixCodec.BusinessReject, [(45, m.SeqNum.ToString(CultureInfo.InvariantCulture)), (372, m.MsgType), (380, "3"),
                    (58, "orders are not accepted on a QUOTE session")]);
                return true;
            case FixCodec.NewOrderSingle:
                await NewOrderAsync(m);
                return true;
            case FixCodec.OrderCancelRequest:
                await CancelAsync(m);
                return true;
            default:
                return true;
        }
    }

    async Task HeartbeatAsync(int seconds, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
                await SendAsync(FixCodec.Heartbeat, []);
            }
        }
        catch { }
    }

    Task SendSecurityListAsync(FixCodec.Message m)
    {
        var body = new List<(int, string)>
        {
            (320, m.First(320) ?? ""), (322, gw.NextId("SL")), (560, "0"),
            (146, gw.Market.Instruments.Count.ToString(CultureInfo.InvariantCulture)),
        };
        foreach (var i in gw.Market.Instruments)
            body.AddRange([(55, i.WireId), (1007, i.Name), (1008, i.Digits.ToString(CultureInfo.InvariantCulture))]);
        return SendAsync(FixCodec.SecurityList, body);
    }

    async Task MarketDataRequestAsync(FixCodec.Message m)
    {
        var subscribe = m.First(263) == "1";
        var levels = m.First(264) is { } d ? int.Parse(d, CultureInfo.InvariantCulture) : -1;
        var ids = m.Fields.Where(f => f.Tag == 55).Select(f => f.Value).ToList();
        var unknown = ids.FirstOrDefault(id => gw.Market.Find(id) is null);
        if (unknown is not null)
        {
            await SendAsync(FixCodec.MdReject, [(262, m.First(262) ?? ""), (281, "0"), (58, "unknown symbol " + unknown)]);
            return;
        }
        lock (_top)
        {
            foreach (var id in ids)
            {
                // 264 above 1 asks for depth; an unsubscribe that names 264 ends the depth stream only.
                if (subscribe && levels > 1) _depth[id] = levels;
                else if (subscribe) _top.Add(id);
                else if (levels >= 0) _depth.Remove(id);
                else _top.Remove(id);
            }
        }
        if (subscribe) await PublishAsync(ids.Select(id => gw.Market.Find(id)!).ToList());
    }

    /// <summary>Sends a snapshot (W) for each subscribed instrument: both sides, as many levels as asked.</summary>
    public async Task PublishAsync(IReadOnlyList<Instrument> moved)
    {
        if (!_loggedOn || !Open) return;
        foreach (var i in moved)
        {
            int levels;
            lock (_top) levels = _depth.TryGetValue(i.WireId, out var n) ? n : _top.Contains(i.WireId) ? 1 : 0;
            if (levels == 0) continue;
            // Every snapshot here carries the fixed MDReqID "md". In FIX 4.4, a snapshot that
            // answers a MarketDataRequest carries that request's own MDReqID (262).
            var body = new List<(int, string)> { (262, "md"), (55, i.WireId), (268, (2 * levels).ToString(CultureInfo.InvariantCulture)) };
            for (var side = 0; side < 2; side++)
                for (var k = 0; k < levels; k++)
                {
                    var px = side == 0 ? i.Bid - k * i.Point : i.Ask + k * i.Point;
                    var size = 100000 * (1 + Random.Shared.Next(1, 10) * (k + 1));
                    body.AddRange([(269, side.ToString(CultureInfo.InvariantCulture)), (270, i.Px(px)), (271, size.ToString(CultureInfo.InvariantCulture))]);
                }
            try { await SendAsync(FixCodec.MdSnapshot, body); } catch { }
        }
    }

    Task NewOrderAsync(FixCodec.Message m)
    {
        var inst = gw.Market.Find(m.First(55) ?? "");
        var order = new GatewayOrder
        {
            OrderId = gw.NextId("O"), ClOrdId = m.First(11) ?? "", Side = m.First(54) ?? "1",
            OrdType = m.First(40) ?? "1", Tif = m.First(59) ?? "1", PositionId = m.First(721) ?? "",
            Instrument = inst ?? new Instrument(m.First(55) ?? "", "", 0, 0, 0), Owner = this,
            Qty = m.Double(38), Price = m.Double(44), StopPx = m.Double(99),
            ExpireUtc = DateTime.TryParseExact(m.First(126), "yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp) ? exp : null,
        };
        if (inst is null) return ReportAsync(order, "8", "8", 0, 0, "unknown symbol " + order.Instrument.WireId);
        return gw.SubmitAsync(order);
    }

    Task CancelAsync(FixCodec.Message m)
    {
        var clOrdId = m.First(11) ?? "";
        var orig = m.First(41) ?? "";
        if (gw.Cancel(this, orig) is { } o)
            return SendAsync(FixCodec.ExecutionReport, [(37, o.OrderId), (11, clOrdId), (41, orig), (17, gw.NextId("E")),
                (150, "4"), (39, "4"), (55, o.Instrument.WireId), (54, o.Side), (38, FixCodec.Qty(o.Qty)),
                (14, "0"), (151, "0"), (60, FixCodec.FixTimeUtc(DateTime.UtcNow))]);
        return SendAsync(FixCodec.OrderCancelReject, [(37, m.First(37) ?? "NONE"), (11, clOrdId), (41, orig), (39, "8"),
            (434, "1"), (58, "unknown order or already finished: " + orig)]);
    }

    /// <summary>An ExecutionReport for an order: 150/39, the fill (32/31, 14/6) and the position id.</summary>
    public Task ReportAsync(GatewayOrder o, string execType, string ordStatus, double lastQty, double lastPx, string? text)
    {
        var body = new List<(int, string)>
        {
            (37, o.OrderId), (11, o.ClOrdId), (17, gw.NextId("E")), (150, execType), (39, ordStatus),
            (55, o.Instrument.WireId), (54, o.Side), (38, FixCodec.Qty(o.Qty)), (40, o.OrdType),
        };
        if (o.Price > 0) body.Add((44, FixCodec.Px(o.Price)));
        if (lastQty > 0)
            body.AddRange([(32, FixCodec.Qty(lastQty)), (31, FixCodec.Px(lastPx)), (14, FixCodec.Qty(lastQty)),
                (151, "0"), (6, FixCodec.Px(lastPx))]);
        else
            body.AddRange([(14, "0"), (151, execType is "0" ? FixCodec.Qty(o.Qty) : "0")]);
        if (o.PositionId.Length > 0) body.Add((721, o.PositionId));
        body.Add((60, FixCodec.FixTimeUtc(DateTime.UtcNow)));
        if (text is not null) body.Add((58, text));
        return SendAsync(FixCodec.ExecutionReport, body);
    }

    async Task SendAsync(string msgType, IReadOnlyList<(int, string)> body)
    {
        await _write.WaitAsync();
        try
        {
            if (!Open) return;
            var raw = FixCodec.Encode(msgType, _sender, _target, ++_seq, body, senderSubId: _senderSub, targetSubId: _targetSub);
            await _stream.WriteAsync(raw);
        }
        catch { Close(); }
        finally { _write.Release(); }
    }
}
