/*
 * Renders a FIX message inspector with three parts: a tab strip of message types and their counts,
 * a direction filter, and a scrollable sheet of logged messages read from MessageInspectorService.
 * Two fields drive every part of the render: the selected type and the direction. Clicking a tab
 * or a direction button changes one of them and re-renders the component. The "*" selection shows
 * a mixed stream with one decoded-preview column, while a specific type shows one column per tag
 * from FixTagSchema. The handler subscribed to the service's Changed event during initialization
 * is removed again in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

public class MessageInspectorView : ComponentBase, IDisposable
{
    [Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Inject] private MessageInspectorService Insp { get; set; } = default!;

    /// <summary>
    /// Holds either "*" or a MsgType value taken from Insp.TabTypes(); it is passed unchanged to
    /// Insp.Rows, FixTagSchema.For and FixCodec.MsgTypeName.
    /// </summary>
    private string _selected = "*";   // "*" = all types (mixed stream)
    /// <summary>
    /// VisibleRows compares against exactly these three strings, so any other value would filter
    /// out every row.
    /// </summary>
    private string _dir = "both";     // both | in | out
    /// <summary>
    /// Caps how many rows one render emits, counted after direction filtering.
    /// </summary>
    private const int MaxRows = 300;

    // Lead column header markup, precomputed once and injected raw.
    private readonly MarkupString LeadHeader = new(
        "<span class=\"lead-h c-t\">time</span><span class=\"lead-h c-d\">dir</span>" +
        "<span class=\"lead-h c-acct\">account</span><span class=\"lead-h c-leg\">leg</span>" +
        "<span class=\"lead-h c-seq\">seq</span>");

    // Column set for the pinned header: a fixed tag set for a FIX message type,
    // or none for the mixed "*" stream (which uses a single preview column).
    private IReadOnlyList<FixTagColumn> Columns =>
        _selected == "*" ? [] : FixTagSchema.For(_selected);

    /// <summary>
    /// The markup is built by hand, and each sequence number is fixed to its place in the code
    /// because Blazor's diff relies on that. Elements emitted inside loops therefore reuse the same
    /// numbers on every iteration, and any new element needs its own unused number rather than a
    /// renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mti");

        // Tabs
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mti-tabs");
        builder.OpenElement(6, "span");
        // The "All" tab is highlighted only when _selected is "*", and its badge shows the overall
        // total passed through Cap.
        builder.AddAttribute(7, "class", "mti-tab " + (_selected == "*" ? "sel" : null));
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select("*")));
        builder.AddMarkupContent(9, "<span class=\"mti-mt\"><b>All</b></span>\n                ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "mti-ct");
        builder.AddContent(12, Cap(Insp.TotalCount()));
        builder.CloseElement();
        builder.CloseElement();
        // There is one tab per type the service reports. The lambda captures the loop variable mt,
        // which is fresh per iteration, so each tab selects its own type.
        foreach (var mt in Insp.TabTypes())
        {
            var count = Insp.CountFor(mt);
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "mti-tab " + (_selected == mt ? "sel" : null));
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(mt)));
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mti-mt");
            builder.OpenElement(18, "b");
            builder.AddContent(19, FixCodec.MsgTypeName(mt));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n                    ");
            builder.OpenElement(21, "span");
            // The badge gets "hot" only when the type has at least one message; a type with a zero
            // count still gets a tab.
            builder.AddAttribute(22, "class", "mti-ct " + (count > 0 ? "hot" : null));
            builder.AddContent(23, Cap(count));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n\n        ");

        // Toolbar
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mti-toolbar");
        builder.AddMarkupContent(27, "<span class=\"lbl\">direction</span>\n            ");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "mti-seg");
        builder.OpenElement(30, "button");
        // Exactly one of the three buttons carries "on", the one matching _dir; "in" and "out"
        // also add a second class named after the direction.
        builder.AddAttribute(31, "class", _dir == "both" ? "on" : null);
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDir("both")));
        builder.AddContent(33, "both");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                ");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", _dir == "in" ? "on in" : null);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDir("in")));
        builder.AddContent(38, "rcvd");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", _dir == "out" ? "on out" : null);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDir("out")));
        builder.AddContent(43, "sent");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n            ");
        builder.AddMarkupContent(45, "<span class=\"lbl\" style=\"margin-left:6px\">window</span>\n            ");
        builder.AddMarkupContent(46, "<span class=\"lbl\" style=\"color:var(--fg2)\">last 1,000 / type</span>\n            ");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "mti-cap");
        // The caption mirrors the sheet layout chosen below: a mixed preview for "*", per-tag
        // columns otherwise.
        builder.AddContent(49, _selected == "*" ? "mixed types · decoded preview" : "one column per FIX tag");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n        ");

        // Sheet
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "mti-scroll");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "mti-hd");
        builder.AddContent(55, LeadHeader);
        // A specific type whose schema yields no columns also falls back to the preview layout.
        // The header and every row read this same flag, so they always agree on the layout.
        var preview = _selected == "*" || Columns.Count == 0;
        if (preview)
        {
            builder.AddMarkupContent(56, "<span class=\"c-prev lead-h\">msgtype · decoded preview</span>");
        }
        else
        {
            foreach (var col in Columns)
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "h c-tag " + (col.Numeric ? "num" : null));
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "tag");
                builder.AddContent(61, col.Tag);
                builder.CloseElement();
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "nm");
                builder.AddContent(64, col.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n            ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "mti-body");
        // Rows arrive in the order Insp.Rows yields them, filtered by direction and cut at
        // MaxRows.
        foreach (var row in VisibleRows())
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "mti-row " + (IsFresh(row) ? "fresh" : null));
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "c-t");
            // The stored UTC time is shown in the local time zone of the running process with
            // millisecond precision, for example "14:03:07.042".
            builder.AddContent(72, row.Utc.ToLocalTime().ToString("HH:mm:ss.fff"));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                        ");
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "c-d " + (row.Outbound ? "out" : "in"));
            builder.AddContent(76, row.Outbound ? "SENT" : "RCVD");
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n                        ");
            builder.OpenElement(78, "span");
            builder.AddAttribute(79, "class", "c-acct");
            builder.AddMarkupContent(80, "<span class=\"adot\"></span>");
            builder.AddContent(81, row.AccountName);
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                        ");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "c-leg");
            builder.AddContent(85, row.Leg);
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                        ");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "c-seq");
            // A sequence number of zero or below prints an em dash. Positive values use
            // current-culture grouping, so 1234 prints as "1,234" in a culture that groups with
            // commas.
            builder.AddContent(89, row.Seq > 0 ? row.Seq.ToString("n0") : "—");
            builder.CloseElement();
            if (preview)
            {
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "c-prev");
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "k");
                builder.AddContent(94, FixCodec.MsgTypeName(row.MsgType));
                builder.CloseElement();
                builder.AddContent(95, " ");
                builder.AddContent(96, row.Preview);
                builder.CloseElement();
            }
            else
            {
                foreach (var col in Columns)
                {
                    // row.Value returns null when the message lacks the tag, and that cell gets a
                    // dash instead of being left empty; tag 55 cells get the extra "sym" class.
                    var value = row.Value(col.Tag);
                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class",
                        "c-tag " + (col.Numeric ? "num" : null) + " " + (col.Tag == 55 ? "sym" : null));
                    if (value == null)
                        builder.AddMarkupContent(99, "<span class=\"dash\">—</span>");
                    else
                        builder.AddContent(100, FormatCell(value, col.Numeric));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        // Queries VisibleRows again for the empty-state message; Any stops at the first row that
        // passes the direction filter.
        if (!VisibleRows().Any())
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "style", "padding:30px;text-align:center;color:var(--fg-faint);font-size:11px");
            builder.AddMarkupContent(103, "\n                        no ");
            // For "*" the text reads "no messages in window"; otherwise the type name is inserted
            // before "messages".
            builder.AddContent(104, _selected == "*" ? "" : FixCodec.MsgTypeName(_selected) + " ");
            builder.AddMarkupContent(105, "messages in window\n                    ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n        ");
        builder.AddMarkupContent(107, "<div class=\"tk-note\">rolling window · newest first · last 1,000 per MsgType across all accounts &amp; legs · credentials (553/554) masked</div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    // "All" pseudo-tab first (no per-type need for columns), then one tab per
    // MsgType observed; counts capped at the 1,000/type window.
    private void Select(string mt) { _selected = mt; StateHasChanged(); }
    /// <summary>
    /// Both SetDir and Select call StateHasChanged so the sheet re-renders with the new filter or
    /// type.
    /// </summary>
    private void SetDir(string d) { _dir = d; StateHasChanged(); }

    /// <summary>
    /// "both" passes every entry, "in" only entries whose Outbound is false, and "out" only those
    /// whose Outbound is true. Take runs after the filter, so choosing "in" still shows up to 300
    /// received messages, not just the received ones among the first 300 rows.
    /// </summary>
    private IEnumerable<AccountFixLogEntry> VisibleRows()
        => Insp.Rows(_selected)
               .Where(e => _dir == "both" || (_dir == "in" && !e.Outbound) || (_dir == "out" && e.Outbound))
               .Take(MaxRows);

    // Capacity label tops out at the window size, never "1000+".
    private static string Cap(int n) => n >= 1000 ? "1000" : n.ToString();

    /// <summary>
    /// A row counts as fresh for 500 ms after its timestamp, measured when it is rendered. For
    /// example, an entry stamped 300 ms ago gets "fresh", and the class only drops on a later
    /// render, so something must trigger a re-render after the 500 ms mark.
    /// </summary>
    private static bool IsFresh(AccountFixLogEntry e) => (DateTime.UtcNow - e.Utc).TotalMilliseconds < 500;

    // Compact numeric formatting for the columnar sheet (ints as-is, decimals
    // trimmed to 5 dp); non-numeric tags pass through as the raw value.
    private static string FormatCell(string v, bool numeric)
    {
        // NumberStyles.Any with the invariant culture accepts forms such as "1e3" or "1,000".
        // Whole values below 1e15 go through the long cast and print with current-culture
        // grouping, so "12345" becomes "12,345". Fractional values round to at most five decimals,
        // so "1.2345678" becomes "1.23457". The 1e15 bound keeps the cast to long in range.
        if (numeric && double.TryParse(v, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
            return d == Math.Floor(d) && Math.Abs(d) < 1e15
                ? ((long)d).ToString("n0")
                : d.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        // Non-numeric columns, and numeric ones whose text fails to parse, return the raw string
        // unchanged.
        return v;
    }

    protected override void OnInitialized()
    {
        // Pairs with the removal in Dispose, so the handler is attached only for the component's
        // lifetime.
        Insp.Changed += OnChanged;
    }
    /// <summary>
    /// InvokeAsync queues StateHasChanged onto the component's dispatcher, so it runs there
    /// whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        // Delegate removal matches by target and method. This detaches the handler added in
        // OnInitialized even though each method-group conversion creates a new delegate.
        Insp.Changed -= OnChanged;
    }
}
