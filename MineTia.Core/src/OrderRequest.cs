/*
 * Describes an order to submit; omitted arguments give a GTC market order with zero price, stop
 * and quantity limits.
 */
namespace MineTia.Core;

public readonly record struct OrderRequest(
    string Symbol,
    string Side,
    double Qty,
    string Type = "Market", double Price = 0,
    string Tif = "GTC",
    double StopPx = 0,
    DateTime? ExpireTimeUtc = null,
    double MinQty = 0,
    double DisplayQty = 0,
    string ExecInst = "",
    string Text = "",
    string? PositionId = null);
