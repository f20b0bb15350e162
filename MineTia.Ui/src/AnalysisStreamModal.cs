/*
 * Renders a modal form that edits an analysis stream object in place: its name, display digits,
 * price mode and a list of series rows, each binding one account and one symbol. Every input and
 * click handler writes straight into the bound Stream and its AnalysisSeries rows, and nothing
 * reaches ConfigDb until Save or the second Delete click. Symbol lists for each row come from
 * SymbolsFor, which prefers the connected session's catalog and falls back to the persisted cache.
 * Save drops blank rows, rejects account+symbol duplicates, persists the stream, subscribes
 * symbols on Manual accounts, then closes with true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>Create / rename / delete an analysis stream + edit its symbol set.
/// The stream has a Name, the shared <c>Digits</c>, a price mode, and series
/// rows — color swatch &rarr; account &rarr; SymbolPicker &rarr; chart type
/// &rarr; remove. Every row is its own account+symbol, so duplicates (same
/// account&amp;symbol twice) are rejected at Save. Symbol catalogs are
/// cache-first: the account&apos;s live catalog while connected, else the
/// persisted <c>symbol_cache</c> — so the modal works with the account DOWN,
/// and a free-text symbol is always accepted on save.</summary>
public class AnalysisStreamModal : ComponentBase
{
    /// <summary>
    /// An Id of 0 marks a stream not yet saved: the header reads "New analysis stream" and the
    /// Delete button is not rendered.
    /// </summary>
    [Parameter] public AnalysisWatchlist Stream { get; set; } = new();
    /// <summary>
    /// Invoked with true after Save or Delete has written to the database, and with false from
    /// Cancel, the × button and an overlay click.
    /// </summary>
    [Parameter] public EventCallback<bool> OnClose { get; set; }
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Set by the first Delete click, which relabels the button "Confirm delete"; the next click
    /// performs the delete.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// Assigned only by Save when it finds a duplicate series, and rendered at the bottom of the
    /// body while non-null.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Rebuilt on each access from the sessions the manager holds, as strings because PopSelect
    /// items are strings; a row can still carry an account id that is not in this list.
    /// </summary>
    private IReadOnlyList<string> AccountIds =>
        Mgr.Sessions.Select(s => s.Account.Id.ToString()).ToList();
    /// <summary>
    /// Example: "42" with a session named Main shows "Main", with no session shows "#42"; a
    /// non-numeric id is shown unchanged.
    /// </summary>
    private string AccountLabel(string id) => long.TryParse(id, out var a)
        ? Mgr.Get(a)?.Account.Name ?? "#" + id : id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // A click on the dimmed overlay closes without saving.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync(false)));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        builder.AddAttribute(5, "style", "width:520px");
        // Stops clicks inside the dialog from bubbling to the overlay, which would otherwise close
        // it.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // head
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-head");
        builder.OpenElement(9, "h3");
        builder.AddContent(10, Stream.Id == 0 ? "New analysis stream" : "Analysis stream");
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "x");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync(false)));
        builder.AddMarkupContent(14, "×");
        builder.CloseElement();
        builder.CloseElement();

        // body
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "field");
        builder.AddMarkupContent(19, "<label>Name</label>");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "placeholder", "e.g. EURUSD x-venue");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(Stream.Name));
        // The binder updates Name on every keystroke, so the Save button's disabled state follows
        // the text as it is typed.
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, v => Stream.Name = v, Stream.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "field");
        builder.AddMarkupContent(26, "<label>Display digits <span class=\"hint2\">(shared y-axis precision)</span></label>");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "style", "width:90px");
        builder.AddAttribute(29, "value", Stream.Digits);
        // Uses onchange, so the value is applied only when committed; SetDigits clamps it and
        // ignores text that is not an integer.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDigits(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "field");
        builder.AddMarkupContent(33, "<label>Price display</label>");
        builder.OpenElement(34, "div");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "aw-pmode-seg");
        builder.OpenElement(37, "span");
        // Any PriceMode other than "mid", including null or empty, is shown as Bid / Ask.
        builder.AddAttribute(38, "class", Stream.PriceMode != "mid" ? "on" : null);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Stream.PriceMode = "bidask"; }));
        builder.AddContent(40, "Bid / Ask");
        builder.CloseElement();
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", Stream.PriceMode == "mid" ? "on" : null);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Stream.PriceMode = "mid"; }));
        builder.AddContent(44, "Mid");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "aw-pmode-note");
        // With Digits 5 this reads round((bid+ask)/2, 5), following the digits box live.
        builder.AddContent(47, Stream.PriceMode == "mid"
            ? $"one mid line per series — round((bid+ask)/2, {Stream.Digits})"
            : "two lines per series — bid solid, ask dim");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // series rows
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "aw-series-box");
        builder.AddMarkupContent(50, "<label>Series — symbol from any account, one color + type each</label>");
        for (var i = 0; i < Stream.Series.Count; i++)
        {
            // Copied per iteration so the remove lambda uses this row's index rather than the loop
            // variable's final value.
            var idx = i;
            // The handlers below capture this row object and mutate it directly.
            var s = Stream.Series[idx];
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "aw-series-row");

            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "aw-sw-picker");
            foreach (var key in AnalysisPalette.Keys)
            {
                builder.OpenElement(55, "span");
                // Adds "on" to the swatch matching the row's current color; other swatches get
                // only the base class.
                builder.AddAttribute(56, "class", "aw-swatch " + (s.Color == key ? "on" : null));
                builder.AddAttribute(57, "title", key);
                builder.AddAttribute(58, "style", "background:" + AnalysisPalette.Css(key));
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { s.Color = key; }));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenComponent<PopSelect>(60);
            builder.AddComponentParameter(61, "ButtonClass", "popsel-acct-btn");
            builder.AddComponentParameter(62, "Title", "Account");
            builder.AddComponentParameter(63, "Items", AccountIds);
            builder.AddComponentParameter(64, "Label", (Func<string, string>)AccountLabel);
            builder.AddComponentParameter(65, "Value", s.AccountId.ToString());
            builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetAccount(s, v)));
            builder.CloseComponent();

            builder.OpenComponent<SymbolPicker>(67);
            // Passed as a function so the picker evaluates it at use time, picking up a changed
            // AccountId without rebuilding the parameter.
            builder.AddComponentParameter(68, "Source", (Func<IReadOnlyList<string>>)(() => SymbolsFor(s.AccountId)));
            builder.AddComponentParameter(69, "Value", s.Symbol);
            // A cleared picker stores an empty symbol, which Save later drops.
            builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { s.Symbol = v ?? ""; }));
            builder.AddComponentParameter(71, "AllowFreeText", true);
            builder.CloseComponent();

            builder.OpenComponent<PopSelect>(72);
            builder.AddComponentParameter(73, "ButtonClass", "popsel-type-btn");
            builder.AddComponentParameter(74, "Title", "Series type");
            builder.AddComponentParameter(75, "Items", (IReadOnlyList<string>)ChartTypes);
            builder.AddComponentParameter(76, "Value", s.ChartType);
            // A null selection falls back to "step", the first entry of ChartTypes.
            builder.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { s.ChartType = v ?? "step"; }));
            builder.CloseComponent();

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "iconbtn");
            builder.AddAttribute(80, "title", "Remove series");
            // Removes by index, shifting every later row up by one.
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Stream.Series.RemoveAt(idx); }));
            builder.AddContent(82, Icons.X(11, null));
            builder.CloseElement();

            builder.CloseElement();
        }
        if (Stream.Series.Count == 0)
            builder.AddMarkupContent(83, "<div class=\"mdp-empty\">no series yet — add one below</div>");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", "btn");
        builder.AddAttribute(86, "style", "margin-top:8px;font-size:11.5px");
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSeries));
        builder.AddContent(88, "+ add series");
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "aw-modal-err");
            builder.AddContent(91, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        // foot
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "modal-foot");
        if (Stream.Id != 0)
        {
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn danger");
            builder.AddAttribute(96, "style", "margin-right:auto");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            builder.AddContent(98, _confirmDelete ? "Confirm delete" : "Delete stream");
            builder.CloseElement();
        }
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "class", "btn");
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync(false)));
        builder.AddContent(102, "Cancel");
        builder.CloseElement();
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "class", "btn primary");
        // The Save handler itself does not check the name, so this disabled flag is what blocks
        // saving a blank name.
        builder.AddAttribute(105, "disabled", string.IsNullOrWhiteSpace(Stream.Name));
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(107, "Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Symbol dropdown source for a row's account: the live catalog
    /// while the session is up, else the persisted last-known one — so the
    /// dropdown keeps working with the account down.</summary>
    private IReadOnlyList<string> SymbolsFor(long accountId)
    {
        var s = Mgr.Get(accountId);
        // A connected session with an empty catalog also falls back to the cache; names are sorted
        // case-insensitively so "eurusd" and "EURUSD" sit together.
        var catalog = (s is { CatalogCount: > 0 }) ? s.Catalog : Db.GetCachedSymbols(accountId);
        return catalog.Select(c => c.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Digits box: clamp 0–8.</summary>
    private void SetDigits(string? raw)
    {
        // Example: "12" becomes 8, "-3" becomes 0, "abc" leaves Digits unchanged.
        if (int.TryParse(raw, out var d)) Stream.Digits = Math.Clamp(d, 0, 8);
    }

    /// <summary>Switching a row's account resets its symbol (the old one may
    /// not exist on the new account); the dropdown repopulates on render.</summary>
    private void SetAccount(AnalysisSeries s, string? raw)
    {
        // Reselecting the same account keeps the symbol; only a different, parseable id resets it.
        if (long.TryParse(raw, out var id) && id != s.AccountId)
        {
            s.AccountId = id;
            s.Symbol = "";
        }
    }

    /// <summary>+ series: first account, palette color by index.</summary>
    private void AddSeries() => Stream.Series.Add(new AnalysisSeries
    {
        AccountId = Mgr.Sessions.FirstOrDefault()?.Account.Id ?? 0,
        Color = AnalysisPalette.Next(Stream.Series.Count),
    });

    private async Task Save()
    {
        // Blank rows are removed before the duplicate check, and stay removed even if Save then
        // stops on a duplicate.
        Stream.Series.RemoveAll(s => string.IsNullOrWhiteSpace(s.Symbol));
        // The key is account id plus upper-cased symbol, so "eurusd" and "EURUSD" on account 3
        // collide, while the same symbol on two accounts is allowed.
        var dup = Stream.Series.GroupBy(s => (s.AccountId, s.Symbol.ToUpperInvariant()))
                               .FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            // The message shows the spelling of the first row in the duplicate group; returning
            // here leaves the modal open with the error shown.
            _error = "duplicate series: " + dup.First().Symbol;
            return;
        }
        // Persisted before any subscription call, so a failed subscription cannot undo the save.
        Db.SaveAnalysisWatchlist(Stream);
        // Any series on a Manual account needs its symbol subscribed.
        foreach (var s in Stream.Series)
        {
            var acc = Mgr.Get(s.AccountId);
            // A null session (account not connected) compares unequal to Manual, so such series
            // are skipped without subscribing.
            if (acc?.Account.SubscribeMode == SubscribeMode.Manual)
                try { await Mgr.SetSymbolSubscriptionAsync(s.AccountId, s.Symbol, true); }
                catch { }
        }
        // True tells the caller the stream was saved.
        await OnClose.InvokeAsync(true);
    }

    private async Task Delete()
    {
        if (!_confirmDelete) { _confirmDelete = true; return; }  // two-step
        // Reached only on the second click, and the button exists only when Stream.Id is non-zero.
        Db.DeleteAnalysisWatchlist(Stream.Id);
        await OnClose.InvokeAsync(true);
    }

    /// <summary>
    /// Items of the series-type picker; "step" is also the fallback when the picker returns null.
    /// </summary>
    private static readonly string[] ChartTypes = { "step", "line", "area" };
}
