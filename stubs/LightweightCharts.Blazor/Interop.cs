// Stand-in for the LightweightCharts.Blazor package: the JS module and the JSON the options and data
// travel as (camelCase, colors as rgba, nulls left out, derived types written whole).
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.JSInterop;

namespace LightweightCharts.Blazor;

internal sealed class LightweightChartsInterop
{
    private static LightweightChartsInterop? _loaded;
    public IJSObjectReference Module { get; private init; } = default!;

    public static async Task<LightweightChartsInterop> LoadAsync(IJSRuntime js) =>
        _loaded ??= new() { Module = await js.InvokeAsync<IJSObjectReference>("import", "./_content/LightweightCharts.Blazor/lwc-blazor.js") };

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new ColorConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The value as JSON text, written with its runtime type.</summary>
    public static string Json(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    private sealed class ColorConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();
        public override void Write(Utf8JsonWriter writer, Color c, JsonSerializerOptions options) =>
            writer.WriteStringValue(c.IsEmpty ? "transparent" : $"rgba({c.R},{c.G},{c.B},{(c.A / 255.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})");
    }
}
