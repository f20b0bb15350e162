/*
 * Renders one account's symbol list as a Blazor component, either grouped into collapsible folder
 * rows or as a flat name-sorted list, and lets the user toggle subscriptions per symbol, per
 * folder or in bulk when the account is in Manual mode. Rows come from the live session catalog
 * once it holds entries, and from the database cache before that. Every render re-filters and
 * re-sorts that source. Subscription state is read through IsSub and changed only through the
 * session manager's SetSymbolSubscriptionAsync. The manager's Changed event drives re-rendering,
 * so it is hooked in OnInitialized and unhooked in Dispose.
 */
using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

public class SymbolsView : ComponentBase, IDisposable
{
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Parameter] public long AccountId { get; set; }

    /// <summary>
    /// Empty or whitespace means no filter. Otherwise it is matched as a case-insensitive substring
    /// of the symbol name, so "usd" keeps both "EURUSD" and "usdjpy".
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// True shows folder groups. False shows the flat list, which is capped at 500 rows.
    /// </summary>
    private bool _tree = true;
    /// <summary>
    /// Holds the names of expanded folders, so every folder starts collapsed. Because it is keyed
    /// by name, a folder stays open across re-renders and filter changes.
    /// </summary>
    private readonly HashSet<string> _openFolders = new();

    /// <summary>
    /// Looked up again on every access, so it is null whenever the manager holds no session for
    /// AccountId.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);
    /// <summary>
    /// The live catalog is used only when it has at least one entry. An empty catalog or a missing
    /// session falls back to the cached list for this account.
    /// </summary>
    private IReadOnlyCollection<SymbolInfo> Symbols =>
        S is { CatalogCount: > 0 } s ? s.Catalog : Db.GetCachedSymbols(AccountId);

    /// <summary>
    /// Recomputed each time it is enumerated, so the tree, the flat list and SubscribeFiltered all
    /// see the current filter text.
    /// </summary>
    private IEnumerable<SymbolInfo> Filtered => Symbols
        .Where(s => string.IsNullOrWhiteSpace(_filter) || s.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Name);

    /// <summary>
    /// GroupBy keeps the source order inside each group, so symbols stay name-sorted within a
    /// folder while the folders themselves are sorted by name.
    /// </summary>
    private IEnumerable<IGrouping<string, SymbolInfo>> Folders => Filtered.GroupBy(s => s.Folder).OrderBy(g => g.Key);

    /// <summary>
    /// With no session, nothing counts as subscribed. In All mode every symbol counts as
    /// subscribed, but only while the session is logged on. Manual and any other mode fall to a
    /// case-insensitive lookup in ManualSymbols.
    /// </summary>
    private bool IsSub(SymbolInfo s)
    {
        if (S is not { } ses) return false;
        return ses.Account.SubscribeMode switch
        {
            SubscribeMode.All => ses.State == FixSessionState.LoggedOn,
            SubscribeMode.None => false,
            _ => ses.ManualSymbols.Contains(s.Name, StringComparer.OrdinalIgnoreCase)
        };
    }

    protected override void OnInitialized() => Mgr.Changed += OnChanged;
    /// <summary>
    /// Changed can be raised outside the renderer's context, so StateHasChanged is dispatched
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Mgr.Changed -= OnChanged;

    /// <summary>
    /// Sequence numbers are constants per call site, so the diff can match frames between renders.
    /// Rows built inside loops reuse the same numbers.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "content");
        // A missing session shows only this placeholder, even if the cache holds symbols for the
        // account.
        if (S == null) { builder.AddMarkupContent(2, "<div class=\"empty\">account not found</div>"); }
        else
        {
            var a = S.Account;
            builder.OpenElement(3, "div"); builder.AddAttribute(4, "class", "view-label"); builder.AddContent(5, a.Name.ToUpperInvariant()); builder.AddMarkupContent(6, " · SYMBOLS · SECURITY LIST"); builder.CloseElement();
            builder.AddMarkupContent(7, "\n        ");
            builder.OpenElement(8, "div"); builder.AddAttribute(9, "class", "view-head-row");
            // The header count uses the unfiltered source, so it does not change while the user
            // types a filter.
            builder.OpenElement(10, "h1"); builder.AddAttribute(11, "class", "view-title"); builder.AddContent(12, "Symbols "); builder.OpenElement(13, "span"); builder.AddAttribute(14, "class", "muted"); builder.AddContent(15, Symbols.Count.ToString("n0")); builder.CloseElement(); builder.CloseElement();
            builder.AddMarkupContent(16, "\n            ");
            // The "real" class is added only in All mode. In other modes the null concatenates as
            // an empty string.
            builder.OpenElement(17, "span"); builder.AddAttribute(18, "class", "demopill " + (a.SubscribeMode == SubscribeMode.All ? "real" : null));
            builder.AddContent(19, a.SubscribeMode switch { SubscribeMode.All => "all subscribed", SubscribeMode.Manual => $"manual · {S.ManualSymbols.Count} subscribed", _ => "subscriptions off" });
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n            <span class=\"sp\"></span>");
            // The bulk buttons appear only in Manual mode, and they are the only route to
            // SubscribeFiltered and UnsubscribeAll.
            if (a.SubscribeMode == SubscribeMode.Manual)
            {
                builder.OpenElement(21, "button"); builder.AddAttribute(22, "class", "ca-btn ca-start"); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SubscribeFiltered)); builder.AddContent(24, "Subscribe filtered"); builder.CloseElement();
                builder.AddMarkupContent(25, "\n                ");
                builder.OpenElement(26, "button"); builder.AddAttribute(27, "class", "ca-btn ca-del"); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, UnsubscribeAll)); builder.AddContent(29, "Unsubscribe all"); builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n        ");
            builder.OpenElement(31, "div"); builder.AddAttribute(32, "class", "sy-toolbar");
            builder.OpenElement(33, "div"); builder.AddAttribute(34, "class", "sy-search"); builder.AddContent(35, Icons.Search(13));
            // The binder writes _filter on every keystroke. SetUpdatesAttributeName tells the
            // renderer that this event updates the value attribute.
            builder.OpenElement(36, "input"); builder.AddAttribute(37, "placeholder", "Filter symbols…"); builder.AddAttribute(38, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_filter)); builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(39, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, value => _filter = value, _filter)); builder.SetUpdatesAttributeName("value"); builder.CloseElement(); builder.CloseElement();
            builder.AddMarkupContent(40, "\n            ");
            builder.OpenElement(41, "div"); builder.AddAttribute(42, "class", "sy-viewtog");
            // The casts to Action select the synchronous Create overload. Because the receiver is
            // this, the component re-renders after the flag flips.
            builder.OpenElement(43, "button"); builder.AddAttribute(44, "class", _tree ? "on" : null); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => _tree = true))); builder.AddContent(46, "Tree"); builder.CloseElement();
            builder.AddMarkupContent(47, "\n                ");
            builder.OpenElement(48, "button"); builder.AddAttribute(49, "class", !_tree ? "on" : null); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => _tree = false))); builder.AddContent(51, "Flat"); builder.CloseElement(); builder.CloseElement();
            builder.AddMarkupContent(52, "\n            ");
            builder.OpenElement(53, "span"); builder.AddAttribute(54, "class", "sy-fcount"); builder.AddAttribute(55, "style", "margin-left:auto"); builder.AddContent(56, S.CatalogSynced ? "synced live on logon" : "from SQLite cache (offline)"); builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n        ");
            builder.OpenElement(58, "div"); builder.AddAttribute(59, "class", "sy-table");
            builder.AddMarkupContent(60, "<div class=\"sy-h\"><span class=\"c-sym\">symbol</span><span class=\"c-id\">sec id</span><span class=\"c-desc\">folder</span><span class=\"c-dig\">digits</span><span class=\"c-sub\">subscribed</span></div>\n            ");
            builder.OpenElement(61, "div"); builder.AddAttribute(62, "class", "sy-tbody");
            if (_tree)
            {
                foreach (var folder in Folders)
                {
                    var open = _openFolders.Contains(folder.Key);
                    // Both this count and folder.Count() cover every member of the filtered group,
                    // including members that will not be drawn because of the 400-row cap.
                    var subCount = folder.Count(x => IsSub(x));
                    // Clicking anywhere on the folder row expands or collapses it. Each iteration
                    // captures its own folder.
                    builder.OpenElement(63, "div"); builder.AddAttribute(64, "class", "sy-r sy-folder"); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => ToggleFolder(folder.Key)))); builder.OpenElement(66, "span"); builder.AddAttribute(67, "class", "sy-fchev"); builder.AddContent(68, open ? "▾" : "▸"); builder.CloseElement();
                    builder.AddMarkupContent(69, "\n                            ");
                    builder.OpenElement(70, "span"); builder.AddAttribute(71, "class", "sy-fico"); builder.AddContent(72, Icons.Folder(14)); builder.CloseElement();
                    builder.AddMarkupContent(73, "\n                            ");
                    builder.OpenElement(74, "span"); builder.AddAttribute(75, "class", "sy-fname"); builder.AddContent(76, folder.Key); builder.CloseElement();
                    builder.AddMarkupContent(77, "\n                            ");
                    builder.OpenElement(78, "span"); builder.AddAttribute(79, "class", "sy-fcount"); builder.AddContent(80, folder.Count().ToString("n0")); builder.CloseElement();
                    builder.AddMarkupContent(81, "\n                            ");
                    // stopPropagation keeps a pill click from also toggling the folder row. The
                    // label reads, for example, "3 / 10". Outside Manual mode the pill is styled
                    // "dis", and its click reaches ToggleFolderSub, which returns early.
                    builder.OpenElement(82, "span"); builder.AddAttribute(83, "style", "margin-left:auto"); builder.OpenElement(84, "span"); builder.AddAttribute(85, "class", "sub-pill " + (subCount > 0 ? "on" : "off") + " " + (a.SubscribeMode != SubscribeMode.Manual ? "dis" : null)); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(86, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleFolderSub(folder))); Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(builder, 87, "onclick", true); builder.AddContent(88, subCount); builder.AddContent(89, " / "); builder.AddContent(90, folder.Count()); builder.CloseElement(); builder.CloseElement();
                    builder.CloseElement();
                    // An open folder draws at most 400 symbols, indented 30px, against 14px in the
                    // flat list.
                    if (open)
                        foreach (var s in folder.Take(400))
                            builder.AddContent(91, SymbolRow(s, 30));
                }
            }
            else
            {
                foreach (var s in Filtered.Take(500))
                    builder.AddContent(92, SymbolRow(s, 14));
            }
            // The empty message depends on the unfiltered source, so a filter that hides every row
            // shows a blank table instead.
            if (Symbols.Count == 0)
                builder.AddMarkupContent(93, "<div class=\"sy-r\" style=\"justify-content:center;color:var(--tx-faint2)\">no security list yet — connect the account</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n        ");
            builder.OpenElement(95, "div"); builder.AddAttribute(96, "class", "sy-note");
            builder.AddMarkupContent(97, "\n            security list synced on every logon (SecurityListRequest x → SecurityList y) · cached in SQLite for offline browsing\n            ");
            // None mode gets no suffix.
            builder.AddContent(98, a.SubscribeMode == SubscribeMode.Manual ? " · click a pill to toggle; folder pills toggle the whole folder" : a.SubscribeMode == SubscribeMode.All ? " · ALL mode — every symbol is subscribed; switch the account to Manual to pick" : "");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The fragment runs inside the parent's render, so IsSub and the mode check reflect state at
    /// that moment. Its sequence numbers are scoped to the fragment.
    /// </summary>
    private RenderFragment SymbolRow(SymbolInfo s, int pad) => builder =>
    {
        var sub = IsSub(s);
        // This is false when S is null as well as in non-Manual modes.
        var manual = S?.Account.SubscribeMode == SubscribeMode.Manual;
        builder.OpenElement(99, "div"); builder.AddAttribute(100, "class", "sy-r"); builder.AddAttribute(101, "style", $"padding-left:{pad}px");
        builder.OpenElement(102, "span"); builder.AddAttribute(103, "class", "c-sym"); builder.OpenElement(104, "span"); builder.AddAttribute(105, "class", "sy-ic"); builder.AddContent(106, Icons.Dollar(13)); builder.CloseElement(); builder.OpenElement(107, "span"); builder.AddAttribute(108, "class", "sy-name"); builder.AddContent(109, s.Name); builder.CloseElement(); builder.CloseElement();
        builder.AddMarkupContent(110, "\n            ");
        builder.OpenElement(111, "span"); builder.AddAttribute(112, "class", "c-id"); builder.AddContent(113, s.WireId); builder.CloseElement();
        builder.AddMarkupContent(114, "\n            ");
        builder.OpenElement(115, "span"); builder.AddAttribute(116, "class", "c-desc"); builder.AddContent(117, s.Folder); builder.CloseElement();
        builder.AddMarkupContent(118, "\n            ");
        builder.OpenElement(119, "span"); builder.AddAttribute(120, "class", "c-dig"); builder.AddContent(121, s.Digits); builder.CloseElement();
        builder.AddMarkupContent(122, "\n            ");
        builder.OpenElement(123, "span"); builder.AddAttribute(124, "class", "c-sub");
        // Outside Manual mode the pill is styled "dis", but its click still reaches ToggleSub,
        // which returns without acting.
        builder.OpenElement(125, "span"); builder.AddAttribute(126, "class", $"sub-pill {(sub ? "on" : "off")} {(manual ? null : "dis")}"); builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(127, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleSub(s))); builder.AddContent(128, sub ? "● SUB" : "— OFF"); builder.CloseElement(); builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Remove returns false when the key is absent, so one call collapses an open folder or opens a
    /// closed one.
    /// </summary>
    private void ToggleFolder(string key) { if (!_openFolders.Remove(key)) _openFolders.Add(key); }

    /// <summary>
    /// Sends the opposite of the state IsSub reports at click time, then re-renders after the
    /// awaited call.
    /// </summary>
    private async Task ToggleSub(SymbolInfo s)
    {
        if (S?.Account.SubscribeMode != SubscribeMode.Manual) return;
        await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, !IsSub(s));
        StateHasChanged();
    }

    /// <summary>
    /// If any member is unsubscribed, every missing one is subscribed. Only when all members are
    /// subscribed does it unsubscribe them all. With 3 of 10 subscribed it makes 7 subscribe calls,
    /// and with 10 of 10 it makes 10 unsubscribe calls. The calls run one at a time, and the group
    /// reflects the filter from the render that drew the pill.
    /// </summary>
    private async Task ToggleFolderSub(IGrouping<string, SymbolInfo> folder)
    {
        if (S?.Account.SubscribeMode != SubscribeMode.Manual) return;
        var act = folder.Any(x => !IsSub(x));
        foreach (var s in folder)
        {
            if (IsSub(s) == act) continue;
            await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, act);
        }
        StateHasChanged();
    }

    private async Task SubscribeFiltered()
    {
        // Walks the whole filtered set, ignoring the display caps and collapsed folders, and
        // awaits one subscribe call per unsubscribed symbol. The event callback re-renders when it
        // finishes.
        foreach (var s in Filtered) if (!IsSub(s)) await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, true);
    }
    private async Task UnsubscribeAll()
    {
        if (S == null) return;
        // Copying the names first keeps changes made to ManualSymbols during the awaited calls
        // from disturbing the loop.
        foreach (var s in S.ManualSymbols.ToArray()) await Mgr.SetSymbolSubscriptionAsync(AccountId, s, false);
    }
}
