namespace MineTia.Core;

/// <summary>
/// One order.
/// </summary>
public sealed class OrderRecord
{
    public string ClOrdId = string.Empty, AccountName = string.Empty, WireId = string.Empty, Symbol = string.Empty;
    public long AccountId;
    public string Side = "Buy", Type = "Market", Tif = "GTC";
    public double Qty, Price;
    public OrderStatus Status;
    public string Ticket = string.Empty, PositionId = string.Empty;
    public double FilledQty, AvgPx;
    public DateTime CreatedUtc, UpdatedUtc;
    public string RejectText = string.Empty;
    public double StopPx;
    public DateTime? ExpireTimeUtc;
    public double MinQty, DisplayQty;
    public string ExecInst = string.Empty, Text = string.Empty;
    /// <summary>Mid price of the symbol when the order was sent; 0 when no quote was cached.</summary>
    public double ArrivalMark;
    /// <summary>
    /// A sent or acknowledged order is stored as New, and only New counts as working. Every other
    /// status reads as not working.
    /// </summary>
    public bool Working => Status is OrderStatus.New;
}
