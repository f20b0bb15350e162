/*
 * Gives the chart screen one entry point that combines two services. Ticks, bars, price digits and
 * the change notification come from TickChartService, while account names and symbol subscriptions
 * go through FixSessionManager. Each load method fixes the page size, 2000 rows for ticks and 500
 * for bars, so callers only pick the symbol, timeframe and cutoff time.
 */
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// チャート画面が使うサービス。<see cref="TickChartService"/> への薄いラッパー。
/// </summary>
public sealed class SymbolChartService
{
    private readonly TickChartService _chart;
    private readonly FixSessionManager _mgr;

    public SymbolChartService(TickChartService chart, FixSessionManager mgr)
    {
        _chart = chart;
        _mgr = mgr;
    }

    /// <summary>
    /// The accessors pass handlers straight to TickChartService.Changed, so subscribing here is the
    /// same as subscribing there, and unsubscribing here removes the handler there.
    /// </summary>
    public event Action? Changed
    {
        add => _chart.Changed += value;
        remove => _chart.Changed -= value;
    }

    public bool Enabled => _chart.Enabled;

    /// <summary>
    /// An unknown account falls back to a label made from its id, so 42 becomes "#42".
    /// </summary>
    public string AccountName(long accountId) => _mgr.Get(accountId)?.Account.Name ?? $"#{accountId}";

    public int DigitsFor(long accountId, string symbol) => _chart.DigitsFor(accountId, symbol);

    /// <summary>
    /// チャート表示シンボルを購読する(Manualモードのみ)。購読済みなら何もしない。
    /// </summary>
    public async Task EnsureSubscribedAsync(long accountId, string symbol)
    {
        var s = _mgr.Get(accountId);
        // Does nothing for an unknown account or for any mode other than Manual.
        if (s is null || s.Account.SubscribeMode != SubscribeMode.Manual) return;
        var info = s.FindByName(symbol);
        // When the name is not found, info is null and a subscription is still requested by name.
        if (info is not null && s.IsSubscribed(info.WireId)) return;
        try { await _mgr.SetSymbolSubscriptionAsync(accountId, symbol, true).ConfigureAwait(false); }
        catch { /* a session that is not connected must not stop the chart from opening */ }
    }

    public List<ChartTickRow> LoadRecentTicks(long accountId, string symbol) =>
        _chart.LoadRecentTicks(accountId, symbol, 2000);

    public List<ChartTickRow> LoadOlderTicks(long accountId, string symbol, DateTime beforeUtc) =>
        _chart.LoadOlderTicks(accountId, symbol, beforeUtc, 2000);

    public List<ChartBarRow> LoadRecentBars(long accountId, string symbol, string timeframe) =>
        _chart.LoadRecentBars(accountId, symbol, timeframe, 500);

    public List<ChartBarRow> LoadOlderBars(long accountId, string symbol, string timeframe, DateTime beforeUtc) =>
        _chart.LoadOlderBars(accountId, symbol, timeframe, beforeUtc, 500);

    public ChartTickRow? LiveTail(long accountId, string symbol) => _chart.LiveTail(accountId, symbol);
}
