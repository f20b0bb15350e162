/*
 * Renders a button showing the current value that opens a searchable popover list and reports the
 * chosen string through ValueChanged. Toggle snapshots the candidate list, filters it and asks JS
 * for viewport coordinates and outside-click watching. Typing re-runs ApplyFilter, which ranks
 * matches with Score. Keys, clicks and the JS callback all end in Close or ClosePopover, which
 * clear _open. _all, _filtered, _query and _hi are shared state that every handler keeps
 * consistent: _hi is an index into _filtered and is reset whenever the filter changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MineTia.Ui;

/// Searchable symbol picker — a button that opens a filterable dropdown.
/// Bind with `Value="@x" ValueChanged="(v) => x = v"`. The
/// popover is rendered fixed-position to escape the toolbar's
/// `overflow-x` clipping (download/search icon column).
public class SymbolPicker : ComponentBase, IDisposable
{
    /// <summary>
    /// Read only when Toggle opens the popover, so changes while it is open show up on the next
    /// opening.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Symbols { get; set; } = Array.Empty<string>();
    /// Fallback / container-style source. If `Source` is set and returns a
    /// non-null list, it wins — that's how the toolbar gets the
    /// stable-key approved + downloaded symbol list. `Symbols` is still
    /// honoured when `Source` returns null (e.g. test fixtures).
    [Parameter] public Func<IReadOnlyList<string>>? Source { get; set; }
    [Parameter] public string  Placeholder { get; set; } = "select symbol…";
    [Parameter] public string  SearchPlaceholder { get; set; } = "Search symbols…";

    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// Allow committing a free-text value (not in `Symbols`) — useful for
    /// ad-hoc symbols. Charting needs this so the chart switch picks up
    /// non-approved symbols too.
    [Parameter] public bool AllowFreeText { get; set; }

    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// Appended as-is after "sympick-btn ".
    /// </summary>
    [Parameter] public string ButtonClass { get; set; }

    [Inject] IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Gates the whole popover subtree; the backdrop, search box, list and footer exist only while
    /// it is true.
    /// </summary>
    bool _open;
    /// <summary>
    /// One-shot request to focus the search input, consumed in OnAfterRenderAsync once the input
    /// has been rendered.
    /// </summary>
    bool _focus;
    string _query = "";
    /// <summary>
    /// Index into _filtered of the keyboard/hover highlight; not an index into _all.
    /// </summary>
    int _hi;
    // Popover coords (viewport-fixed, anchored to the button rect, clamped
    // by popover.js to the viewport). Owner measures + applies + watches
    // for outside-click / Esc / resize.
    string _popStyle = "";
    ElementReference _input;
    ElementReference _btn;
    DotNetObjectReference<SymbolPicker>? _selfRef;
    /// <summary>
    /// Caps rendered rows; the footer still reports the full _all count, e.g. "250 / 4000".
    /// </summary>
    const int MaxRows = 250;
    const int PopW = 288;   // pop is min-width 18rem = 288px
    const int PopH = 372;   // target; popover.js clamps by available space.

    /// <summary>
    /// Snapshot taken when the popover opens; _filtered is always derived from it.
    /// </summary>
    List<string> _all = new();
    List<string> _filtered = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sympick " + (Disabled ? "disabled" : null));
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "sympick-btn " + ButtonClass);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Toggle));
        // Stops the toggle click from bubbling to ancestor click handlers.
        WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(builder, 6, "onclick", true);
        builder.AddAttribute(7, "disabled", Disabled);
        builder.AddElementReferenceCapture(8, value => _btn = value);
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "sympick-cur " + (string.IsNullOrEmpty(Value) ? "ph" : null));
        builder.AddContent(11, string.IsNullOrEmpty(Value) ? Placeholder : Value);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cx");
        builder.AddContent(15, _open ? "▴" : "▾");
        builder.CloseElement();
        builder.CloseElement();
        if (_open)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sympick-backdrop");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n    ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sympick-pop");
            builder.AddAttribute(22, "style", _popStyle);
            // Keeps clicks inside the popover from bubbling to ancestor handlers.
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(builder, 23, "onclick", true);
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "sympick-search");
            builder.AddContent(26, Icons.Search(12, null));
            builder.AddMarkupContent(27, "\n        ");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "placeholder", SearchPlaceholder);
            builder.AddAttribute(30, "spellcheck", "false");
            builder.AddAttribute(31, "autocomplete", "off");
            builder.AddAttribute(32, "value", _query);
            builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.AddAttribute(34, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddElementReferenceCapture(35, value => _input = value);
            builder.CloseElement();
            if (_query.Length > 0)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "clr");
                builder.AddAttribute(38, "title", "Clear");
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Clear));
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(builder, 40, "onclick", true);
                builder.AddMarkupContent(41, "✕");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n      ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "sympick-list");
            if (_filtered.Count == 0)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "sympick-empty");
                // Tells apart an empty source from a query that matched nothing.
                builder.AddContent(47, _all.Count == 0 ? "no symbols available" : "no match for \"" + _query + "\"");
                builder.CloseElement();
            }
            else
            {
                for (int i = 0; i < _filtered.Count; i++)
                {
                    // Copies the loop variable because the lambdas below capture it, and a
                    // for-loop counter is one variable shared by all iterations.
                    int idx = i;
                    string sym = _filtered[i];
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "sympick-item " + (idx == _hi ? "hi" : null) + " " + (sym == Value ? "sel" : null));
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Pick(sym)));
                    // Hover moves the same highlight the arrow keys use, so Enter then picks the
                    // hovered row.
                    builder.AddAttribute(51, "onmouseenter", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _hi = idx; }));
                    builder.AddContent(52, Highlight(sym));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n      ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "sympick-foot");
            builder.OpenElement(56, "span");
            // Shows matches versus total, for example "12 / 300".
            builder.AddContent(57, _filtered.Count);
            builder.AddContent(58, " / ");
            builder.AddContent(59, _all.Count);
            builder.CloseElement();
            builder.AddMarkupContent(60, "<span>↑↓ move · ⏎ pick · esc</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    async Task Toggle()
    {
        if (Disabled) return;
        if (_open) { await Close(); return; }
        // Source wins when it returns non-null; otherwise Symbols, then an empty list.
        _all = (Source?.Invoke() ?? Symbols ?? Array.Empty<string>()).ToList();
        _query = ""; ApplyFilter();
        // Starts the highlight on the current value. FindIndex returns -1 when Value is absent,
        // which clamps to 0. For example, with ["AAPL","MSFT"] and Value "MSFT", _hi becomes 1.
        _hi = Math.Max(0, _filtered.FindIndex(s => s == Value));
        try
        {
            _popStyle = await Js.InvokeAsync<string>("obvetoPop.anchor", _btn, PopW, PopH);
            _selfRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("obvetoPop.watch", _selfRef);
        }
        catch
        {
            // Without JS the picker won't get dismiss-on-outside-click, but
            // it still works via its own backdrop. Render with no coords
            // (positioned by CSS at top-left of nearest .sympick).
            _popStyle = "";
        }
        _open = true;
        // Focus can only happen after this render creates the input, so it is deferred to
        // OnAfterRenderAsync.
        _focus = true;
    }

    async Task Close()
    {
        _open = false;
        // Failures are swallowed so closing still works when JS is unavailable.
        try { await Js.InvokeVoidAsync("obvetoPop.unwatch"); } catch { }
    }

    /// Called from JS on outside-click / Esc / resize — keeps C# state in
    /// sync with the DOM without a re-render dance.
    [JSInvokable]
    public void ClosePopover()
    {
        _open = false;
        // Needed because this call arrives from JS rather than through a Blazor event handler,
        // which would trigger a re-render by itself.
        StateHasChanged();
    }

    /// <summary>
    /// Releases the reference created lazily in Toggle; it is null if the popover was never opened
    /// with JS available.
    /// </summary>
    public void Dispose() => _selfRef?.Dispose();

    /// <summary>
    /// Each keystroke re-filters and moves the highlight to the top row, so _hi stays in range for
    /// the new list.
    /// </summary>
    void OnInput(ChangeEventArgs e) { _query = e.Value?.ToString() ?? ""; ApplyFilter(); _hi = 0; }
    void Clear() { _query = ""; ApplyFilter(); _hi = 0; }

    async Task Pick(string sym)
    {
        // Closes first, so picking the already-selected symbol still dismisses the popover.
        await Close();
        if (sym == Value) return;
        // Sets the local Value so the button label updates before the parent re-renders with the
        // bound value.
        Value = sym;
        await ValueChanged.InvokeAsync(sym);
    }

    async Task OnKey(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
                // Wraps around: with 3 rows, _hi 2 becomes 0.
                if (_filtered.Count > 0) _hi = (_hi + 1) % _filtered.Count;
                break;
            case "ArrowUp":
                // Adds Count before the modulo to avoid a negative index: with 3 rows, _hi 0
                // becomes (0 - 1 + 3) % 3 = 2.
                if (_filtered.Count > 0) _hi = (_hi - 1 + _filtered.Count) % _filtered.Count;
                break;
            case "Enter":
                // Every path that changes _filtered also keeps _hi in range, so whenever rows
                // exist Enter picks a row. Free text is committed only when nothing matched.
                if (_hi >= 0 && _hi < _filtered.Count) await Pick(_filtered[_hi]);
                else if (AllowFreeText && _query.Trim().Length > 0) await Pick(_query.Trim());
                break;
            case "Escape":
                await Close();
                break;
        }
    }

    void ApplyFilter()
    {
        var q = _query.Trim();
        // An empty query keeps source order, capped at MaxRows.
        if (q.Length == 0) { _filtered = _all.Take(MaxRows).ToList(); return; }
        // Drops non-matches (score 0) and sorts by score descending, then by case-insensitive
        // name, keeping at most MaxRows.
        _filtered = _all
            .Select(s => (s, score: Score(s, q)))
            .Where(t => t.score > 0)
            .OrderByDescending(t => t.score)
            .ThenBy(t => t.s, StringComparer.OrdinalIgnoreCase)
            .Take(MaxRows)
            .Select(t => t.s)
            .ToList();
    }

    /// <summary>
    /// Ranks a case-insensitive substring match by where it falls. With q "aa": "AA" scores 100,
    /// "AAPL" 80, "BRK.AA" 60 because '.' precedes the match, "BAA" 40, and "MSFT" 0.
    /// </summary>
    static int Score(string sym, string q)
    {
        var idx = sym.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return 0;
        // Containment plus equal length means the whole symbol matched.
        if (sym.Length == q.Length) return 100;   // exact
        if (idx == 0)               return 80;    // prefix
        // Safe to read idx - 1 here because idx == 0 returned above.
        if (!char.IsLetterOrDigit(sym[idx - 1])) return 60;  // word-start
        return 40;                                 // substring
    }

    MarkupString Highlight(string sym)
    {
        // Render `<b>` around the matched span so the user can see which
        // part they typed. Encode the rest to avoid HTML-injection from
        // weird symbol names.
        string Enc(string s) => System.Net.WebUtility.HtmlEncode(s);
        // Uses the same trimmed query and case-insensitive search as Score, so the bolded span is
        // the one that was ranked.
        var q = _query.Trim();
        var idx = q.Length == 0 ? -1 : sym.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        // An empty query or no match gives plain encoded text.
        if (idx < 0) return new MarkupString(Enc(sym));
        // For "BRK.AA" and query "aa" this yields "BRK.<b>AA</b>".
        return new MarkupString(
            Enc(sym.Substring(0, idx))
            + "<b>" + Enc(sym.Substring(idx, q.Length)) + "</b>"
            + Enc(sym.Substring(idx + q.Length)));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Clears the flag before awaiting so later renders don't refocus. Focus errors are
        // ignored.
        if (_focus) { _focus = false; try { await _input.FocusAsync(); } catch { } }
    }
}
