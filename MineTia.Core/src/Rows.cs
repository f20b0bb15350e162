/*
 * Three immutable snapshot rows, for ticks, orders and executions. Each constructor copies its
 * arguments into readonly fields through tuple assignments, so a row cannot change after it is
 * built.
 */
namespace MineTia.Core;

public readonly struct TickRow
{
    public readonly DateTime TsUtc;
    public readonly long AccountId;
    public readonly string WireId;
    public readonly string Symbol;
    /// <summary>
    /// Mid is taken as passed; nothing here derives it from Bid and Ask.
    /// </summary>
    public readonly double Bid, Ask, Mid;
    /// <summary>
    /// Digits is stored beside the prices as given; nothing here rounds with it.
    /// </summary>
    public readonly int Digits;

    public TickRow(DateTime tsUtc, long accountId, string wireId, string symbol, double bid, double ask, double mid, int digits)
    {
        (TsUtc, AccountId, WireId, Symbol) = (tsUtc, accountId, wireId, symbol);
        (Bid, Ask, Mid, Digits) = (bid, ask, mid, digits);
    }
}

public readonly struct OrderRow
{
    public readonly DateTime TsUtc;
    public readonly string ClOrdId;
    public readonly long AccountId;
    /// <summary>
    /// Status is kept as text rather than as an OrderStatus value, so any string the caller passes
    /// is stored unchanged.
    /// </summary>
    public readonly string AccountName, Symbol, WireId, Side, Type, Tif, Status, Ticket, PositionId, RejectText;
    public readonly double QtyUnits, Price, FilledUnits, AvgPx;

    /// <summary>
    /// Most parameters are strings in a fixed order, so arguments passed in the wrong position
    /// still compile and land in the wrong fields.
    /// </summary>
    public OrderRow(DateTime tsUtc, string clOrdId, long accountId, string accountName, string symbol, string wireId,
        string side, string type, string tif, string status, string ticket, string positionId, string rejectText,
        double qtyUnits, double price, double filledUnits, double avgPx)
    {
        (TsUtc, ClOrdId, AccountId, AccountName, Symbol, WireId) = (tsUtc, clOrdId, accountId, accountName, symbol, wireId);
        (Side, Type, Tif, Status) = (side, type, tif, status);
        (Ticket, PositionId, RejectText) = (ticket, positionId, rejectText);
        (QtyUnits, Price, FilledUnits, AvgPx) = (qtyUnits, price, filledUnits, avgPx);
    }
}

public readonly struct ExecRow
{
    public readonly DateTime TsUtc;
    public readonly string ExecId, ClOrdId, Ticket;
    public readonly long AccountId;
    public readonly string Symbol, WireId, Side, ExecType, Status;
    /// <summary>
    /// These figures are stored as given; no check ties CumQtyUnits plus LeavesUnits to any order
    /// quantity.
    /// </summary>
    public readonly double LastQtyUnits, LastPx, CumQtyUnits, LeavesUnits, AvgPx;

    public ExecRow(DateTime tsUtc, string execId, string clOrdId, string ticket, long accountId, string symbol,
        string wireId, string side, string execType, string status, double lastQtyUnits, double lastPx,
        double cumQtyUnits, double leavesUnits, double avgPx)
    {
        (TsUtc, ExecId, ClOrdId, Ticket, AccountId) = (tsUtc, execId, clOrdId, ticket, accountId);
        (Symbol, WireId, Side, ExecType, Status) = (symbol, wireId, side, execType, status);
        (LastQtyUnits, LastPx, CumQtyUnits, LeavesUnits, AvgPx) = (lastQtyUnits, lastPx, cumQtyUnits, leavesUnits, avgPx);
    }
}
