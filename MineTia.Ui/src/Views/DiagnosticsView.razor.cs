using System.Text;
using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Diagnostics — live host health (CPU / GPU / memory / network gauges), a hardware
/// inventory strip, and a thread explorer showing the threads the trader owns: the per-account session
/// run-loops + heartbeat loops and the CLR ThreadPool threads it holds (busy vs idle-available). Read-side
/// diagnostics only — nothing on the FIX wire, nothing persisted.
/// </summary>
public partial class DiagnosticsView : IDisposable
{
    [Inject] private SystemMonitor Sys { get; set; } = default!;

    private int _tab;   // 0 Owned · 1 Pool · 2 All process

    protected override void OnInitialized() => Sys.Changed += OnChanged;
    /// <summary>
    /// Changed may fire off the render thread, so the re-render is marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private IReadOnlyList<ThreadInfo> Rows(SystemSnapshot s) => _tab switch
    {
        1 => s.Pool,
        2 => s.Process,
        _ => s.Owned,
    };

    // ----- render helpers ---------------------------------------------------

    private static string Pct(double v)
        => Math.Clamp(v, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private static string BarCls(double v, double warn, double hot)
        => v > hot ? "f hot" : v > warn ? "f warn" : "f";

    /// <summary>Inline spark bars for a rolling history ring.</summary>
    private MarkupString Spark(double[] ring)
    {
        // An empty ring renders nothing; this also keeps Max from throwing on an empty sequence.
        if (ring.Length == 0) return (MarkupString)"";
        // Floor of 1 keeps the divisor positive, so an all-zero ring gives no division by zero and
        // small values are not stretched to full height.
        var max = Math.Max(1, ring.Max());
        var sb = new StringBuilder();
        foreach (var v in ring)
        {
            // Bars scale to 20px against the ring's peak, with a 2px floor so zero samples stay
            // visible; e.g. 5 of max 10 gives 10px.
            var h = Math.Max(2, (int)Math.Round(v / max * 20));
            sb.Append("<span class=\"b\" style=\"height:").Append(h).Append("px\"></span>");
        }
        return (MarkupString)sb.ToString();
    }

    private static string Uptime(double secs)
    {
        var ts = TimeSpan.FromSeconds(secs);
        // Hours are whole TotalHours, so 26.5h shows "26h 30m" rather than wrapping at a day.
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" :
               ts.TotalMinutes >= 1 ? $"{ts.Minutes}m {ts.Seconds}s" : $"{ts.Seconds}s";
    }

    /// <summary>
    /// Unhooking stops the monitor from keeping this disposed view alive and re-rendering it.
    /// </summary>
    public void Dispose() => Sys.Changed -= OnChanged;
}
