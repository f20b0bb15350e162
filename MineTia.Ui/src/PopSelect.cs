using LightweightCharts.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MineTia.Ui;

/// <summary>Popover-anchored select for views that WANT the chart rescaled while it's open (the
/// library moves its a11y proxy buttons when the terminal relayouts, which blinds PickerSelect's
/// open-time snapshot). Same look as PopMenu — the portaled sympick chrome — but the options are
/// plain values rendered with <see cref="Label"/> (no icons, no deferred factories), with an
/// optional inline filter box (<see cref="Searchable"/>) for long single-column menus. Used by
/// the Executions symbol filter; latency-critical bulk tables keep PickerSelect.</summary>
public class PopSelect : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;

    [Parameter] public IReadOnlyList<string> Items { get; set; } = Array.Empty<string>();
    [Parameter] public Func<string, string> Label { get; set; } = null!;
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "select…";
    [Parameter] public bool Searchable { get; set; }      // inline filter box atop the list
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? ButtonClass { get; set; }
    [Parameter] public string? Title { get; set; }

    private bool _open;
    private string _query = "";
    private ElementReference _btn;
    private string _popStyle = "";
    private DotNetObjectReference<PopSelect>? _selfRef;
    private const int PopW = 200;

    /// <summary>
    /// Sequence numbers are fixed constants for render-tree diffing. The loop reuses 40–43 for
    /// every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null fragment concatenates as empty, leaving only a trailing space.
        builder.AddAttribute(1, "class", "sympick popsel " + (Disabled ? "disabled" : null));

        // Trigger button: current label (or placeholder) plus an open/closed caret.
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "sympick-btn " + ButtonClass);
        builder.AddAttribute(5, "title", Title);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // This keeps the toggle click from bubbling to ancestor click handlers.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(9, "disabled", Disabled);
        builder.AddElementReferenceCapture(10, r => _btn = r);
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "sympick-cur " + (string.IsNullOrEmpty(Value) ? "ph" : null));
        builder.AddContent(13, string.IsNullOrEmpty(Value) ? Placeholder : LabelFor(Value));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "cx");
        builder.AddContent(17, _open ? "▴" : "▾");
        builder.CloseElement();
        builder.CloseElement();

        if (_open)
        {
            // Click-away backdrop closes the panel.
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "sympick-backdrop");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n    ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "sympick-pop popsel-pop");
            builder.AddAttribute(24, "style", _popStyle);
            // Clicks inside the panel stop here, so they never reach ancestor handlers.
            builder.AddEventStopPropagationAttribute(25, "onclick", true);

            if (Searchable)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "sympick-search");
                builder.AddContent(28, Icons.Search(12, null));
                builder.AddMarkupContent(29, "\n          ");
                builder.OpenElement(30, "input");
                builder.AddAttribute(31, "placeholder", "Search…");
                builder.AddAttribute(32, "spellcheck", "false");
                builder.AddAttribute(33, "autocomplete", "off");
                builder.AddAttribute(34, "value", _query);
                builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
                builder.AddAttribute(36, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "sympick-list");
            var shown = Filtered;
            if (shown.Count == 0)
            {
                builder.AddMarkupContent(39, "<div class=\"sympick-empty\">no options</div>");
            }
            else
            {
                foreach (var item in shown)
                {
                    var v = item;
                    builder.OpenElement(40, "div");
                    // Ordinal comparison. A null Value highlights no row.
                    builder.AddAttribute(41, "class", "sympick-item " + (v == Value ? "sel" : null));
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(v)));
                    builder.AddContent(43, LabelFor(v));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Unlabeled items show their value — a null Label must never throw mid-render
    /// (a throw mid-open strands the panel with no working close path).</summary>
    private string LabelFor(string v) => Label?.Invoke(v) ?? v;

    /// <summary>
    /// Matching runs against the label, not the raw value, and is case-insensitive. A
    /// whitespace-only query shows every item. Each access builds a new list.
    /// </summary>
    private List<string> Filtered =>
        _query.Trim().Length == 0 ? Items.ToList()
        : Items.Where(i => LabelFor(i).Contains(_query.Trim(),
              StringComparison.OrdinalIgnoreCase)).ToList();

    private async Task Toggle()
    {
        if (Disabled) return;
        if (_open) { await Close(); return; }
        // Each open starts with an empty filter.
        _query = "";
        // Popover height includes the filter box when searchable (34px); without it the
        // panel would clip its last rows until the (unawaited) search field rendered in.
        int popH = (Searchable ? 34 : 0) + Math.Min(Items.Count, 12) * 26 + 10;
        try
        {
            _popStyle = await Js.InvokeAsync<string>("obvetoPop.anchor", _btn, PopW, popH);
            // Close the moment the chart rescales (terminal drag), not after it.
            _selfRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("obvetoPop.watch", _selfRef);
        }
        catch
        {
            _popStyle = ""; // anchor unavailable: CSS fallback open-upward
        }

        // The panel opens only after the anchor round-trip, so its first render already has the
        // computed style. It opens even when the JS calls threw.
        _open = true;
    }

    private async Task Close()
    {
        _open = false;
        // The panel is already marked closed before unwatch, so a failing JS call cannot leave it
        // open.
        try { await Js.InvokeVoidAsync("obvetoPop.unwatch"); } catch { }
    }

    /// <summary>Called by obvetoPop.watch when the chart rescales; close without another
    /// anchor round-trip — the geometry is about to change again anyway.</summary>
    [JSInvokable]
    public void ClosePopover()
    {
        // This is invoked from JS outside any Blazor event handler, so nothing re-renders without
        // the explicit StateHasChanged.
        _open = false;
        StateHasChanged();
    }

    private void OnInput(ChangeEventArgs e) => _query = e.Value?.ToString() ?? "";

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Escape from either the button or the search box closes the panel. It does nothing when
        // already closed.
        if (e.Key == "Escape" && _open) await Close();
    }

    private async Task Pick(string v)
    {
        // Close runs before the early return, so picking the current value still closes the panel
        // but skips the notification.
        await Close(); // release watch/portal BEFORE notifying the parent's re-render
        if (v == Value) return;
        // The local copy updates the button label right away, before the parent passes the new
        // Value back down.
        Value = v;
        await ValueChanged.InvokeAsync(v);
    }

    /// <summary>An open panel's rescale watch is released before the reference it calls.</summary>
    public void Dispose()
    {
        if (_open) _ = Close();
        _selfRef?.Dispose();
    }
}
