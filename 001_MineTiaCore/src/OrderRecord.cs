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
    /// <summary>
    /// Only PendingNew and Accepted count as working. Every other status, including any added
    /// later, reads as not working.
    /// </summary>
    public bool Working => Status is OrderStatus.PendingNew or OrderStatus.Accepted;
}
