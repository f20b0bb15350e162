/*
 * Renders a live activity heatmap from the injected ActivityMeter: each render takes a fresh
 * snapshot and draws a header, a minute axis, one row of per-second cells per lane and a footer
 * with peak and total. A timer started in OnInitialized requests a re-render every 500 ms, so each
 * repaint shows a new snapshot, and Dispose stops that timer. Cell markup is built as one raw HTML
 * string per lane by BuildCells. Its brightness is scaled against that lane's own busiest second,
 * and its tooltip time is worked back from the snapshot's head second.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components.Rendering;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

public class ActivityView : ComponentBase, IDisposable
{
    /// <summary>
    /// Repaint timer. It is created in OnInitialized and released in Dispose; it stays null if the
    /// component is disposed before initialization.
    /// </summary>
    private System.Threading.Timer? _tick;

    [Inject]
    private ActivityMeter Meter { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddMarkupContent(2, "<div class=\"view-label\">MINETIA · ROLLING ACTIVITY HEATMAP</div>\n    ");
        builder.AddMarkupContent(3, "<h1 class=\"view-title\">Activity</h1>\n    ");
        builder.AddMarkupContent(4, "<p class=\"view-sub\">One lane per object — every streaming symbol (keyed by account × wire id), each session leg,\n    depth updates and order/exec flow — gridded into 1-second buckets across the last 5 minutes. Cell brightness =\n    events that object saw that second: a dark streak is a stall, a bright band is a burst. Read-side only; every\n    event already flows through the tick / depth / exec / journal firehose — nothing new goes on the wire, nothing is persisted.</p>");

        // Taken once per render so the lane count, axis, rows and footer all describe the same
        // moment.
        ActivitySnapshot snap = Meter.Snapshot();
        // With no lanes, only the empty-state hint is rendered and the heatmap container is
        // skipped entirely.
        if (snap.Lanes.Count == 0)
        {
            builder.AddMarkupContent(5, "<div class=\"empty\">no activity yet — connect an account and subscribe symbols to populate the heatmap</div>");
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "hm");

            // Header strip
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "hm-top");
            builder.AddMarkupContent(10, "<span class=\"seg\">Activity heatmap</span>\n                ");
            builder.AddMarkupContent(11, "<span class=\"seg\">window <span class=\"v\">last 5m</span></span>\n                ");
            builder.AddMarkupContent(12, "<span class=\"seg\">bucket <span class=\"v\">1s</span></span>\n                ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "seg");
            builder.AddContent(15, "lanes ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "v");
            builder.AddContent(18, snap.Lanes.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");
            builder.AddMarkupContent(20, "<span class=\"rd\">hover a cell for its <b>UTC second</b> + event count</span>");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n            ");

            // Minute ticks along the time axis
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "hm-axis");
            for (int minute = 0; minute <= 5; minute++)
            {
                // Position of each minute mark as a fraction of the window, with now at the right
                // edge. With Buckets = 300, minute 0 gives 1.0 and minute 5 gives 0.
                double frac = (double)(snap.Buckets - minute * 60) / snap.Buckets;
                string left = frac.ToString("0.####", CultureInfo.InvariantCulture);
                builder.OpenElement(24, "span");
                // The fraction is applied only to the width to the right of a 132px strip, so
                // ticks line up with the cell area rather than the lane labels.
                builder.AddAttribute(25, "style", "left:calc(132px + " + left + " * (100% - 132px))");
                builder.AddContent(26, minute == 0 ? "now" : $"-{minute}:00");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n            ");

            // One row per lane
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "hm-rows");
            foreach (ActivityLaneSnapshot lane in snap.Lanes)
            {
                // Sequence numbers inside the loop are the same on every iteration, as the
                // render-tree diff expects for repeated content.
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "hm-lane");
                // Sets a per-lane CSS custom property that the color-mix in every cell reads, so
                // each lane's cells take its kind's colour.
                builder.AddAttribute(32, "style", "--lane:" + Colour(lane.Kind));

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "hm-lbl");
                builder.AddMarkupContent(35, "<span class=\"k\"></span>\n                            ");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "nm");
                builder.AddContent(38, lane.Label);
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n                            ");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "ct");
                builder.AddContent(42, lane.Current);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                        ");

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "hm-cells");
                // The cells arrive as a MarkupString, so they are inserted as raw HTML rather than
                // as escaped text.
                builder.AddContent(46, BuildCells(lane, snap.HeadSecondUnix));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.AddMarkupContent(47, "<div class=\"hm-cursor\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");

            // Footer: peak, total and the intensity legend
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "hm-foot");
            builder.OpenElement(51, "span");
            builder.AddContent(52, "peak ");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "g");
            builder.AddContent(55, snap.Peak);
            builder.CloseElement();
            builder.AddContent(56, " ev/s");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                ");
            builder.OpenElement(58, "span");
            builder.AddContent(59, "total ");
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "style", "color:var(--fg2)");
            // The invariant culture fixes the thousands separator, so 12345 always shows as
            // 12,345.
            builder.AddContent(62, snap.Total.ToString("#,##0", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddContent(63, " ev in window");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                ");
            // The legend stops run from 4% to 100%, the same range BuildCells uses, with 4% for an
            // idle second.
            builder.AddMarkupContent(65, "<span class=\"scale\">idle\n                    <i style=\"background:color-mix(in srgb,var(--acc-teal) 4%,transparent)\"></i>\n                    <i style=\"background:color-mix(in srgb,var(--acc-teal) 22%,transparent)\"></i>\n                    <i style=\"background:color-mix(in srgb,var(--acc-teal) 45%,transparent)\"></i>\n                    <i style=\"background:color-mix(in srgb,var(--acc-teal) 72%,transparent)\"></i>\n                    <i style=\"background:color-mix(in srgb,var(--acc-teal) 100%,transparent)\"></i>\n                busy</span>");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Unmatched kinds fall back to the accent colour, the same as Depth.
    /// </summary>
    private static string Colour(ActivityKind k) => k switch
    {
        ActivityKind.MarketData => "var(--acc-teal)",
        ActivityKind.Session  => "var(--pnl-long)",
        ActivityKind.Depth    => "var(--accent)",
        ActivityKind.Order    => "var(--pnl-short)",
        _                     => "var(--accent)",
    };

    /// <summary>One CSS <c>color-mix</c> cell per second per lane (denominator = the hottest cell in this frame,
    /// zero stays at a barely-there 4% so the grid doesn't strobe on idle lanes).</summary>
    private MarkupString BuildCells(ActivityLaneSnapshot lane, long headSec)
    {
        int n = lane.Counts.Length;
        // Starting at 1 keeps the division below from being zero when every count in the lane is
        // zero.
        int peak = 1;
        for (int i = 0; i < n; i++) if (lane.Counts[i] > peak) peak = lane.Counts[i];
        // Capacity is a rough per-cell size estimate, so appends seldom need to regrow the buffer.
        var sb = new StringBuilder(n * 96);
        // The label is encoded here because it goes into a title attribute inside raw markup,
        // which the renderer will not escape.
        string label = WebUtility.HtmlEncode(lane.Label);
        for (int i = 0; i < n; i++)
        {
            int c = lane.Counts[i];
            // A zero count stays at 4%, and any nonzero count maps linearly onto 10–100%. With a
            // lane peak of 20, a count of 10 gives 10 + 45 = 55 and a count of 20 gives 100.
            int intensity = c <= 0 ? 4 : (int)Math.Round(10 + 90 * Math.Min(1.0, (double)c / peak));
            // The last index is the head second. With n = 300, index 0 is 299 seconds before head.
            int secAgo = n - 1 - i;
            // The time is derived from the head second, not from the wall clock, so tooltips match
            // the snapshot even if rendering lags.
            string when = DateTimeOffset.FromUnixTimeSeconds(headSec - secAgo).UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            sb.Append("<i style=\"background:color-mix(in srgb,var(--lane) ").Append(intensity)
              .Append("%,transparent)\" title=\"")
              .Append(label).Append(" · ").Append(when).Append(" UTC · ").Append(c).Append(" ev\"></i>");
        }
        // All cells of a lane go out as one string, so the render tree holds one node per lane
        // instead of one per second.
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// The timer callback runs off the render thread. InvokeAsync moves StateHasChanged onto the
    /// component's dispatcher before it runs.
    /// </summary>
    protected override void OnInitialized()
    {
        // Buckets roll every second; repainting twice a second keeps the grid moving smoothly.
        _tick = new System.Threading.Timer(
            _ => InvokeAsync(StateHasChanged), null, dueTime: 500, period: 500);
    }

    /// <summary>
    /// Stops further repaint requests once the component is removed, so the timer no longer calls
    /// StateHasChanged on a disposed component.
    /// </summary>
    public void Dispose() => _tick?.Dispose();
}
