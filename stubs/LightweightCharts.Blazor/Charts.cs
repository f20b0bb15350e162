// Stand-in for the LightweightCharts.Blazor package: the chart component and its time scale, over
// npm's lightweight-charts (wwwroot/lwc-blazor.js).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Series;

namespace LightweightCharts.Blazor.Charts;

/// <summary>A chart drawn into its own div; usable once <see cref="InitializationCompleted"/> is done.</summary>
public class ChartComponent : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = default!;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ElementReference _host;
    internal LightweightChartsInterop Interop = default!;
    internal int Id;

    public Task InitializationCompleted => _ready.Task;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "lwc-chart");
        b.AddAttribute(2, "style", "width:100%;height:100%");
        b.AddElementReferenceCapture(3, r => _host = r);
        b.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        Interop = await LightweightChartsInterop.LoadAsync(Js);
        Id = await Interop.Module.InvokeAsync<int>("createChart", _host);
        _ready.TrySetResult();
    }

    public Task ApplyOptions(ChartOptions options) => Interop.Module.InvokeVoidAsync("applyOptions", Id, LightweightChartsInterop.Json(options)).AsTask();

    public async Task<ISeriesApi<long, TOptions>> AddSeries<TOptions>(SeriesType type, TOptions options, int paneIndex = 0) where TOptions : class
    {
        var seriesId = await Interop.Module.InvokeAsync<int>("addSeries", Id, type.ToString(), LightweightChartsInterop.Json(options), paneIndex);
        return new SeriesApi<long, TOptions>(this, seriesId);
    }

    public Task RemoveSeries(ISeriesApi<long> series) =>
        Interop.Module.InvokeVoidAsync("removeSeries", Id, ((ISeriesHandle)series).SeriesId).AsTask();

    public Task<ITimeScaleApi<long>> TimeScale() => Task.FromResult<ITimeScaleApi<long>>(new TimeScaleApi(this));

    public async ValueTask DisposeAsync()
    {
        if (_ready.Task.IsCompletedSuccessfully)
            try { await Interop.Module.InvokeVoidAsync("removeChart", Id); } catch (JSDisconnectedException) { }
    }
}

/// <summary>The chart's horizontal axis.</summary>
public interface ITimeScaleApi<T>
{
    event EventHandler<LogicalRange>? VisibleLogicalRangeChanged;
    Task ScrollToRealTime();
    Task SetVisibleLogicalRange(LogicalRange range);
    Task SetVisibleRange(TimeRange range);
}

internal sealed class TimeScaleApi(ChartComponent chart) : ITimeScaleApi<long>, IAsyncDisposable
{
    private DotNetObjectReference<TimeScaleApi>? _self;
    private EventHandler<LogicalRange>? _changed;

    public event EventHandler<LogicalRange>? VisibleLogicalRangeChanged
    {
        add
        {
            _changed += value;
            if (_self is not null) return;
            _self = DotNetObjectReference.Create(this);
            _ = chart.Interop.Module.InvokeVoidAsync("subscribeVisibleLogicalRange", chart.Id, _self).AsTask();
        }
        remove => _changed -= value;
    }

    [JSInvokable] public void OnVisibleLogicalRangeChanged(double from, double to) => _changed?.Invoke(this, new LogicalRange { From = from, To = to });

    public Task ScrollToRealTime() => chart.Interop.Module.InvokeVoidAsync("scrollToRealTime", chart.Id).AsTask();
    public Task SetVisibleLogicalRange(LogicalRange range) => chart.Interop.Module.InvokeVoidAsync("setVisibleLogicalRange", chart.Id, range.From, range.To).AsTask();
    public Task SetVisibleRange(TimeRange range) => chart.Interop.Module.InvokeVoidAsync("setVisibleRange", chart.Id, range.From, range.To).AsTask();

    public ValueTask DisposeAsync()
    {
        _self?.Dispose();
        return ValueTask.CompletedTask;
    }
}
