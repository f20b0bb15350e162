// Stand-in for the LightweightCharts.Blazor package: data items, ranges and series markers.
using System.Drawing;
using LightweightCharts.Blazor.Customization.Enums;

namespace LightweightCharts.Blazor.DataItems
{
    /// <summary>A point of a series at Time (epoch milliseconds for T = long).</summary>
    public abstract class SeriesData<T>
    {
        public T Time { get; set; } = default!;
    }

    public class SingleValueData<T> : SeriesData<T>
    {
        public double Value { get; set; }
    }

    public class LineData<T> : SingleValueData<T> { }

    public class AreaData<T> : SingleValueData<T> { }

    public class CandlestickData<T> : SeriesData<T>
    {
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
    }

    /// <summary>A marker drawn above or below the bar at Time.</summary>
    public class SeriesMarkerBar<T> : SeriesData<T>
    {
        public SeriesMarkerBarPosition Position { get; set; }
        public SeriesMarkerShape Shape { get; set; }
        public Color Color { get; set; }
        public string? Text { get; set; }
        public string? Id { get; set; }
    }
}

namespace LightweightCharts.Blazor.Models
{
    /// <summary>A range of bar indexes.</summary>
    public class LogicalRange
    {
        public double From { get; set; }
        public double To { get; set; }
    }

    /// <summary>A range of times (epoch milliseconds).</summary>
    public class TimeRange
    {
        public long From { get; set; }
        public long To { get; set; }
    }
}
