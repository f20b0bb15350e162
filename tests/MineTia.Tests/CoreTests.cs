/*
 * Checks the FIX codec, OrderStore's handling of execution reports and ConfigDb's account storage
 * with no gateway or network. The codec test recomputes BodyLength and CheckSum from the encoded
 * bytes and feeds whole and split buffers to a Framer. The order test tracks records, feeds
 * hand-built execution reports through Exec, then checks status, fills, the journal on disk and
 * realized PnL. Each store gets its own TempDir file.
 */
using System.Text;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Tests;

/// <summary>The core's codec, order journal and config store, as Program.cs builds them.</summary>
public class CoreTests
{
    [Fact]
    public void Codec_writes_exact_length_and_checksum_and_frames_messages()
    {
        // A fixed timestamp keeps the encoding the same on every run; tags 55, 54 and 38 are
        // symbol, side and order quantity.
        var raw = FixCodec.Encode("D", "CLIENT", "GW", 7, [(55, "1"), (54, "1"), (38, "10000")],
            new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var text = Encoding.ASCII.GetString(raw);
        // The body starts right after the SOH that ends the 9= field, and BodyLength counts from
        // there up to where 10= begins.
        var bodyStart = text.IndexOf('\u0001', text.IndexOf("9=", StringComparison.Ordinal)) + 1;
        var trailer = text.LastIndexOf("10=", StringComparison.Ordinal);
        var len = int.Parse(text[(text.IndexOf("9=", StringComparison.Ordinal) + 2)..(bodyStart - 1)]);
        Assert.Equal(trailer - bodyStart, len);
        // CheckSum is the sum of every byte before 10= modulo 256, written as three digits; ^1
        // drops the closing SOH.
        Assert.Equal((raw[..trailer].Sum(b => b) % 256).ToString("D3"), text[(trailer + 3)..^1]);

        var m = FixCodec.Parse(raw);
        Assert.Equal(("D", 7, "CLIENT", "GW"), (m.MsgType, m.SeqNum, m.Sender, m.Target));
        Assert.Equal(new[] { 55, 54, 38 }, m.Fields.Where(f => f.Tag is 55 or 54 or 38).Select(f => f.Tag));
        Assert.Equal("10000", m.First(38));

        var second = FixCodec.Encode("0", "GW", "CLIENT", 8, []);
        var framer = new FixCodec.Framer();
        // The buffer holds two whole messages and the first 10 bytes of a third, so Push returns
        // two and keeps the partial tail.
        var buf = raw.Concat(second).Concat(raw[..10]).ToArray();
        Assert.Equal(new[] { "D", "0" }, framer.Push(buf).Select(x => x.MsgType));
        // The rest of raw completes that third message, which is raw again and so carries sequence
        // 7.
        var rest = framer.Push(raw[10..]).ToList();
        Assert.Single(rest);
        Assert.Equal(7, rest[0].SeqNum);
    }

    /// <summary>
    /// Wraps the fields in an execution report (type 8) from GW to CLIENT, encoded and parsed again
    /// so OrderStore sees exactly what the codec yields.
    /// </summary>
    static FixCodec.Message Exec(params (int, string)[] fields) =>
        FixCodec.Parse(FixCodec.Encode("8", "GW", "CLIENT", 2, fields));

    [Fact]
    public void Exec_reports_map_status_quantity_and_rejects()
    {
        using var tmp = new TempDir();
        // With every symbol at 3 digits, a CumQty of 2000 reads as a FilledQty of 2.0, so wire
        // quantities here are divided by 1000.
        var orders = new OrderStore(new ConfigDb(tmp.File("c.db"))) { DigitsResolver = (_, _) => 3 };
        orders.Track(new OrderRecord { ClOrdId = "a", AccountId = 1, WireId = "4", Qty = 2 });

        // 150 is ExecType and 39 OrdStatus; both 0 means the order is new and still working.
        orders.OnExecReport(1, Exec((11, "a"), (150, "0"), (39, "0")));
        var a = orders.All.Single(o => o.ClOrdId == "a");
        Assert.Equal(OrderStatus.New, a.Status);
        Assert.Contains(a, orders.Working);

        // ExecType F with OrdStatus 2 is a full fill; 14 is CumQty and 6 AvgPx.
        orders.OnExecReport(1, Exec((11, "a"), (150, "F"), (39, "2"), (14, "2000"), (6, "151.25")));
        Assert.Equal((OrderStatus.Filled, 2.0, 151.25), (a.Status, a.FilledQty, a.AvgPx));
        Assert.DoesNotContain(a, orders.Working);

        orders.Track(new OrderRecord { ClOrdId = "b", AccountId = 1, WireId = "4" });
        // 8 is rejected, and the text in 58 becomes RejectText.
        orders.OnExecReport(1, Exec((11, "b"), (150, "8"), (39, "8"), (58, "no money")));
        Assert.Equal((OrderStatus.Rejected, "no money"), orders.All.Single(o => o.ClOrdId == "b") is var b ? (b.Status, b.RejectText) : default);

        orders.Track(new OrderRecord { ClOrdId = "c", AccountId = 1, WireId = "4" });
        // The cancel report carries the cancel request's own ClOrdID, and 41 (OrigClOrdID) is what
        // ties it to order c.
        orders.OnExecReport(1, Exec((11, "cx-1"), (41, "c"), (150, "4"), (39, "4")));
        Assert.Equal(OrderStatus.Canceled, orders.All.Single(o => o.ClOrdId == "c").Status);

        // A fill for a ClOrdID nobody tracked still yields a record, already Filled.
        orders.OnExecReport(1, Exec((11, "early"), (150, "F"), (39, "2"), (14, "1000"), (6, "150.5")));
        Assert.Equal(OrderStatus.Filled, orders.All.Single(o => o.ClOrdId == "early").Status);
        // The order is tracked after its fill came in: the journal gets its fields, the fill stays.
        orders.Track(new OrderRecord { ClOrdId = "early", AccountId = 1, WireId = "4", Symbol = "USDJPY", Qty = 1 });
        // A new ConfigDb reads the journal from disk, so this checks what Track wrote for the
        // early order.
        var early = new ConfigDb(tmp.File("c.db")).LoadJournal(10).Single(o => o.ClOrdId == "early");
        Assert.Equal(("USDJPY", 1.0, OrderStatus.Filled, 1.0), (early.Symbol, early.Qty, early.Status, early.FilledQty));

        // A trade on part of the order stays partly filled, and its fill still counts once the rest
        // is cancelled: closing it realizes the gain.
        orders.Track(new OrderRecord { ClOrdId = "d", AccountId = 1, WireId = "4", Symbol = "EURJPY", Side = "Buy", Qty = 2 });
        // OrdStatus 1 with CumQty 1000 leaves 1 of the 2 lots filled.
        orders.OnExecReport(1, Exec((11, "d"), (150, "F"), (39, "1"), (14, "1000"), (6, "150")));
        var d = orders.All.Single(o => o.ClOrdId == "d");
        Assert.Equal(OrderStatus.PartiallyFilled, d.Status);
        orders.OnExecReport(1, Exec((11, "d"), (150, "4"), (39, "4")));
        Assert.Equal(OrderStatus.Canceled, d.Status);
        // The cancel ends the order but keeps its filled lot, so the net position is 1.
        Assert.Equal(1.0, orders.Positions().Single(p => p.Symbol == "EURJPY").NetQty);
        orders.Track(new OrderRecord { ClOrdId = "e", AccountId = 1, WireId = "4", Symbol = "EURJPY", Side = "Sell", Qty = 1 });
        orders.OnExecReport(1, Exec((11, "e"), (150, "F"), (39, "2"), (14, "1000"), (6, "151")));
        // Bought 1 lot at 150 and sold 1 at 151: 1000 units times a 1.0 price move gives 1000
        // realized.
        var pnl = new PnlService(orders, new MarketDataStore(), new ConfigDb(tmp.File("c.db")), digitsResolver: (_, _) => 3);
        Assert.Equal(1000.0, pnl.RealizedToday(1).Realized, 6);
    }

    [Fact]
    public void Config_db_round_trips_an_account_with_its_password()
    {
        using var tmp = new TempDir();
        // A second ConfigDb on the same file must give back the password as saved, along with the
        // other fields.
        var acc = new FixAccount { Name = "Local", Host = "127.0.0.1", Port = 5441, Username = "u1", Password = "s3cret", TargetCompId = "VIISYNC" };
        var id = new ConfigDb(tmp.File("c.db")).SaveAccount(acc);
        var back = new ConfigDb(tmp.File("c.db")).GetAccounts().Single();
        Assert.Equal((id, "Local", 5441, "u1", "s3cret", "VIISYNC"),
            (back.Id, back.Name, back.Port, back.Username, back.Password, back.TargetCompId));
    }
}
