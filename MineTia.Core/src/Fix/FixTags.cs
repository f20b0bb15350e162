namespace MineTia.Core.Fix;

/// <summary>
/// FIX 4.4 tag numbers the client reads and writes. Constants, so they can serve as
/// <c>case</c> labels; <see cref="FixCodec.Tag"/> is the same table under the codec's name.
/// </summary>
public abstract class FixTags
{
    public const int AvgPx = 6;
    public const int ClOrdID = 11;
    public const int CumQty = 14;
    public const int ExecID = 17;
    public const int ExecInst = 18;
    public const int LastPx = 31;
    public const int LastQty = 32;
    public const int OrderID = 37;
    public const int OrderQty = 38;
    public const int OrdType = 40;
    public const int OrigClOrdID = 41;
    public const int Price = 44;
    public const int Side = 54;
    public const int Symbol = 55;
    public const int Text = 58;
    public const int TimeInForce = 59;
    public const int TransactTime = 60;
    public const int StopPx = 99;
    public const int MinQty = 110;
    public const int MaxFloor = 111;
    public const int ExpireTime = 126;
    public const int NoRelatedSym = 146;
    public const int MDReqID = 262;
    public const int SubscriptionRequestType = 263;
    public const int MarketDepth = 264;
    public const int MDUpdateType = 265;
    public const int MDEntryType = 269;
    public const int MDEntryPx = 270;
    public const int MDEntrySize = 271;
    public const int MDUpdateAction = 279;
    public const int PosMaintRptID = 721;
}
