// Stand-in for the LightweightCharts.Blazor package: chart and series options, named as
// lightweight-charts names them (camelCase on the wire).
using System.Drawing;
using System.Text.Json.Serialization;
using LightweightCharts.Blazor.Customization.Enums;

namespace LightweightCharts.Blazor.Customization
{
    /// <summary>A JS function given by its global path, e.g. "lightweightChartsBlazor.msUtcTimeFormatter".</summary>
    public class JsDelegate(string jsFunctionPath)
    {
        [JsonPropertyName("__jsDelegate")] public string Path { get; } = jsFunctionPath;
    }
}

namespace LightweightCharts.Blazor.Customization.Enums
{
    /// <summary>
    /// This stub offers only three series types. lightweight-charts also draws Bar, Histogram and
    /// Baseline series.
    /// </summary>
    public enum SeriesType { Line, Area, Candlestick }
    [JsonConverter(typeof(JsonNumberEnumConverter<LineType>))]
    public enum LineType { Simple, WithSteps, Curved }
    public enum PriceFormatType { Price, Volume, Percent }
    public enum SeriesMarkerBarPosition { AboveBar, BelowBar, InBar }
    public enum SeriesMarkerShape { Circle, Square, ArrowUp, ArrowDown }
}

namespace LightweightCharts.Blazor.Customization.Chart
{
    public class ChartOptions
    {
        /// <summary>Times are epoch milliseconds; they are turned into the seconds lightweight-charts uses.</summary>
        public bool TimeInMilliseconds { get; set; }
        public bool? AutoSize { get; set; }
        public LocalizationOptions? Localization { get; set; }
        public LayoutOptions? Layout { get; set; }
        public GridOptions? Grid { get; set; }
        public PriceScaleOptions? RightPriceScale { get; set; }
        public TimeScaleOptions? TimeScale { get; set; }
    }

    public class LocalizationOptions
    {
        public Customization.JsDelegate? TimeFormatter { get; set; }
    }

    public class LayoutOptions
    {
        public SolidColor? Background { get; set; }
        public Color? TextColor { get; set; }
        public int? FontSize { get; set; }
        public string? FontFamily { get; set; }
        public bool? AttributionLogo { get; set; }
    }

    public class SolidColor
    {
        public string Type => "solid";
        public Color Color { get; set; }
    }

    public class GridOptions
    {
        public GridLineOptions? VertLines { get; set; }
        public GridLineOptions? HorzLines { get; set; }
        [JsonIgnore] public GridLineOptions? VerticalLines { get => VertLines; set => VertLines = value; }
        [JsonIgnore] public GridLineOptions? HorizontalLines { get => HorzLines; set => HorzLines = value; }
    }

    public class GridLineOptions
    {
        public Color? Color { get; set; }
    }

    public class PriceScaleOptions
    {
        public Color? BorderColor { get; set; }
    }

    public class TimeScaleOptions
    {
        public bool? TimeVisible { get; set; }
        public bool? SecondsVisible { get; set; }
        public Color? BorderColor { get; set; }
        public double? RightOffset { get; set; }
        public double? MinBarSpacing { get; set; }
    }
}

namespace LightweightCharts.Blazor.Customization.Series
{
    public class PriceFormatOptions
    {
        public PriceFormatType Type { get; set; }
        public int? Precision { get; set; }
        public double? MinMove { get; set; }
        [JsonIgnore] public double? MinimumMove { get => MinMove; set => MinMove = value; }
    }

    public class SeriesOptionsCommon
    {
        public PriceFormatOptions? PriceFormat { get; set; }
        public bool? PriceLineVisible { get; set; }
        public bool? LastValueVisible { get; set; }
    }

    public class LineStyleOptions : SeriesOptionsCommon
    {
        public Color? Color { get; set; }
        public int? LineWidth { get; set; }
        public LineType? LineType { get; set; }
        public bool? CrosshairMarkerVisible { get; set; }
    }

    public class AreaStyleOptions : SeriesOptionsCommon
    {
        public Color? LineColor { get; set; }
        public Color? TopColor { get; set; }
        public Color? BottomColor { get; set; }
        public int? LineWidth { get; set; }
        public bool? CrosshairMarkerVisible { get; set; }
    }

    public class CandlestickStyleOptions : SeriesOptionsCommon
    {
        public Color? UpColor { get; set; }
        public Color? DownColor { get; set; }
        public Color? BorderUpColor { get; set; }
        public Color? BorderDownColor { get; set; }
        public Color? WickUpColor { get; set; }
        public Color? WickDownColor { get; set; }
    }
}
