using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Lists the account's instruments, either from the live session or from the local cache, with tree
/// or flat browsing and, in Manual mode only, per-symbol and per-folder subscription toggles.
/// </summary>
public class SymbolsView : ComponentBase, IDisposable
{
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Parameter] public long AccountId { get; set; }

    private string _filter = "";
    private bool _tree = true;
    private readonly HashSet<string> _openFolders = new();

    /// <summary>
    /// Looked up on every access, so each render and handler sees the session the manager currently
    /// holds for this account; it is null when the manager has none.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);
    /// <summary>
    /// The live catalog is used only once it holds at least one entry; a session that exists but
    /// has not received its list yet still shows the cached symbols instead of an empty table.
    /// </summary>
    private IReadOnlyCollection<SymbolInfo> Symbols =>
        S is { CatalogCount: > 0 } s ? s.Catalog : Db.GetCachedSymbols(AccountId);

    /// <summary>
    /// A blank or whitespace-only filter matches everything. Matching is a case-insensitive
    /// substring test on the name, so "usd" matches "EURUSD".
    /// </summary>
    private IEnumerable<SymbolInfo> Filtered => Symbols
        .Where(s => string.IsNullOrWhiteSpace(_filter) || s.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Name);

    private IEnumerable<IGrouping<string, SymbolInfo>> Folders => Filtered.GroupBy(s => s.Folder).OrderBy(g => g.Key);

    private bool IsSub(SymbolInfo s)
    {
        if (S is not { } ses) return false;
        // In All mode a symbol counts as subscribed only while the session is logged on. In Manual
        // mode it counts as subscribed when its name is in the session's manual list, compared
        // ignoring case.
        return ses.Account.SubscribeMode switch
        {
            SubscribeMode.All => ses.State == FixSessionState.LoggedOn,
            SubscribeMode.None => false,
            _ => ses.ManualSymbols.Contains(s.Name, StringComparer.OrdinalIgnoreCase)
        };
    }

    protected override void OnInitialized() => Mgr.Changed += OnChanged;
    /// <summary>
    /// Changed may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync rather than calling StateHasChanged directly.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing here keeps the manager from holding this component alive and re-rendering it
    /// after disposal.
    /// </summary>
    public void Dispose() => Mgr.Changed -= OnChanged;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "content");
        if (S == null) { __builder.AddMarkupContent(2, "<div class=\"empty\">account not found</div>"); }
        else
        {
            var a = S.Account;
            __builder.OpenElement(3, "div"); __builder.AddAttribute(4, "class", "view-label"); __builder.AddContent(5, a.Name.ToUpperInvariant()); __builder.AddMarkupContent(6, " · SYMBOLS · SECURITY LIST"); __builder.CloseElement();
            __builder.AddMarkupContent(7, "\n        ");
            __builder.OpenElement(8, "div"); __builder.AddAttribute(9, "class", "view-head-row");
            __builder.OpenElement(10, "h1"); __builder.AddAttribute(11, "class", "view-title"); __builder.AddContent(12, "Symbols "); __builder.OpenElement(13, "span"); __builder.AddAttribute(14, "class", "muted"); __builder.AddContent(15, Symbols.Count.ToString("n0")); __builder.CloseElement(); __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n            ");
            __builder.OpenElement(17, "span"); __builder.AddAttribute(18, "class", "demopill " + (a.SubscribeMode == SubscribeMode.All ? "real" : null));
            __builder.AddContent(19, a.SubscribeMode switch { SubscribeMode.All => "all subscribed", SubscribeMode.Manual => $"manual · {S.ManualSymbols.Count} subscribed", _ => "subscriptions off" });
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n            <span class=\"sp\"></span>");
            if (a.SubscribeMode == SubscribeMode.Manual)
            {
                __builder.OpenElement(21, "button"); __builder.AddAttribute(22, "class", "ca-btn ca-start"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SubscribeFiltered)); __builder.AddContent(24, "Subscribe filtered"); __builder.CloseElement();
                __builder.AddMarkupContent(25, "\n                ");
                __builder.OpenElement(26, "button"); __builder.AddAttribute(27, "class", "ca-btn ca-del"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, UnsubscribeAll)); __builder.AddContent(29, "Unsubscribe all"); __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n        ");
            __builder.OpenElement(31, "div"); __builder.AddAttribute(32, "class", "sy-toolbar");
            __builder.OpenElement(33, "div"); __builder.AddAttribute(34, "class", "sy-search"); __builder.AddContent(35, Icons.Search(13));
            __builder.OpenElement(36, "input"); __builder.AddAttribute(37, "placeholder", "Filter symbols…"); __builder.AddAttribute(38, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_filter)); __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(39, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _filter = __value, _filter)); __builder.SetUpdatesAttributeName("value"); __builder.CloseElement(); __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n            ");
            __builder.OpenElement(41, "div"); __builder.AddAttribute(42, "class", "sy-viewtog");
            __builder.OpenElement(43, "button"); __builder.AddAttribute(44, "class", _tree ? "on" : null); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => _tree = true))); __builder.AddContent(46, "Tree"); __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n                ");
            __builder.OpenElement(48, "button"); __builder.AddAttribute(49, "class", !_tree ? "on" : null); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => _tree = false))); __builder.AddContent(51, "Flat"); __builder.CloseElement(); __builder.CloseElement();
            __builder.AddMarkupContent(52, "\n            ");
            __builder.OpenElement(53, "span"); __builder.AddAttribute(54, "class", "sy-fcount"); __builder.AddAttribute(55, "style", "margin-left:auto"); __builder.AddContent(56, S.CatalogSynced ? "synced live on logon" : "from SQLite cache (offline)"); __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\n        ");
            __builder.OpenElement(58, "div"); __builder.AddAttribute(59, "class", "sy-table");
            __builder.AddMarkupContent(60, "<div class=\"sy-h\"><span class=\"c-sym\">symbol</span><span class=\"c-id\">sec id</span><span class=\"c-desc\">folder</span><span class=\"c-dig\">digits</span><span class=\"c-sub\">subscribed</span></div>\n            ");
            __builder.OpenElement(61, "div"); __builder.AddAttribute(62, "class", "sy-tbody");
            if (_tree)
            {
                foreach (var folder in Folders)
                {
                    var open = _openFolders.Contains(folder.Key);
                    // This evaluates IsSub for every symbol in the folder, even when the folder is
                    // collapsed, so the pill shows an accurate "n / total" count.
                    var subCount = folder.Count(x => IsSub(x));
                    __builder.OpenElement(63, "div"); __builder.AddAttribute(64, "class", "sy-r sy-folder"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Action)(() => ToggleFolder(folder.Key)))); __builder.OpenElement(66, "span"); __builder.AddAttribute(67, "class", "sy-fchev"); __builder.AddContent(68, open ? "▾" : "▸"); __builder.CloseElement();
                    __builder.AddMarkupContent(69, "\n                            ");
                    __builder.OpenElement(70, "span"); __builder.AddAttribute(71, "class", "sy-fico"); __builder.AddContent(72, Icons.Folder(14)); __builder.CloseElement();
                    __builder.AddMarkupContent(73, "\n                            ");
                    __builder.OpenElement(74, "span"); __builder.AddAttribute(75, "class", "sy-fname"); __builder.AddContent(76, folder.Key); __builder.CloseElement();
                    __builder.AddMarkupContent(77, "\n                            ");
                    __builder.OpenElement(78, "span"); __builder.AddAttribute(79, "class", "sy-fcount"); __builder.AddContent(80, folder.Count().ToString("n0")); __builder.CloseElement();
                    __builder.AddMarkupContent(81, "\n                            ");
                    // Stopping propagation keeps a click on the folder pill from also toggling the
                    // folder open or closed through the row's own handler.
                    __builder.OpenElement(82, "span"); __builder.AddAttribute(83, "style", "margin-left:auto"); __builder.OpenElement(84, "span"); __builder.AddAttribute(85, "class", "sub-pill " + (subCount > 0 ? "on" : "off") + " " + (a.SubscribeMode != SubscribeMode.Manual ? "dis" : null)); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(86, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleFolderSub(folder))); Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 87, "onclick", true); __builder.AddContent(88, subCount); __builder.AddContent(89, " / "); __builder.AddContent(90, folder.Count()); __builder.CloseElement(); __builder.CloseElement();
                    __builder.CloseElement();
                    // At most 400 rows per open folder and 500 in flat view are drawn, which
                    // bounds render cost for large security lists. Symbols beyond those limits are
                    // not shown until the filter narrows the list.
                    if (open)
                        foreach (var s in folder.Take(400))
                            __builder.AddContent(91, SymbolRow(s, 30));
                }
            }
            else
            {
                foreach (var s in Filtered.Take(500))
                    __builder.AddContent(92, SymbolRow(s, 14));
            }
            // This tests the unfiltered set, so the hint appears only when no catalog or cache
            // exists at all, not when the filter simply matches nothing.
            if (Symbols.Count == 0)
                __builder.AddMarkupContent(93, "<div class=\"sy-r\" style=\"justify-content:center;color:var(--tx-faint2)\">no security list yet — connect the account</div>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(94, "\n        ");
            __builder.OpenElement(95, "div"); __builder.AddAttribute(96, "class", "sy-note");
            __builder.AddMarkupContent(97, "\n            security list synced on every logon (SecurityListRequest x → SecurityList y) · cached in SQLite for offline browsing\n            ");
            __builder.AddContent(98, a.SubscribeMode == SubscribeMode.Manual ? " · click a pill to toggle; folder pills toggle the whole folder" : a.SubscribeMode == SubscribeMode.All ? " · ALL mode — every symbol is subscribed; switch the account to Manual to pick" : "");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// The pad is the left indent in pixels: 30 for rows nested under a folder, 14 in flat view.
    /// </summary>
    private RenderFragment SymbolRow(SymbolInfo s, int pad) => __builder =>
    {
        var sub = IsSub(s);
        var manual = S?.Account.SubscribeMode == SubscribeMode.Manual;
        __builder.OpenElement(99, "div"); __builder.AddAttribute(100, "class", "sy-r"); __builder.AddAttribute(101, "style", $"padding-left:{pad}px");
        __builder.OpenElement(102, "span"); __builder.AddAttribute(103, "class", "c-sym"); __builder.OpenElement(104, "span"); __builder.AddAttribute(105, "class", "sy-ic"); __builder.AddContent(106, Icons.Dollar(13)); __builder.CloseElement(); __builder.OpenElement(107, "span"); __builder.AddAttribute(108, "class", "sy-name"); __builder.AddContent(109, s.Name); __builder.CloseElement(); __builder.CloseElement();
        __builder.AddMarkupContent(110, "\n            ");
        __builder.OpenElement(111, "span"); __builder.AddAttribute(112, "class", "c-id"); __builder.AddContent(113, s.WireId); __builder.CloseElement();
        __builder.AddMarkupContent(114, "\n            ");
        __builder.OpenElement(115, "span"); __builder.AddAttribute(116, "class", "c-desc"); __builder.AddContent(117, s.Folder); __builder.CloseElement();
        __builder.AddMarkupContent(118, "\n            ");
        __builder.OpenElement(119, "span"); __builder.AddAttribute(120, "class", "c-dig"); __builder.AddContent(121, s.Digits); __builder.CloseElement();
        __builder.AddMarkupContent(122, "\n            ");
        __builder.OpenElement(123, "span"); __builder.AddAttribute(124, "class", "c-sub");
        // The click handler is attached in every mode, and the "dis" class only changes the pill's
        // look; ToggleSub itself ignores clicks unless the account is in Manual mode.
        __builder.OpenElement(125, "span"); __builder.AddAttribute(126, "class", $"sub-pill {(sub ? "on" : "off")} {(manual ? null : "dis")}"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(127, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleSub(s))); __builder.AddContent(128, sub ? "● SUB" : "— OFF"); __builder.CloseElement(); __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// If Remove returns false the key was not present, so it is added; one call therefore flips
    /// the folder between open and closed.
    /// </summary>
    private void ToggleFolder(string key) { if (!_openFolders.Remove(key)) _openFolders.Add(key); }

    private async Task ToggleSub(SymbolInfo s)
    {
        if (S?.Account.SubscribeMode != SubscribeMode.Manual) return;
        // The new state is the inverse of the subscription state read just before the call.
        await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, !IsSub(s));
        StateHasChanged();
    }

    private async Task ToggleFolderSub(IGrouping<string, SymbolInfo> folder)
    {
        if (S?.Account.SubscribeMode != SubscribeMode.Manual) return;
        // If any symbol in the folder is off, the whole folder is switched on; only when every
        // symbol is already on is the whole folder switched off. For 3 on out of 5 the result is 5
        // on, and for 5 on out of 5 it is 0 on.
        var act = folder.Any(x => !IsSub(x));
        foreach (var s in folder)
        {
            // Symbols already in the target state are skipped, so only real changes are sent to
            // the manager, one awaited call at a time.
            if (IsSub(s) == act) continue;
            await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, act);
        }
        StateHasChanged();
    }

    private async Task SubscribeFiltered()
    {
        // This acts on the current filter across all folders, not only the rows drawn or the
        // folders opened, and it skips symbols that are already subscribed.
        foreach (var s in Filtered) if (!IsSub(s)) await Mgr.SetSymbolSubscriptionAsync(AccountId, s.Name, true);
    }
    private async Task UnsubscribeAll()
    {
        if (S == null) return;
        // The list is copied to an array first because each call changes ManualSymbols, and
        // enumerating the live collection while it changes would throw.
        foreach (var s in S.ManualSymbols.ToArray()) await Mgr.SetSymbolSubscriptionAsync(AccountId, s, false);
    }
}
