/*
 * Declares the shared named value sets for FIX session state, subscription mode, order status,
 * activity kind, bracket state and leg, alert kind and condition, bar timeframe, bulk-action scope
 * and account mode.
 */
namespace MineTia.Core;

public enum FixSessionState
{
    Disconnected,
    Connecting,
    LogonSent,
    LoggedOn,
    Stopping
}

public enum SubscribeMode
{
    All,
    Manual,
    None
}

public enum OrderStatus
{
    New,
    PartiallyFilled,
    Filled,
    Rejected,
    Canceled
}

public enum ActivityKind
{
    MarketData,
    Depth,
    Session,
    Order
}

public enum BracketState
{
    Pending,
    Armed,
    Triggering,
    Closed,
    Canceled,
    Trailing,
    Failed
}

public enum BracketLeg
{
    None,
    Stop,
    TakeProfit
}

public enum AlertKind
{
    Price,
    Fill,
    Reject
}

public enum AlertCondition
{
    CrossesAbove,
    CrossesBelow
}

public enum BarTimeframe
{
    Tick,
    S5,
    M1,
    M5,
    M15,
    /// <summary>
    /// S1 comes after M15 here, so its underlying value is 5, and comparing these values as
    /// integers does not order them by duration.
    /// </summary>
    S1,
    H1
}

public enum BulkScope
{
    Symbol,
    Account,
    Global
}

public enum AccountMode
{
    Hedging,
    Netting
}
