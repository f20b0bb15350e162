/*
 * Draws a live and historical price chart for one account and symbol, and keeps three in-memory
 * point lists (bid, ask and candle bars) that mirror what the chart holds. Reload replaces the
 * active list with recent data and sends all of it with SetData. Store change events feed
 * PushLiveTail, which appends to or rewrites the newest point. Visible-range events start
 * LoadOlderAsync, which prepends earlier points and shifts the view by the number added. Nothing
 * reaches the chart until OnAfterRenderAsync sets _ready, and the _pushing and _loadingOlder flags
 * let only one live push and one older-load run at a time.
 */
using System.Drawing;
using System.Globalization;
using LightweightCharts.Blazor;
using LightweightCharts.Blazor.Customization;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Customization.Series;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Plugins;
using LightweightCharts.Blazor.Series;
using LightweightCharts.Blazor.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>Per-symbol live/historical chart: Tick mode (bid + ask lines per tick) or
/// OHLC mode (time_bucket candles of mid). Shows the connection's recorded history
/// (capture store), streams live updates, and scrolls back by lazily loading earlier
/// ticks/bars when the view nears the oldest loaded point. The LIVE pin scrolls back
/// to real time. Fill markers (Orders.Executions) are overlaid (gaps where nothing
/// was captured stay blank). Colours resolve from the theme's CSS tokens at runtime.</summary>
public class SymbolChartView : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private SymbolChartService Svc { get; set; } = default!;
    /// <summary>
    /// When these parameters change, OnParametersSetAsync subscribes the new pair and reloads the
    /// chart once it is ready.
    /// </summary>
    [Parameter] public long AccountId { get; set; }
    [Parameter] public string Symbol { get; set; } = "";

    private ChartComponent? _chart;
    private ITimeScaleApi<long>? _timeScale;
    private ISeriesApi<long, LineStyleOptions>? _bidSeries;
    private ISeriesApi<long, LineStyleOptions>? _askSeries;
    private ISeriesApi<long, CandlestickStyleOptions>? _candleSeries;
    private ISeriesMarkersPluginApi<long>? _markers;

    /// <summary>
    /// The bid and ask lists are always changed together, so they hold the same count and the same
    /// time at each index, in strictly ascending time order.
    /// </summary>
    private readonly List<LineData<long>> _bidData = [];
    private readonly List<LineData<long>> _askData = [];
    private readonly List<CandlestickData<long>> _barData = [];

    /// <summary>
    /// Starts at -1 and empty, so the first parameter set counts as a change unless the parameters
    /// are exactly -1 and empty.
    /// </summary>
    private long _loadedAccountId = -1;
    private string _loadedSymbol = "";
    /// <summary>
    /// Price decimals, refreshed by Reload from Svc.DigitsFor. Used for header formatting, the
    /// spread scale and the series price format.
    /// </summary>
    private int _digits = 5;
    /// <summary>
    /// The three _series* fields record what the current series were built for. The -1 and empty
    /// starting values make the first EnsureSeries call build them.
    /// </summary>
    private int _seriesDigits = -1;
    private string _seriesKind = "";
    private string _seriesTf = "";
    /// <summary>
    /// True while the view is pinned to the newest data. It is cleared when the user scrolls more
    /// than 3 points back from the end, and it drives the LIVE/HISTORY label and the empty-history
    /// notice.
    /// </summary>
    private bool _live = true;
    /// <summary>
    /// Set only after OnAfterRenderAsync has applied the chart options, and cleared on dispose.
    /// Reload, RefreshFillMarkers, PushLiveTail and TogglePin all return early while it is false.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// When the live tick list grows past 50000 points, the oldest 10000 are dropped, leaving
    /// 40001.
    /// </summary>
    private const int TickRingCap = 50000;
    /// <summary>
    /// Older data is requested once the left edge of the visible logical range falls below index
    /// 60.
    /// </summary>
    private const double LoadThresholdBars = 60.0;
    /// <summary>
    /// Only the 24 most recently updated fills become markers.
    /// </summary>
    private const int MaxFillMarkers = 24;

    // latest quote — spread/price header
    private double _bid;
    private double _ask;

    /// <summary>
    /// Snapshot of the active list length taken for rendering. Zero while live shows the
    /// empty-history notice, and it makes TogglePin reload in tick mode.
    /// </summary>
    private long _bufTicks;
    /// <summary>
    /// Set before LoadOlderAsync is queued, so range events that arrive meanwhile do not start a
    /// second load. Cleared in its finally block.
    /// </summary>
    private bool _loadingOlder;
    /// <summary>
    /// Set when an older-load adds nothing, which stops further loads until Reload resets it.
    /// </summary>
    private bool _exhausted;
    private bool _pushing;
    /// <summary>
    /// The last visible range seen. LoadOlderAsync shifts it by the number of prepended points so
    /// the same data stays on screen.
    /// </summary>
    private LogicalRange? _lastRange;

    /// <summary>
    /// Resolved by ReadThemeTokens before the chart options and series are built from them.
    /// </summary>
    private Color _cBid;
    private Color _cAsk;
    private Color _cUp;
    private Color _cDn;
    private Color _cBorder;
    private Color _cBorderSoft;
    private Color _cFgDim;
    private Color _cBg;

    /// <summary>
    /// Header shows the symbol, account name, bid/ask formatted with _digits, the spread, the pin
    /// toggle and the mode pills. Below it come the chart host and a mode-dependent legend.
    /// Blazor's diffing matches nodes by these fixed sequence numbers, so every timeframe pill in
    /// the loop reuses 48–51, and each new call site needs a number not used elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ch-wrap");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ch-main");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ch-hdr");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ch-sym");
        builder.AddAttribute(10, "style", "font-family:var(--mono);font-weight:600;color:var(--fg2)");
        builder.AddMarkupContent(11, "▦ ");
        builder.AddContent(12, Symbol);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "ch-ohlc");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "style", "color:var(--fg-faint)");
        builder.AddContent(18, Svc.AccountName(AccountId));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n          ");
        builder.OpenElement(20, "span");
        builder.AddContent(21, "BID ");
        builder.OpenElement(22, "b");
        builder.AddAttribute(23, "class", "up");
        builder.AddContent(24, Fmt(_bid));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n          ");
        builder.OpenElement(26, "span");
        builder.AddContent(27, "ASK ");
        builder.OpenElement(28, "b");
        builder.AddAttribute(29, "class", "dn");
        builder.AddContent(30, Fmt(_ask));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n          ");
        builder.OpenElement(32, "span");
        builder.AddContent(33, "SPR ");
        builder.OpenElement(34, "b");
        builder.AddContent(35, SpreadPips);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n        ");
        builder.OpenElement(37, "span");
        // A null in the concatenation adds nothing, so the class is "ch-pin " when live and
        // "ch-pin off" otherwise.
        builder.AddAttribute(38, "class", "ch-pin " + (_live ? null : "off"));
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePin));
        builder.AddContent(40, _live ? "LIVE" : "HISTORY");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n        ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "ch-modes");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "mpill " + (St.TickChartMode == "tick" ? "active" : null));
        // A null timeframe leaves St.TickChartTimeframe untouched, so switching back to OHLC
        // returns to the last frame used.
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode("tick", null)));
        builder.AddContent(47, "Tick");
        builder.CloseElement();
        foreach (var tf in ChartTimeframes.All)
        {
            // Match by name, not by duration value.
            var active = St.TickChartMode == "ohlc" && St.TickChartTimeframe == tf.Key;
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "mpill " + (active ? "active" : null));
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode("ohlc", tf.Key)));
            builder.AddContent(51, tf.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n      ");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "ch-plot lwc");
        builder.OpenComponent<ChartComponent>(55);
        // _chart is set only once this render completes, which is why all chart setup waits for
        // OnAfterRenderAsync.
        builder.AddComponentReferenceCapture(56, value => _chart = (ChartComponent)value);
        builder.CloseComponent();
        if (St.TickChartMode == "tick")
        {
            builder.AddMarkupContent(57, "<div class=\"ch-legend\"><span class=\"b\"><i class=\"sw sw-b\"></i>bid</span>\n            <span class=\"a\"><i class=\"sw sw-a\"></i>ask</span>\n            <span>▲/▼ fills · drag ← to browse back · wheel zoom</span></div>");
        }
        else
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "ch-legend");
            builder.OpenElement(60, "span");
            builder.AddContent(61, "time_bucket('");
            builder.AddContent(62, St.TickChartTimeframe);
            builder.AddMarkupContent(63, "', ticks) · ▲/▼ fills · gaps = no capture");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The disabled-store warning takes precedence. The empty-history note shows only while
        // live with nothing loaded.
        if (!Svc.Enabled)
        {
            builder.AddMarkupContent(64, "<div class=\"ch-warm\">capture store disabled — live stream only, no scroll-back (DuckDB unavailable)</div>");
        }
        else if (_bufTicks == 0 && _live)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "ch-warm");
            builder.AddContent(67, "no recorded ticks yet for ");
            builder.AddContent(68, Symbol);
            builder.AddMarkupContent(69, " — the chart fills as quotes stream in");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The handlers below queue their work through InvokeAsync onto the component's dispatcher.
    /// Both subscriptions are removed in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        Svc.Changed += OnStoreChanged;
        Orders.Changed += OnOrdersChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Re-renders with the same account and symbol do nothing. Before the first render _ready
        // is false, so loading is left to OnAfterRenderAsync.
        if (AccountId == _loadedAccountId && Symbol == _loadedSymbol) return;
        _loadedAccountId = AccountId;
        _loadedSymbol = Symbol;
        await Svc.EnsureSubscribedAsync(AccountId, Symbol);
        if (_ready) await Reload();
    }

    /// <summary>
    /// Runs setup only once, on the first render with a captured chart. Colours are read first
    /// because the options use them, and the JS chart must finish initializing before options
    /// apply. Ready is set last, then the first Reload follows.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _chart == null) return;

        await ReadThemeTokens();
        await _chart.InitializationCompleted;
        // TimeInMilliseconds matches the Unix-millisecond times that ToMs puts on every point.
        await _chart.ApplyOptions(new ChartOptions
        {
            TimeInMilliseconds = true,
            Localization = new LocalizationOptions { TimeFormatter = new JsDelegate("lightweightChartsBlazor.msUtcTimeFormatter") },
            AutoSize = true,
            Layout = new LayoutOptions
            {
                Background = new SolidColor { Color = _cBg },
                TextColor = _cFgDim,
                FontSize = 10,
                FontFamily = "'IBM Plex Mono', monospace",
                AttributionLogo = false
            },
            Grid = new GridOptions
            {
                VerticalLines = new GridLineOptions { Color = _cBorderSoft },
                HorizontalLines = new GridLineOptions { Color = _cBorderSoft }
            },
            RightPriceScale = new PriceScaleOptions { BorderColor = _cBorder },
            TimeScale = new TimeScaleOptions
            {
                TimeVisible = true,
                SecondsVisible = true,
                BorderColor = _cBorder,
                RightOffset = 4,
                MinBarSpacing = 0.05
            }
        });

        _timeScale = await _chart.TimeScale();
        // The handler does not check _ready, so range events can arrive before _ready is set. They
        // act on Count, which is 0 until Reload fills a list.
        _timeScale.VisibleLogicalRangeChanged += OnVisibleLogicalRangeChanged;
        _live = true;
        _ready = true;
        await Reload();
    }

    private async Task ReadThemeTokens()
    {
        // CSS custom property names read through JS. Any failure leaves vals empty, and every
        // colour then takes its fallback.
        string[] keys = ["--acc-bid", "--acc-ask", "--tick-up", "--tick-dn", "--border", "--border-soft", "--fg-dim", "--bg"];
        var vals = new Dictionary<string, string>();
        try
        {
            // Wrapping keys in an object[] passes the whole array as one argument. A bare string[]
            // would bind to the params array and be spread into eight arguments.
            vals = await Js.InvokeAsync<Dictionary<string, string>>("obvetoTheme.read", new object[] { keys });
        }
        catch
        {
        }

        _cBid = Pick("--acc-bid", "#74c7be");
        _cAsk = Pick("--acc-ask", "#a68fd6");
        _cUp = Pick("--tick-up", "#74c7be");
        _cDn = Pick("--tick-dn", "#a68fd6");
        _cBorder = Pick("--border", "#242428");
        _cBorderSoft = Pick("--border-soft", "#161619");
        _cFgDim = Pick("--fg-dim", "#9a9aa0");
        _cBg = Pick("--bg", "#0c0c0e");

        // A missing key is parsed as an empty string. Both an empty Color result and a parse
        // exception yield the fallback hex.
        Color Pick(string key, string fallback)
        {
            try
            {
                var c = (vals.GetValueOrDefault(key) ?? "").ParseColorCode();
                return c.IsEmpty ? fallback.ParseColorCode() : c;
            }
            catch
            {
                return fallback.ParseColorCode();
            }
        }
    }

    /// <summary>
    /// Rebuilds only when the mode or digits changed, or in OHLC mode when the timeframe changed;
    /// tick mode ignores the timeframe. Rebuilding leaves the data lists alone, so callers must
    /// SetData afterwards.
    /// </summary>
    private async Task EnsureSeries()
    {
        if (_chart == null) return;
        var kind = St.TickChartMode;
        var tf = St.TickChartTimeframe;
        if (kind == _seriesKind && _digits == _seriesDigits && (kind == "tick" || tf == _seriesTf)) return;

        // Markers are bound to a series being removed, so they are detached first. Nulling
        // _markers makes RefreshFillMarkers create them again on the new series.
        if (_markers != null)
        {
            try { await _markers.Detach(); } catch { }
            _markers = null;
        }
        if (_bidSeries != null)
        {
            await _chart.RemoveSeries(_bidSeries);
            _bidSeries = null;
        }
        if (_askSeries != null)
        {
            await _chart.RemoveSeries(_askSeries);
            _askSeries = null;
        }
        if (_candleSeries != null)
        {
            await _chart.RemoveSeries(_candleSeries);
            _candleSeries = null;
        }

        // Precision is clamped to 0..8 and the minimum move is one unit in the last decimal. For
        // example, digits 5 gives 0.00001 and digits 3 gives 0.001.
        var precision = Math.Clamp(_digits, 0, 8);
        var pf = new PriceFormatOptions
        {
            Type = PriceFormatType.Price,
            Precision = precision,
            MinimumMove = Math.Pow(10, -precision)
        };

        if (kind == "tick")
        {
            // Bid and ask are separate line series in pane 0 that share one price format.
            _bidSeries = await _chart.AddSeries(SeriesType.Line, new LineStyleOptions
            {
                Color = _cBid,
                LineWidth = 1,
                PriceFormat = pf,
                PriceLineVisible = false,
                CrosshairMarkerVisible = false,
                LastValueVisible = true
            }, 0);
            _askSeries = await _chart.AddSeries(SeriesType.Line, new LineStyleOptions
            {
                Color = _cAsk,
                LineWidth = 1,
                PriceFormat = pf,
                PriceLineVisible = false,
                CrosshairMarkerVisible = false,
                LastValueVisible = true
            }, 0);
        }
        else
        {
            _candleSeries = await _chart.AddSeries(SeriesType.Candlestick, new CandlestickStyleOptions
            {
                UpColor = _cUp,
                DownColor = _cDn,
                BorderUpColor = _cUp,
                BorderDownColor = _cDn,
                WickUpColor = _cUp,
                WickDownColor = _cDn,
                PriceFormat = pf,
                PriceLineVisible = false
            }, 0);
        }

        // Remembering the build inputs lets later calls skip the teardown when nothing relevant
        // changed.
        _seriesKind = kind;
        _seriesTf = tf;
        _seriesDigits = _digits;
    }

    /// <summary>
    /// Writes the shared mode and timeframe, notifies other listeners through Raise, then reloads.
    /// Clicking an already active pill still reloads the data, though EnsureSeries keeps the
    /// series.
    /// </summary>
    private async Task SetMode(string mode, string? tf)
    {
        St.TickChartMode = mode;
        if (tf != null) St.TickChartTimeframe = tf;
        St.Raise();
        await Reload();
    }

    /// <summary>
    /// Full reset of the active mode: it refreshes digits, clears _exhausted, ensures series,
    /// replaces the list from recent data and pushes it whole. It then re-pins live, rebuilds
    /// markers against the new oldest point and scrolls to real time. Only the active mode's list
    /// is refilled, and the other keeps its contents until its own mode reloads.
    /// </summary>
    private async Task Reload()
    {
        if (!_ready || string.IsNullOrEmpty(Symbol) || _chart == null) return;

        _digits = Svc.DigitsFor(AccountId, Symbol);
        _exhausted = false;
        await EnsureSeries();

        if (St.TickChartMode == "ohlc")
        {
            FillBars(Svc.LoadRecentBars(AccountId, Symbol, St.TickChartTimeframe), true);
            if (_candleSeries != null) await _candleSeries.SetData(_barData);
        }
        else
        {
            FillTicks(Svc.LoadRecentTicks(AccountId, Symbol), true);
            if (_bidSeries != null) await _bidSeries.SetData(_bidData);
            if (_askSeries != null) await _askSeries.SetData(_askData);
        }

        _bufTicks = Count;
        _live = true;
        await RefreshFillMarkers();
        if (_timeScale != null) await _timeScale.ScrollToRealTime();
        StateHasChanged();
    }

    /// <summary>
    /// Length of the active list. In tick mode the bid count stands for both lines because they are
    /// kept in lockstep, and chart logical indices are positions in this list.
    /// </summary>
    private int Count => St.TickChartMode == "ohlc" ? _barData.Count : _bidData.Count;

    /// <summary>
    /// Time of the first loaded point, or 0 when the list is empty. Zero makes LoadOlderAsync skip
    /// and turns off the marker age filter.
    /// </summary>
    private long OldestMs
    {
        get
        {
            if (St.TickChartMode == "ohlc")
                return _barData.Count > 0 ? _barData[0].Time : 0;
            return _bidData.Count > 0 ? _bidData[0].Time : 0;
        }
    }

    private void OnOrdersChanged()
    {
        InvokeAsync(async () => await RefreshFillMarkers());
    }

    /// <summary>
    /// Markers attach to the candle series in OHLC mode and to the bid line otherwise. Take(24)
    /// runs before the age filter, so fills among the 24 newest that predate the oldest loaded
    /// point are dropped, leaving fewer markers. Errors are swallowed and the previous markers stay
    /// as they were.
    /// </summary>
    private async Task RefreshFillMarkers()
    {
        if (!_ready) return;
        ISeriesApi<long>? series = St.TickChartMode == "ohlc" ? _candleSeries : _bidSeries;
        if (series == null) return;

        try
        {
            var oldest = OldestMs;
            var markers = Orders.Executions
                .Where(o => o.AccountId == AccountId
                            && string.Equals(o.Symbol, Symbol, StringComparison.OrdinalIgnoreCase)
                            && o.AvgPx > 0
                            && (o.Status is OrderStatus.PartiallyFilled or OrderStatus.Filled))
                .OrderByDescending(o => o.UpdatedUtc)
                .Take(MaxFillMarkers)
                .Select(o =>
                {
                    // Any side other than "Buy" is drawn as a sell. The marker sits at UpdatedUtc
                    // in ms, which need not equal a loaded point's time.
                    var buy = o.Side == "Buy";
                    return new SeriesMarkerBar<long>
                    {
                        Time = ToMs(o.UpdatedUtc),
                        Position = buy ? SeriesMarkerBarPosition.BelowBar : SeriesMarkerBarPosition.AboveBar,
                        Shape = buy ? SeriesMarkerShape.ArrowUp : SeriesMarkerShape.ArrowDown,
                        Color = buy ? _cUp : _cDn,
                        Text = (buy ? "BUY" : "SELL") + " " + Fmt(o.AvgPx),
                        Id = o.ClOrdId
                    };
                })
                .Where(m => oldest <= 0 || m.Time >= oldest)
                .OrderBy(m => m.Time)
                .ToList();

            // The first call creates the plugin on the current series, and later calls replace its
            // whole marker set.
            if (_markers == null)
            {
                _markers = await series.CreateSeriesMarkers(markers);
                return;
            }
            await _markers.SetMarkers(markers);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For example, with 1000 points and range.To at 990 (below 997), live is switched off. A
    /// range.From of 45 (below 60) queues an older-load, provided none is running and history is
    /// not exhausted.
    /// </summary>
    private void OnVisibleLogicalRangeChanged(object? sender, LogicalRange range)
    {
        if (range == null) return;
        _lastRange = range;
        var count = Count;

        if (_live && count > 0 && range.To < count - 3)
        {
            _live = false;
            // The handler does not await. Rendering and loading are queued through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        if (!_loadingOlder && !_exhausted && count > 0 && range.From < LoadThresholdBars)
        {
            _loadingOlder = true;
            InvokeAsync(LoadOlderAsync);
        }
    }

    /// <summary>
    /// Asks the service for data before the current first point and prepends it. It then resends
    /// the full list and moves the view by the count added. For example, a range of 10..110 with
    /// 500 ticks prepended becomes 510..610, so the same points stay on screen.
    /// </summary>
    private async Task LoadOlderAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(Symbol) || OldestMs <= 0) return;

            // OldestMs is Unix ms in UTC, turned back into a UTC DateTime for the service query.
            var before = DateTimeOffset.FromUnixTimeMilliseconds(OldestMs).UtcDateTime;
            int added;
            if (St.TickChartMode == "ohlc")
            {
                added = PrependBars(Svc.LoadOlderBars(AccountId, Symbol, St.TickChartTimeframe, before));
                if (added > 0 && _candleSeries != null) await _candleSeries.SetData(_barData);
            }
            else
            {
                added = PrependTicks(Svc.LoadOlderTicks(AccountId, Symbol, before));
                if (added > 0 && _bidSeries != null && _askSeries != null)
                {
                    await _bidSeries.SetData(_bidData);
                    await _askSeries.SetData(_askData);
                }
            }

            // An empty result marks history exhausted. Range events then stop triggering loads
            // until the next Reload.
            if (added == 0)
            {
                _exhausted = true;
            }
            else if (_timeScale != null && _lastRange != null)
            {
                await _timeScale.SetVisibleLogicalRange(new LogicalRange
                {
                    From = _lastRange.From + added,
                    To = _lastRange.To + added
                });
            }

            // Errors leave the lists as they were, and the finally block always clears
            // _loadingOlder so later scrolls can retry.
            _bufTicks = Count;
            StateHasChanged();
        }
        catch
        {
        }
        finally
        {
            _loadingOlder = false;
        }
    }

    private void OnStoreChanged()
    {
        InvokeAsync(PushLiveTail);
    }

    /// <summary>
    /// A call that arrives while another push runs is dropped, not queued. The header quote comes
    /// from the market data store, and the newest capture row then extends the tick lines or
    /// reshapes the last candle.
    /// </summary>
    private async Task PushLiveTail()
    {
        if (!_ready || _pushing) return;
        _pushing = true;
        try
        {
            if (string.IsNullOrEmpty(Symbol)) return;

            var quote = Md.GetByName(AccountId, Symbol);
            if (quote != null)
            {
                _bid = quote.Bid;
                _ask = quote.Ask;
            }

            if (St.TickChartMode == "tick" && _bidSeries != null && _askSeries != null)
            {
                if (Svc.LiveTail(AccountId, Symbol) is { } row)
                {
                    var t = ToMs(row.Ts);
                    var lastT = _bidData.Count > 0 ? _bidData[^1].Time : 0;
                    // Rows older than the newest point are ignored. A row at the same time
                    // replaces the last point, which Update on the last time also rewrites on the
                    // chart.
                    if (t >= lastT)
                    {
                        var bidPoint = new LineData<long> { Time = t, Value = row.Bid };
                        var askPoint = new LineData<long> { Time = t, Value = row.Ask };
                        if (t == lastT && _bidData.Count > 0)
                        {
                            _bidData[^1] = bidPoint;
                            _askData[^1] = askPoint;
                        }
                        else
                        {
                            _bidData.Add(bidPoint);
                            _askData.Add(askPoint);
                            // Update can only touch the series end, so after trimming the oldest
                            // 10000 the whole lists are resent. The return skips both the
                            // per-point Update and the StateHasChanged below.
                            if (_bidData.Count > TickRingCap)
                            {
                                _bidData.RemoveRange(0, 10000);
                                _askData.RemoveRange(0, 10000);
                                await _bidSeries.SetData(_bidData);
                                await _askSeries.SetData(_askData);
                                _bufTicks = Count;
                                return;
                            }
                        }
                        await _bidSeries.Update(bidPoint);
                        await _askSeries.Update(askPoint);
                        _bufTicks = Count;
                    }
                }
            }
            else if (St.TickChartMode == "ohlc" && _candleSeries != null)
            {
                if (Svc.LiveTail(AccountId, Symbol) is { } row && _barData.Count > 0)
                {
                    var last = _barData[^1];
                    var mid = row.Mid;
                    // A live row inside the newest loaded bar's bucket reshapes that bar: its time
                    // and open are kept, and mid widens high/low and becomes the close. A row past
                    // the bucket opens the next bar at mid. Nothing happens until at least one bar
                    // is loaded.
                    if (ToMs(row.Ts) >= last.Time)
                    {
                        // For example, with "5m", a row at 10:07:30 opens at 10:05. If the last
                        // bar is at 10:05 it is reshaped; if it is at 10:00, a new 10:05 bar is
                        // added.
                        var open = BarOpenMs(row.Ts, St.TickChartTimeframe);
                        var opensNext = open > last.Time;
                        var bar = opensNext
                            ? new CandlestickData<long> { Time = open, Open = mid, High = mid, Low = mid, Close = mid }
                            : new CandlestickData<long>
                            {
                                Time = last.Time,
                                Open = last.Open,
                                High = Math.Max(last.High, mid),
                                Low = Math.Min(last.Low, mid),
                                Close = mid
                            };
                        if (opensNext) _barData.Add(bar); else _barData[^1] = bar;
                        await _candleSeries.Update(bar);
                    }
                }
            }

            // Reached even when no row was applied, so a changed header quote still renders.
            StateHasChanged();
        }
        catch
        {
        }
        finally
        {
            _pushing = false;
        }
    }

    /// <summary>
    /// Turning live on in tick mode with nothing loaded reloads, and otherwise just scrolls to real
    /// time. Turning it off only changes the label and leaves the view where it is.
    /// </summary>
    private async Task TogglePin()
    {
        if (!_ready) return;
        _live = !_live;
        if (_live)
        {
            if (St.TickChartMode == "tick" && _bufTicks == 0)
                await Reload();
            else if (_timeScale != null)
                await _timeScale.ScrollToRealTime();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Keeps the list strictly ascending. A row with the same time as the last point overwrites it,
    /// so the last such row wins, and earlier rows are skipped. For example, times 100, 200, 200,
    /// 150, 300 become 100, 200 (second row's values), 300.
    /// </summary>
    private void FillTicks(List<ChartTickRow> rows, bool reset)
    {
        if (reset)
        {
            _bidData.Clear();
            _askData.Clear();
        }
        foreach (var row in rows)
        {
            var t = ToMs(row.Ts);
            if (_bidData.Count > 0 && t <= _bidData[^1].Time)
            {
                if (t == _bidData[^1].Time)
                {
                    _bidData[^1] = new LineData<long> { Time = t, Value = row.Bid };
                    _askData[^1] = new LineData<long> { Time = t, Value = row.Ask };
                }
                continue;
            }
            _bidData.Add(new LineData<long> { Time = t, Value = row.Bid });
            _askData.Add(new LineData<long> { Time = t, Value = row.Ask });
        }
    }

    /// <summary>
    /// Unlike FillTicks, a row at or before the last bar's time is skipped, so the first bar for a
    /// time is kept. For example, 100, 200, 200, 150 gives 100, 200 (first row).
    /// </summary>
    private void FillBars(List<ChartBarRow> rows, bool reset)
    {
        if (reset) _barData.Clear();
        foreach (var row in rows)
        {
            var t = ToMs(row.Ts);
            if (_barData.Count > 0 && t <= _barData[^1].Time) continue;
            _barData.Add(new CandlestickData<long>
            {
                Time = t,
                Open = row.Open,
                High = row.High,
                Low = row.Low,
                Close = row.Close
            });
        }
    }

    /// <summary>
    /// Takes only rows strictly before the current first point that also rise strictly among
    /// themselves. The count it returns becomes the view shift in LoadOlderAsync. With an empty
    /// list, long.MaxValue lets every row pass the first check.
    /// </summary>
    private int PrependTicks(List<ChartTickRow> rows)
    {
        if (rows.Count == 0) return 0;
        var first = _bidData.Count > 0 ? _bidData[0].Time : long.MaxValue;
        var bids = new List<LineData<long>>(rows.Count);
        var asks = new List<LineData<long>>(rows.Count);
        foreach (var row in rows)
        {
            var t = ToMs(row.Ts);
            if (t >= first) continue;
            if (bids.Count > 0 && t <= bids[^1].Time) continue;
            bids.Add(new LineData<long> { Time = t, Value = row.Bid });
            asks.Add(new LineData<long> { Time = t, Value = row.Ask });
        }
        if (bids.Count == 0) return 0;
        _bidData.InsertRange(0, bids);
        _askData.InsertRange(0, asks);
        return bids.Count;
    }

    /// <summary>
    /// Same filtering as PrependTicks, applied to bars. Returns 0 when nothing qualifies, and
    /// LoadOlderAsync reads that as exhausted history.
    /// </summary>
    private int PrependBars(List<ChartBarRow> rows)
    {
        if (rows.Count == 0) return 0;
        var first = _barData.Count > 0 ? _barData[0].Time : long.MaxValue;
        var bars = new List<CandlestickData<long>>(rows.Count);
        foreach (var row in rows)
        {
            var t = ToMs(row.Ts);
            if (t >= first) continue;
            if (bars.Count > 0 && t <= bars[^1].Time) continue;
            bars.Add(new CandlestickData<long>
            {
                Time = t,
                Open = row.Open,
                High = row.High,
                Low = row.Low,
                Close = row.Close
            });
        }
        if (bars.Count == 0) return 0;
        _barData.InsertRange(0, bars);
        return bars.Count;
    }

    /// <summary>
    /// SpecifyKind relabels without converting, so any DateTime is read as UTC whatever its Kind.
    /// </summary>
    private static long ToMs(DateTime ts) =>
        new DateTimeOffset(DateTime.SpecifyKind(ts, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>Open time in ms of the bar of timeframe key <paramref name="tf"/> that
    /// <paramref name="ts"/> falls in, on the capture store's bucket grid: weeks open on Monday,
    /// months on the 1st, shorter frames on whole multiples of their width.</summary>
    private static long BarOpenMs(DateTime ts, string tf)
    {
        // For "1W", (DayOfWeek + 6) % 7 counts days since Monday: Wednesday (3) steps back 2,
        // Sunday (0) steps back 6. Other frames floor to their width, so "4h" at 13:20 opens at
        // 12:00, and an unknown key falls back to 1440 minutes (daily).
        var t = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
        if (tf == "1M") return ToMs(new DateTime(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc));
        if (tf == "1W") return ToMs(t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7)));
        var width = (tf switch { "1m" => 1, "5m" => 5, "15m" => 15, "1h" => 60, "4h" => 240, _ => 1440 }) * 60_000L;
        var ms = ToMs(t);
        return ms - ms % width;
    }

    /// <summary>
    /// Zero or negative shows as a dash. Otherwise the value uses fixed decimals from _digits, so
    /// 1.234567 with 5 digits gives "1.23457".
    /// </summary>
    private string Fmt(double v) =>
        v <= 0 ? "—" : v.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture);

    /// <summary>
    /// The spread is scaled by 10^digits to one decimal. For example, bid 1.08512 and ask 1.08527
    /// with 5 digits give "15.0", and a missing side gives a dash.
    /// </summary>
    private string SpreadPips =>
        _bid > 0 && _ask > 0 ? ((_ask - _bid) * Math.Pow(10, _digits)).ToString("0.0") : "—";

    /// <summary>
    /// Unsubscribes first so no new pushes are queued. Clearing _ready makes queued Reload, marker,
    /// push and pin calls return early. Failures while disposing the time scale are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Svc.Changed -= OnStoreChanged;
        Orders.Changed -= OnOrdersChanged;
        _ready = false;
        try
        {
            if (_timeScale != null)
            {
                _timeScale.VisibleLogicalRangeChanged -= OnVisibleLogicalRangeChanged;
                if (_timeScale is IAsyncDisposable disposable) await disposable.DisposeAsync();
            }
        }
        catch
        {
        }
    }
}
