namespace MineTia.Core;

/// <summary>
/// Per-MsgType column sets for the app log's FIX tabs (New Order - D, Execution Report - 8, Market
/// Data Request - V, Market Data - W, Order Cancel Request - F, TestRequest/heartbeat - 0, Logon - A).
/// A registry, not hard-coded columns: the tag list lives here as data.
/// </summary>
public readonly record struct FixTagColumn(int Tag, string Name, bool Numeric = false);

public static class FixTagSchema
{
    public const string AllKey = "*";

    /// <summary>
    /// Every key here has an entry in _cols, so For never returns an empty set for a tab.
    /// </summary>
    public static readonly IReadOnlyList<string> TabOrder = new[] { "D", "8", "V", "W", "F", "0", "A" };

    private static readonly Dictionary<string, FixTagColumn[]> _cols = new()
    {
        ["D"] = new FixTagColumn[] // New Order - Single
        {
            new(11, "ClOrdID"), new(55, "Symbol"), new(54, "Side"), new(38, "OrderQty", true),
            new(40, "OrdType"), new(44, "Price", true), new(59, "TimeInForce"),
        },
        ["8"] = new FixTagColumn[] // Execution Report
        {
            new(37, "OrderID"), new(17, "ExecID"), new(150, "ExecType"), new(39, "OrdStatus"),
            new(55, "Symbol"), new(54, "Side"), new(32, "LastQty", true), new(31, "LastPx", true),
            new(151, "LeavesQty", true), new(14, "CumQty", true),
        },
        ["V"] = new FixTagColumn[] // Market Data Request
        {
            new(262, "MDReqID"), new(263, "SubReqType"), new(264, "MarketDepth"),
            new(265, "UpdateType"), new(146, "NoRelatedSym", true), new(55, "Symbol"),
            new(267, "NoMDEntryTypes", true),
        },
        ["W"] = new FixTagColumn[]
        {
            new(55, "Symbol"), new(268, "NoMDEntries", true), new(269, "MDEntryType"),
            new(270, "MDEntryPx", true), new(271, "MDEntrySize", true),
        },
        ["F"] = new FixTagColumn[] // Order Cancel Request
        {
            new(41, "OrigClOrdID"), new(11, "ClOrdID"), new(55, "Symbol"), new(54, "Side"),
            new(38, "OrderQty", true),
        },
        ["0"] = new FixTagColumn[] { new(112, "TestReqID") },
        ["A"] = new FixTagColumn[] // Logon
        {
            new(98, "EncryptMethod"), new(108, "HeartBtInt", true), new(141, "ResetSeqNumFlag"),
            new(553, "Username"),
        },
    };

    /// <summary>
    /// An unknown MsgType gives an empty list instead of throwing. Use Has to tell an unknown type
    /// from a known one.
    /// </summary>
    public static IReadOnlyList<FixTagColumn> For(string msgType) =>
        _cols.TryGetValue(msgType, out var c) ? c : Array.Empty<FixTagColumn>();

    public static bool Has(string msgType) => _cols.ContainsKey(msgType);

    /// <summary>
    /// Built once from every column set. Tags shared by several types, such as 55 and 54, appear
    /// only once. Static initializers run in textual order, so this must stay below _cols or it
    /// would read null.
    /// </summary>
    public static readonly IReadOnlyCollection<int> AllTags =
        _cols.Values.SelectMany(c => c).Select(c => c.Tag).Distinct().ToArray();

    /// <summary>
    /// Also matches 554, even though no column set lists that tag.
    /// </summary>
    public static bool IsCredential(int tag) => tag is 553 or 554; // Username, Password
}
