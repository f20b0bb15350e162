/*
 * Draws a live candlestick chart for one account's symbol and marks that account's recent fills on
 * it. The component subscribes to market-data and order change events on startup, and each event
 * reloads the visible bars onto the render context. The chosen symbol, timeframe and hovered bar
 * index together decide which bars `Refresh` loads and which bar the readout shows. `Range` and
 * `Fills` then turn prices and times into percentage positions for the markup.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>A real-time candlestick chart of the in-memory bars for one symbol, with the account's recent fills marked.</summary>
public partial class ChartView : ComponentBase, IDisposable
{
    private static readonly BarTimeframe[] Tfs = [BarTimeframe.S1, BarTimeframe.M1, BarTimeframe.M5, BarTimeframe.M15, BarTimeframe.H1];
    /// <summary>
    /// Maximum number of bars requested from the bar store for each snapshot.
    /// </summary>
    private const int NB = 60;

    [Parameter] public long AccountId { get; set; }
    [Parameter] public string? Symbol { get; set; }

    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private BarStore Bars { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    private string? _wireId;
    private string? _name;
    private BarTimeframe _tf = BarTimeframe.M5;
    private int _digits = 5;
    private int _hover = -1;
    private IReadOnlyList<Bar> _shown = Array.Empty<Bar>();
    /// <summary>
    /// Bar shown in the readout: the hovered bar, otherwise the newest one.
    /// </summary>
    private Bar? _read;

    private IEnumerable<QuoteState> Symbols => Md.For(AccountId).OrderBy(q => q.Name);

    protected override void OnInitialized()
    {
        Md.Changed += OnChanged;
        Orders.Changed += OnChanged;
    }

    protected override void OnParametersSet()
    {
        // A symbol is resolved only while none is selected, so later parameter changes do not
        // override a user's choice.
        if (_wireId is null)
        {
            var q = Symbol is not null ? Md.GetByName(AccountId, Symbol) : Symbols.FirstOrDefault();
            if (q is not null) { Select(q); Refresh(); }
        }
    }

    /// <summary>
    /// Store events can arrive off the render thread, so the refresh and re-render run through
    /// `InvokeAsync`.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Refresh(); StateHasChanged(); });

    public void Dispose()
    {
        Md.Changed -= OnChanged;
        Orders.Changed -= OnChanged;
    }

    private void Select(QuoteState q) { _wireId = q.WireId; _name = q.Name; _digits = q.Digits; }

    private void OnSymbolChange(ChangeEventArgs e)
    {
        var q = e.Value?.ToString() is { } v ? Md.Get(AccountId, v) : null;
        if (q is not null) { Select(q); _hover = -1; Refresh(); }
    }

    private void SetTf(BarTimeframe tf) { _tf = tf; _hover = -1; Refresh(); }
    private void ClearHover() => _hover = -1;

    private void Refresh()
    {
        _shown = _wireId is null ? Array.Empty<Bar>() : Bars.Snapshot(AccountId, _wireId, _tf, NB);
        // A stale hover index, for example 59 after a snapshot shrinks to 30 bars, falls back to
        // the newest bar.
        _read = _hover >= 0 && _hover < _shown.Count ? _shown[_hover] : _shown.Count > 0 ? _shown[^1] : null;
    }

    private static (double Hi, double Lo) Range(IReadOnlyList<Bar> bars)
    {
        var hi = double.MinValue; var lo = double.MaxValue;
        foreach (var b in bars) { if (b.H > hi) hi = b.H; if (b.L < lo) lo = b.L; }
        // Pads the range by 12% on each side, so hi 1.10 and lo 1.00 become (1.112, 0.988).
        var pad = (hi - lo) * 0.12;
        // When every bar has the same high and low, the span is zero, so a small padding
        // proportional to the price keeps the range from collapsing.
        if (pad <= 0) pad = Math.Abs(hi) * 0.0001 + 0.000001;
        return (hi + pad, lo - pad);
    }

    private readonly record struct FillMark(double XPct, double YPct, double TagPct, double Px, bool Buy);

    private IEnumerable<FillMark> Fills(IReadOnlyList<Bar> bars, double hi, double rng)
    {
        if (_wireId is null || bars.Count == 0) yield break;
        var first = bars[0].OpenTime;
        var execs = Orders.Executions.Where(o => o.AccountId == AccountId && (o.WireId == _wireId || string.Equals(o.Symbol, _name, StringComparison.OrdinalIgnoreCase))
            && o.AvgPx > 0 && o.Status is OrderStatus.Filled or OrderStatus.PartiallyFilled && o.UpdatedUtc >= first)
            .OrderByDescending(o => o.UpdatedUtc).Take(12);
        foreach (var o in execs)
        {
            var idx = bars.Count - 1;
            // Ends on the last bar opened at or before the fill time, so the marker falls in that
            // bar's candle.
            for (var i = 0; i < bars.Count; i++) { if (o.UpdatedUtc < bars[i].OpenTime) break; idx = i; }
            // Centers the mark in its bar slot: with 60 bars, index 59 gives 59.5 / 60 * 100 ≈
            // 99.17%.
            var xPct = (idx + 0.5) / bars.Count * 100;
            var yPct = (hi - o.AvgPx) / rng * 100;
            var buy = o.Side == "Buy";
            // Y grows downward from the range top, so a buy mark sits 4 points below its price and
            // a sell mark 4 points above.
            var markY = Math.Clamp(buy ? yPct + 4 : yPct - 4, 0, 100);
            var tagY = Math.Clamp(buy ? markY + 6 : markY - 6, 0, 100);
            yield return new FillMark(xPct, markY, tagY, o.AvgPx, buy);
        }
    }

    private static bool Up(Bar? b) => b is { } x && x.C >= x.O;
    /// <summary>
    /// Formats positive prices with the symbol's decimals, limited to between 0 and 8. Null, zero
    /// or negative values show a dash.
    /// </summary>
    private string P(double? v) => v is > 0 and double d ? d.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture) : "—";
    private static string Pc(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
