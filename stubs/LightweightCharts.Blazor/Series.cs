// Stand-in for the LightweightCharts.Blazor package: a series and its data, over npm's
// lightweight-charts (wwwroot/lwc-blazor.js).
using Microsoft.JSInterop;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.DataItems;

namespace LightweightCharts.Blazor.Series;

/// <summary>A series of the chart; data times are epoch milliseconds.</summary>
public interface ISeriesApi<T>
{
    Task SetData(IEnumerable<SeriesData<T>> data);
    Task Update(SeriesData<T> item);
}

/// <summary>A series with its style options type.</summary>
public interface ISeriesApi<T, TOptions> : ISeriesApi<T> { }

internal interface ISeriesHandle
{
    ChartComponent Chart { get; }
    int SeriesId { get; }
}

internal sealed class SeriesApi<T, TOptions>(ChartComponent chart, int seriesId) : ISeriesApi<T, TOptions>, ISeriesHandle
{
    public ChartComponent Chart => chart;
    public int SeriesId => seriesId;
    public Task SetData(IEnumerable<SeriesData<T>> data) =>
        chart.Interop.Module.InvokeVoidAsync("setData", chart.Id, seriesId, LightweightChartsInterop.Json(data.Select(d => (object)d!).ToArray())).AsTask();
    public Task Update(SeriesData<T> item) =>
        chart.Interop.Module.InvokeVoidAsync("update", chart.Id, seriesId, LightweightChartsInterop.Json(item)).AsTask();
}
