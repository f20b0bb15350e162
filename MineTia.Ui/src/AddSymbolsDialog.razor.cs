/*
 * A Blazor dialog that lets the user tick symbols from one FIX account's catalog and append them
 * to a watchlist. The account starts as the watchlist's own account, or the first session's
 * account when that is zero. The catalog comes from the live session when it holds entries, and
 * from the database cache otherwise. A search filter and the watchlist's existing entries narrow
 * what is listed, and checkbox changes fill a case-insensitive picked set. Add saves each pick,
 * subscribes it on manual-mode sessions, then raises OnClose; the markup is built by hand across
 * three helpers whose sequence numbers continue from one to the next.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>Add symbols to one watchlist — searchable picker over the selected account's catalog,
/// with multi-select.</summary>
public class AddSymbolsDialog : ComponentBase
{
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Parameter] public Watchlist Watchlist { get; set; } = new();
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// The account whose catalog is listed and under which picks are saved; stays 0 when the
    /// watchlist has no account and no session exists.
    /// </summary>
    private long _accountId;
    private string _filter = "";
    /// <summary>
    /// Case-insensitive, so "eurusd" and "EURUSD" count as one pick.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: AccountId 0 with sessions whose accounts have Ids 5 and 8 gives 5; AccountId 0 with
    /// no sessions gives 0.
    /// </summary>
    protected override void OnInitialized() =>
        _accountId = Watchlist.AccountId != 0 ? Watchlist.AccountId : Mgr.Sessions.FirstOrDefault()?.Account.Id ?? 0;

    /// <summary>
    /// The live catalog wins only when its count is above zero; a missing session or an empty live
    /// catalog falls back to ConfigDb's cached symbols. It is re-read on every access, and each
    /// render reads it several times.
    /// </summary>
    private IReadOnlyCollection<SymbolInfo> Catalog =>
        Mgr.Get(_accountId) is { CatalogCount: > 0 } s ? s.Catalog : Db.GetCachedSymbols(_accountId);

    /// <summary>
    /// Only watchlist entries for the selected account hide a catalog symbol, so the same name
    /// under another account still shows. The query is lazy and runs again each time it is
    /// enumerated.
    /// </summary>
    private IEnumerable<SymbolInfo> Filtered =>
        Catalog.Where(s => !Watchlist.Symbols.Any(w => w.AccountId == _accountId && w.Symbol.Equals(s.Name, StringComparison.OrdinalIgnoreCase))
                        && (string.IsNullOrWhiteSpace(_filter) || s.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)))
             .OrderBy(s => s.Name);

    /// <summary>Switching account resets the checked set — symbols are per account and multi-select
    /// one account's list is enough.</summary>
    private void OnAccountChanged(ChangeEventArgs e)
    {
        // An unparseable value keeps the current account, but the picks are cleared either way.
        if (long.TryParse(e.Value?.ToString(), out var id)) _accountId = id;
        _picked.Clear();
    }

    private void Toggle(string name, bool on)
    {
        if (on) _picked.Add(name); else _picked.Remove(name);
    }

    private async Task Add()
    {
        // New symbols continue the numbering after all existing entries of any account. With 3
        // entries already and 2 picks, they get orders 3 and 4.
        var order = Watchlist.Symbols.Count;
        // Null when the account has no live session; the picks are then only saved, not
        // subscribed.
        var session = Mgr.Get(_accountId);
        foreach (var sym in _picked)
        {
            Db.SetWatchlistSymbol(Watchlist.Id, _accountId, sym, true, order++);
            // On-demand accounts start streaming the new symbols the moment they join.
            if (session?.Account.SubscribeMode == SubscribeMode.Manual)
                await Mgr.SetSymbolSubscriptionAsync(_accountId, sym, true);
        }
        // The dialog closes only after every pick has been saved and, where needed, awaited for
        // subscription.
        await OnClose.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Overlay: clicking outside the dialog closes it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        builder.AddAttribute(5, "style", "width:520px");
        // Stops clicks inside the dialog from reaching the overlay's close handler.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // The helpers use the fixed ranges 7–17, 19–64 and 66–86, with the separators at 18 and
        // 65, so sequence numbers stay unique and stable across renders.
        RenderHead(builder);
        builder.AddMarkupContent(18, "\n        ");
        RenderBody(builder);
        builder.AddMarkupContent(65, "\n        ");
        RenderFoot(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-head");

        builder.OpenElement(9, "h3");
        builder.AddMarkupContent(10, "Add symbols to “");
        builder.AddContent(11, Watchlist.Name);
        builder.AddMarkupContent(12, "”");
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n            ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "x");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddMarkupContent(17, "×");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "modal-body");
        builder.AddAttribute(21, "style", "padding:10px 0 0");

        // Account picker
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "field");
        builder.AddAttribute(24, "style", "margin:0 14px 8px");
        builder.AddMarkupContent(25, "<label>FIX account <span class=\"hint2\">(symbols &amp; orders route to this connection)</span></label>\n                ");
        builder.OpenElement(26, "select");
        // Binding the value to _accountId keeps the select showing the account that the list and
        // Add will use.
        builder.AddAttribute(27, "value", _accountId);
        builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAccountChanged));
        foreach (FixSession session in Mgr.Sessions)
        {
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", session.Account.Id);
            builder.AddContent(31, session.Account.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(32, "\n            ");

        // Search box
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "mdp-search");
        builder.AddAttribute(35, "style", "margin:0 14px 8px");
        builder.AddContent(36, Icons.Search(13, null));
        builder.OpenElement(37, "input");
        // Shows the size of the whole catalog, not the number of filtered matches.
        builder.AddAttribute(38, "placeholder", "Search " + Catalog.Count.ToString() + " symbols…");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(_filter));
        builder.AddAttribute(40, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _filter = value!, _filter));
        // Marks the input's value as updated by its own event, so a re-render does not overwrite
        // what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n            ");

        // Symbol list
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "style", "max-height:46vh;overflow-y:auto;border-top:1px solid var(--border-soft)");
        // At most 300 rows are drawn; further matches appear only once the search narrows the
        // list.
        foreach (var s in Filtered.Take(300))
        {
            builder.OpenElement(44, "label");
            builder.AddAttribute(45, "style", "display:flex;align-items:center;gap:9px;height:28px;padding:0 14px;font-family:var(--mono);font-size:11.5px;color:var(--tx2);border-bottom:1px solid var(--border-soft);cursor:pointer");

            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "checkbox");
            builder.AddAttribute(48, "style", "accent-color:var(--accent)");
            // The checked state comes from _picked, so ticks survive re-filtering. A picked symbol
            // that the filter hides stays picked and is still added.
            builder.AddAttribute(49, "checked", _picked.Contains(s.Name));
            // The checkbox change carries a bool; any value other than true counts as unchecked.
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(s.Name, e.Value is true)));
            builder.CloseElement();

            builder.AddMarkupContent(51, "\n                        ");

            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "sy-name");
            builder.AddContent(54, s.Name);
            builder.CloseElement();

            builder.AddMarkupContent(55, "\n                        ");

            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "style", "color:var(--fg-faint);font-size:10.5px;margin-left:auto");
            builder.AddContent(58, "#");
            builder.AddContent(59, s.WireId);
            builder.AddMarkupContent(60, " · ");
            builder.AddContent(61, s.Folder);
            builder.CloseElement();

            builder.CloseElement();
        }
        // Runs the filter query again instead of reusing the rows drawn above.
        if (!Filtered.Any())
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "mdp-empty");
            // Tells an empty catalog apart from a search with no hits.
            builder.AddContent(64, Catalog.Count == 0 ? "no catalog — connect the account first" : "no match");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFoot(RenderTreeBuilder builder)
    {
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "modal-foot");

        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "mono");
        builder.AddAttribute(70, "style", "font-size:10.5px;color:var(--fg-faint);margin-right:auto");
        builder.AddContent(71, _picked.Count);
        builder.AddContent(72, " selected");
        builder.CloseElement();

        builder.AddMarkupContent(73, "\n            ");

        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "class", "btn");
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddContent(77, "Cancel");
        builder.CloseElement();

        builder.AddMarkupContent(78, "\n            ");

        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "class", "btn primary");
        // Add stays disabled until at least one symbol is ticked.
        builder.AddAttribute(81, "disabled", _picked.Count == 0);
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(83, "Add ");
        builder.AddContent(84, _picked.Count);
        builder.AddContent(85, " symbol");
        // Example: a count of 1 reads "symbol", while 0 or 2 reads "symbols".
        builder.AddContent(86, _picked.Count == 1 ? "" : "s");
        builder.CloseElement();

        builder.CloseElement();
    }
}
