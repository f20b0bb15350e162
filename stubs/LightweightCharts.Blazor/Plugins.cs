// Stand-in for the LightweightCharts.Blazor package: series markers and the color helper.
using System.Drawing;
using System.Globalization;
using Microsoft.JSInterop;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Series;

namespace LightweightCharts.Blazor.Plugins
{
    /// <summary>The markers drawn on one series.</summary>
    public interface ISeriesMarkersPluginApi<T>
    {
        Task SetMarkers(IEnumerable<SeriesMarkerBar<T>> markers);
        Task Detach();
    }

    public static class SeriesMarkersExtensions
    {
        public static async Task<ISeriesMarkersPluginApi<T>> CreateSeriesMarkers<T>(this ISeriesApi<T> series, IEnumerable<SeriesMarkerBar<T>> markers)
        {
            var s = (ISeriesHandle)series;
            var id = await s.Chart.Interop.Module.InvokeAsync<int>("createMarkers", s.Chart.Id, s.SeriesId, LightweightChartsInterop.Json(markers.ToArray()));
            return new MarkersApi<T>(s, id);
        }

        private sealed class MarkersApi<T>(ISeriesHandle s, int id) : ISeriesMarkersPluginApi<T>
        {
            public Task SetMarkers(IEnumerable<SeriesMarkerBar<T>> markers) =>
                s.Chart.Interop.Module.InvokeVoidAsync("setMarkers", id, LightweightChartsInterop.Json(markers.ToArray())).AsTask();
            public Task Detach() => s.Chart.Interop.Module.InvokeVoidAsync("detachMarkers", id).AsTask();
        }
    }
}

namespace LightweightCharts.Blazor.Utilities
{
    public static class ColorExtensions
    {
        /// <summary>"#rrggbb" or "#rrggbbaa" as a Color; Color.Empty when it isn't one.</summary>
        public static Color ParseColorCode(this string code)
        {
            var hex = (code ?? "").Trim().TrimStart('#');
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return Color.Empty;
            return hex.Length == 6
                ? Color.FromArgb(255, (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255))
                : Color.FromArgb((int)(v & 255), (int)(v >> 24 & 255), (int)(v >> 16 & 255), (int)(v >> 8 & 255));
        }
    }
}
