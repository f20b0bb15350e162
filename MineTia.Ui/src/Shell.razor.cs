/*
 * Builds the whole application frame by hand with a RenderTreeBuilder: a title bar with window
 * buttons, a tab strip, a session counter and panel toggles; one kill banner per disabled account;
 * a sidebar tree; the main view; and optional side panel, dock, status bar, palette and account
 * modal. Tab keys are plain strings such as "overview", "acct:{id}:{view}" and "wl:{id}". The
 * sidebar creates them through St.OpenTab, and ParseTab decodes them both to pick the main view
 * and to build the breadcrumbs. Most toggle state lives in AppState, while the watchlist-root
 * expansion and the modal's account are fields of this component. The component re-renders
 * whenever the session manager, AppState or RiskService raises Changed; it subscribes in
 * OnInitialized and unsubscribes in Dispose.
 */
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using MineTia.Ui.Views;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MineTia.Ui;

/// <summary>VS Code-style shell: chromeless title bar, account/watchlist tree, live status bar.</summary>
public class Shell : ComponentBase, IDisposable
{
    /// <summary>
    /// Window chrome decides whether the custom close, minimize and zoom buttons are drawn and
    /// performs those actions.
    /// </summary>
    [Inject] private IWindowChrome Chrome { get; set; } = default!;
    [Inject] private RiskService Risk { get; set; } = default!;
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Calls Db.GetWatchlists() every time it is read, so each read during a render returns the
    /// list as stored at that moment.
    /// </summary>
    private List<Watchlist> Watchlists => Db.GetWatchlists();
    private bool _wlRootOpen = true;
    /// <summary>
    /// Holds a detached copy built by OpenAccountModal, never the live account, so edits in the
    /// modal do not touch the session's own FixAccount object.
    /// </summary>
    private FixAccount? _modalAccount;   // non-null opens AccountModal
    /// <summary>
    /// Number of sessions currently in the LoggedOn state. With 2 of 3 sessions logged on, the
    /// title pill reads "2/3 sessions" and turns green.
    /// </summary>
    private int UpCount => Mgr.Sessions.Count(s => s.State == FixSessionState.LoggedOn);
    /// <summary>
    /// Same count, shown as the Session Health badge in the sidebar.
    /// </summary>
    private int HealthUp => Mgr.Sessions.Count(s => s.State == FixSessionState.LoggedOn);

    /// <summary>
    /// Lists the accounts of all managed sessions whose ids RiskService reports as disabled; each
    /// one gets a kill-switch banner.
    /// </summary>
    private IEnumerable<FixAccount> DisabledAccounts() =>
        Mgr.Sessions.Select(s => s.Account).Where(a => Risk.IsDisabled(a.Id));

    /// <summary>
    /// Formats with the invariant culture and moves the sign ahead of the dollar sign, e.g. -1234.5
    /// → "-$1,234.50" and 980 → "$980.00", whatever the machine locale.
    /// </summary>
    private static string Usd(double n) => (n < 0 ? "-$" : "$") + Math.Abs(n).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The same handler is attached to three sources, so a change in sessions, app state or risk
    /// state all repaint the shell. Dispose must detach exactly these three.
    /// </summary>
    protected override void OnInitialized()
    {
        Mgr.Changed += OnChanged; St.Changed += OnChanged; Risk.Changed += OnChanged;
    }
    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the component's dispatcher, so Changed events raised
    /// from outside the render context can still trigger a render.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    // ---------- layout ----------
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
    /// Sidebar and tree-link content sit inside regions that start their own numbering at 0. The
    /// Click helper creates callbacks with this component as receiver, so Blazor re-renders the
    /// shell after each handler runs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer "app" div holds the title bar, banners, body, dock, status bar and palette.
        // The account modal is added after this div is closed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app");

        // title bar
        builder.OpenElement(2, "div");
        // Concatenating a null string yields just "titlebar ", so the extra class appears only in
        // chromeless mode.
        builder.AddAttribute(3, "class", "titlebar " + (Chrome.Chromeless ? "chromeless" : null));
        if (Chrome.Chromeless)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "tb-traffic");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "tl tl-close");
            builder.AddAttribute(8, "title", "Close");
            builder.AddAttribute(9, "onclick", Click(Chrome.Close));
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "tl tl-min");
            builder.AddAttribute(13, "title", "Minimize");
            builder.AddAttribute(14, "onclick", Click(Chrome.Minimize));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "tl tl-max");
            builder.AddAttribute(18, "title", "Zoom");
            builder.AddAttribute(19, "onclick", Click(Chrome.ToggleMaximize));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "tb-icons");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "style", "color:var(--logo-ink)");
        builder.AddContent(24, Icons.Logo);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "iconbtn on");
        builder.AddAttribute(28, "title", "Explorer");
        builder.AddContent(29, Icons.Copy(16));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "tb-tabs");
        builder.OpenElement(33, "div");
        // The Overview tab is always drawn first and has no close button. The loop below skips the
        // "overview" key, so it never appears twice.
        builder.AddAttribute(34, "class", "tab tab-ws " + (St.ActiveTabKey == "overview" ? "active" : null));
        builder.AddAttribute(35, "title", "Workspace");
        builder.AddAttribute(36, "onclick", Click(() => St.OpenTab("overview", "grid", "Overview")));
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "ti");
        builder.AddContent(39, Icons.Grid(15));
        builder.CloseElement();
        builder.CloseElement();
        // Each tab div reuses the same sequence numbers on every pass, and Blazor matches these
        // frames by position.
        foreach (var tab in St.Tabs.Where(t => t.Key != "overview"))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "tab " + (St.ActiveTabKey == tab.Key ? "active" : null));
            builder.AddAttribute(42, "onclick", Click(() => St.Activate(tab.Key)));
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "ti");
            builder.AddContent(45, TabIcon(tab.Icon));
            builder.CloseElement();
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "tx");
            builder.AddContent(48, tab.Title);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "tc");
            builder.AddAttribute(52, "onclick", Click(() => St.CloseTab(tab.Key)));
            // Stops the × click from bubbling to the enclosing tab div; otherwise that div's
            // onclick would also run St.Activate on the tab being closed.
            builder.AddEventStopPropagationAttribute(53, "onclick", true);
            builder.AddMarkupContent(54, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "tb-right");
        builder.OpenElement(58, "button");
        // The pill's green class depends only on whether at least one session is logged on, not on
        // all of them.
        builder.AddAttribute(59, "class", "rolepill " + (UpCount > 0 ? "green" : null));
        builder.AddMarkupContent(60, "<span class=\"rdot\"></span>");
        builder.AddContent(61, UpCount);
        builder.AddContent(62, "/");
        builder.AddContent(63, Mgr.Sessions.Count);
        builder.AddContent(64, " sessions");
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "class", "iconbtn");
        builder.AddAttribute(68, "title", "Add FIX account");
        builder.AddAttribute(69, "onclick", Click(() => OpenAccountModal(null)));
        builder.AddContent(70, Icons.Plus(16));
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n<span class=\"tb-div\"></span>\n");
        builder.OpenComponent<AlertsCenter>(72);
        builder.CloseComponent();
        builder.AddMarkupContent(73, "\n<span class=\"tb-div\"></span>\n");
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "class", "iconbtn " + (St.SidebarOpen ? "on" : null));
        builder.AddAttribute(76, "title", "Toggle sidebar");
        // The three panel toggles flip an AppState flag and then call St.Raise(), because the flag
        // lives in AppState rather than in this component.
        builder.AddAttribute(77, "onclick", Click(() => { St.SidebarOpen = !St.SidebarOpen; St.Raise(); }));
        builder.AddContent(78, Icons.PanelL(16));
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n");
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "class", "iconbtn " + (St.DockOpen ? "on" : null));
        builder.AddAttribute(82, "title", "Toggle dock");
        builder.AddAttribute(83, "onclick", Click(() => { St.DockOpen = !St.DockOpen; St.Raise(); }));
        builder.AddContent(84, Icons.PanelB(16));
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n");
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "class", "iconbtn " + (St.RightPanelOpen ? "on" : null));
        builder.AddAttribute(88, "title", "Toggle watchlists");
        builder.AddAttribute(89, "onclick", Click(() => { St.RightPanelOpen = !St.RightPanelOpen; St.Raise(); }));
        builder.AddContent(90, Icons.Activity(16));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // kill-switch banners
        foreach (var account in DisabledAccounts())
        {
            // KillState gives the account's current P&L and its loss limit. The limit is shown
            // negated, e.g. P&L -612.40 with limit 500 renders "(-$612.40 / -$500.00)".
            var (pnl, limit) = Risk.KillState(account.Id);
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "kill-banner");
            builder.AddMarkupContent(93, "<span class=\"kb-x\">✕</span>\n");
            builder.OpenElement(94, "span");
            builder.OpenElement(95, "b");
            builder.AddContent(96, account.Name);
            builder.AddContent(97, " — trading disabled");
            builder.CloseElement();
            builder.AddContent(98, " · daily loss limit hit (");
            builder.AddContent(99, Usd(pnl));
            builder.AddContent(100, " / ");
            builder.AddContent(101, Usd(-limit));
            builder.AddContent(102, "). New entries blocked; closes still allowed.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "body");
        // The sidebar is rendered inside a single region at sequence 105, so its own numbers from
        // 0 upward cannot clash with this method's numbers.
        if (St.SidebarOpen) BuildSidebar(builder, 105);

        // Numbering resumes at 342 after the region's slot and continues upward for the rest of
        // this method.
        builder.OpenElement(342, "div");
        builder.AddAttribute(343, "class", "main");
        builder.OpenElement(344, "div");
        builder.AddAttribute(345, "class", "crumbs");
        builder.AddMarkupContent(346, "<span>MineTia</span>");
        foreach (var crumb in Crumbs())
        {
            builder.AddMarkupContent(347, "<span class=\"sep\">›</span>");
            builder.OpenElement(348, "span");
            // Crumbs() is enumerated again here and Last() is taken, so only the final crumb gets
            // the "cur" class. A null class leaves the attribute off the other crumbs.
            builder.AddAttribute(349, "class", crumb == Crumbs().Last() ? "cur" : null);
            builder.AddContent(350, crumb);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The second value is an account id for "acct-*" views and a watchlist id for "wl". It is
        // 0 for fixed views.
        var (view, id) = ParseTab(St.ActiveTabKey);
        switch (view)
        {
            case "overview":
                builder.OpenComponent<OverviewView>(351);
                builder.AddComponentParameter(352, "OnAdd", EventCallback.Factory.Create(this, () => OpenAccountModal(null)));
                builder.AddComponentParameter(353, "OnEdit", EventCallback.Factory.Create<FixAccount>(this, a => OpenAccountModal(a)));
                builder.CloseComponent();
                break;
            case "settings":
                builder.OpenComponent<SettingsView>(354);
                builder.CloseComponent();
                break;
            case "inspector":
                builder.OpenComponent<MessageInspectorView>(355);
                builder.CloseComponent();
                break;
            case "diagnostics":
                builder.OpenComponent<DiagnosticsView>(356);
                builder.CloseComponent();
                break;
            case "activity":
                builder.OpenComponent<ActivityView>(357);
                builder.CloseComponent();
                break;
            case "health":
                builder.OpenComponent<SessionHealthView>(358);
                builder.CloseComponent();
                break;
            case "acct-overview":
                builder.OpenComponent<SessionOverviewView>(359);
                // The account views receive the id parsed from the key; the component looks the
                // account up itself.
                builder.AddComponentParameter(360, "AccountId", id);
                builder.AddComponentParameter(361, "OnEdit", EventCallback.Factory.Create<FixAccount>(this, a => OpenAccountModal(a)));
                builder.CloseComponent();
                break;
            case "acct-symbols":
                builder.OpenComponent<SymbolsView>(362);
                builder.AddComponentParameter(363, "AccountId", id);
                builder.CloseComponent();
                break;
            case "acct-quotes":
                builder.OpenComponent<QuotesView>(364);
                builder.AddComponentParameter(365, "AccountId", id);
                builder.CloseComponent();
                break;
            case "acct-chart":
                builder.OpenComponent<ChartView>(366);
                builder.AddComponentParameter(367, "AccountId", id);
                builder.CloseComponent();
                break;
            case "acct-tape":
                builder.OpenComponent<TapeView>(368);
                builder.AddComponentParameter(369, "AccountId", id);
                builder.CloseComponent();
                break;
            case "acct-ladder":
                builder.OpenComponent<LadderView>(370);
                builder.AddComponentParameter(371, "AccountId", id);
                builder.CloseComponent();
                break;
            case "acct-fixlog":
                builder.OpenComponent<FixLogView>(372);
                builder.AddComponentParameter(373, "AccountId", id);
                builder.CloseComponent();
                break;
            // Watchlist tabs reuse QuotesView, passing WatchlistId instead of AccountId.
            case "wl":
                builder.OpenComponent<QuotesView>(374);
                builder.AddComponentParameter(375, "WatchlistId", id);
                builder.CloseComponent();
                break;
        }
        builder.CloseElement();

        // The right panel is a sibling of "main" inside "body", so it sits beside the main view
        // rather than under it.
        if (St.RightPanelOpen)
        {
            builder.OpenComponent<WatchlistPanel>(376);
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (St.DockOpen)
        {
            builder.OpenComponent<TradeDock>(377);
            builder.CloseComponent();
        }
        builder.OpenComponent<StatusBar>(378);
        builder.CloseComponent();
        builder.AddMarkupContent(379, "\n");
        builder.OpenComponent<CommandPalette>(380);
        builder.CloseComponent();
        builder.CloseElement();

        // The modal is drawn only while _modalAccount is non-null, outside the "app" div. Either
        // Add button or an OnEdit callback sets the field, and OnClose clears it.
        if (_modalAccount is not null)
        {
            builder.OpenComponent<AccountModal>(381);
            builder.AddComponentParameter(382, "Account", _modalAccount);
            // Clearing the field and calling StateHasChanged removes the modal on the next render.
            // Changes to the stored account are handled by AccountModal.
            builder.AddComponentParameter(383, "OnClose", EventCallback.Factory.Create(this, () => { _modalAccount = null; StateHasChanged(); }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Draws the sidebar tree in this order: Overview link, one node per session (with child links
    /// when expanded), the Watchlists group, then the fixed tool links. All numbers inside start
    /// from 0 within the region opened at seq.
    /// </summary>
    private void BuildSidebar(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sidebar");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "side-head");
        builder.AddMarkupContent(4, "<span class=\"t\">MineTia</span>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "side-add");
        builder.AddAttribute(7, "title", "Add FIX account");
        builder.AddAttribute(8, "onclick", Click(() => OpenAccountModal(null)));
        builder.AddContent(9, "+");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tree");
        // Each TreeLink opens its own region at the given number, so the links can reuse sequence
        // numbers internally.
        TreeLink(builder, 13, "node ", "overview", "grid", "Overview", Icons.Grid(15), null, "Overview");

        foreach (var k in Mgr.Sessions)
        {
            var acc = k.Account;
            // Expansion is stored by account id in AppState, so it survives this component being
            // re-rendered or recreated.
            var expanded = St.ExpandedAccounts.Contains(acc.Id);
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "node");
            // Clicking anywhere on the account row toggles expansion; opening the account's views
            // happens through the child links.
            builder.AddAttribute(16, "onclick", Click(() => ToggleAccount(acc.Id)));
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "chev");
            builder.AddContent(19, expanded ? "▾" : "▸");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "nicon");
            builder.AddAttribute(23, "style", "color:" + StateColor(k));
            builder.AddContent(24, Icons.Radio(15));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "nlabel");
            builder.AddAttribute(28, "style", "font-weight:600");
            builder.AddContent(29, acc.Name);
            builder.CloseElement();
            // The badge appears only once the session has a catalog count above 0. It turns green
            // only while the session is logged on.
            if (k.CatalogCount > 0)
            {
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "badge");
                builder.AddAttribute(32, "style", k.State == FixSessionState.LoggedOn ? "color:var(--green)" : null);
                builder.AddContent(33, k.CatalogCount.ToString("n0"));
                builder.CloseElement();
            }
            builder.CloseElement();

            if (expanded)
            {
                // With a separate trade session, two lines are shown: the quote leg on Port with
                // SenderSubId, and the trade leg on TradePort with TradeSenderSubId.
                if (acc.SeparateTradeSession)
                {
                    // TradeLeg can return null, in which case the trade line shows "—" instead of
                    // a state.
                    var trade = Mgr.TradeLeg(acc.Id);
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "node-sub");
                    builder.AddContent(36, $"quote tcp://{acc.Host}:{acc.Port} [{acc.SenderSubId}] · {StateText(k)}");
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "\n");
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "node-sub");
                    builder.AddAttribute(40, "style", "padding-top:0");
                    builder.AddContent(41, $"trade tcp://{acc.Host}:{acc.TradePort} [{acc.TradeSenderSubId}] · {(trade is null ? "—" : StateText(trade))}");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "node-sub");
                    builder.AddContent(44, $"tcp://{acc.Host}:{acc.Port} · {acc.EffectiveSenderCompId}→{acc.TargetCompId} · FIX.4.4 · {StateText(k)}");
                    builder.CloseElement();
                }

                // Every child key has the form "acct:{id}:{view}". ParseTab turns this into the
                // "acct-{view}" case in the main switch and in Crumbs.
                var prefix = $"acct:{acc.Id}:";
                TreeLink(builder, 45, "node indent-1 ", prefix + "overview", "info", acc.Name,
                    Icons.Info(14), null, "Overview");
                // The Symbols badge shows "—" when the catalog count is 0 or less, otherwise the
                // count with group separators.
                TreeLink(builder, 46, "node indent-1 ", prefix + "symbols", "dollar", acc.Name + " · Symbols",
                    Icons.Dollar(14), "var(--acc-gold)", "Symbols",
                    k.CatalogCount <= 0 ? "—" : k.CatalogCount.ToString("n0"));
                TreeLink(builder, 47, "node indent-1 ", prefix + "quotes", "activity", acc.Name + " · Quotes",
                    Icons.Activity(14), "var(--live-green)", "Live Quotes",
                    SubBadge(k), acc.SubscribeMode == SubscribeMode.All ? "color:var(--green)" : null);
                TreeLink(builder, 48, "node indent-1 ", prefix + "chart", "chart", acc.Name + " · Chart",
                    Icons.Book(13), "var(--acc-gold)", "Chart");
                TreeLink(builder, 49, "node indent-1 ", prefix + "tape", "activity", acc.Name + " · Time & Sales",
                    Icons.Activity(14), "var(--tick-up)", "Time & Sales");
                TreeLink(builder, 50, "node indent-1 ", prefix + "ladder", "ticket", acc.Name + " · Ladder",
                    Icons.Ticket(13), "var(--acc-bid)", "Price Ladder");
                TreeLink(builder, 51, "node indent-1 ", prefix + "fixlog", "scroll", acc.Name + " · FIX Log",
                    Icons.Scroll(14), "var(--acc-steel)", "FIX Log");
            }
        }

        // The count badge reads this snapshot, while the loop below calls Watchlists again and so
        // fetches the list a second time.
        var watchlists = Watchlists;
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "node");
        builder.AddAttribute(54, "style", "margin-top:8px");
        builder.AddAttribute(55, "onclick", Click(ToggleWatchlistsRoot));
        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "chev");
        builder.AddContent(58, _wlRootOpen ? "▾" : "▸");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "nicon");
        builder.AddAttribute(62, "style", "color:var(--acc-gold)");
        builder.AddContent(63, Icons.Star(14));
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n<span class=\"nlabel\">Watchlists</span>");
        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "badge");
        builder.AddContent(67, watchlists.Count);
        builder.CloseElement();
        builder.CloseElement();

        if (_wlRootOpen)
        {
            // Each watchlist opens a "wl:{id}" tab titled with the watchlist name. The badge shows
            // how many symbols it holds.
            foreach (var wl in Watchlists)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "node indent-1 " + Sel($"wl:{wl.Id}"));
                builder.AddAttribute(70, "onclick", Click(() => St.OpenTab($"wl:{wl.Id}", "star", wl.Name)));
                builder.AddMarkupContent(71, "<span class=\"chev\"></span>");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "nicon");
                builder.AddAttribute(74, "style", "color:var(--acc-gold)");
                builder.AddContent(75, Icons.Star(13));
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "nlabel");
                builder.AddContent(79, wl.Name);
                builder.CloseElement();
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "badge");
                builder.AddContent(82, wl.Symbols.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Shows logged-on over total sessions, e.g. "1/4". The badge turns green once any session
        // is up, and the extra top margin separates the tool links from the watchlists.
        TreeLink(builder, 83, "node ", "health", "activity", "Session Health",
            Icons.Activity(14), "var(--live-green)", "Session Health",
            $"{HealthUp}/{Mgr.Sessions.Count}", HealthUp > 0 ? "color:var(--green)" : null, "margin-top:8px");
        TreeLink(builder, 84, "node ", "inspector", "scroll", "FIX Inspector",
            Icons.Scroll(14), "var(--acc-aqua)", "FIX Inspector");
        TreeLink(builder, 85, "node ", "diagnostics", "activity", "Diagnostics",
            Icons.Activity(14), "var(--acc-gold)", "Diagnostics");
        TreeLink(builder, 86, "node ", "activity", "activity", "Activity",
            Icons.Activity(14), "var(--acc-teal)", "Activity");
        TreeLink(builder, 87, "node ", "settings", "gear", "Settings",
            Icons.Gear(14), null, "Settings");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A tree node that opens a tab; optional badge on the right.</summary>
    private void TreeLink(RenderTreeBuilder builder, int seq, string cls, string key, string icon, string title,
        MarkupString glyph, string? color, string label,
        string? badge = null, string? badgeStyle = null, string? nodeStyle = null)
    {
        // The region keeps the fixed numbers 0–16 below from colliding with whatever the caller
        // emits around it.
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        // Sel adds "sel" when this link's key is the active tab, so the tree highlights the open
        // view.
        builder.AddAttribute(1, "class", cls + Sel(key));
        builder.AddAttribute(2, "style", nodeStyle);
        // OpenTab receives the key, icon name and title. The icon name is later mapped back to a
        // glyph by TabIcon when the tab strip is drawn.
        builder.AddAttribute(3, "onclick", Click(() => St.OpenTab(key, icon, title)));
        builder.AddMarkupContent(4, "<span class=\"chev\"></span>");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "nicon");
        builder.AddAttribute(7, "style", color is null ? null : "color:" + color);
        builder.AddContent(8, glyph);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "nlabel");
        builder.AddContent(11, label);
        builder.CloseElement();
        if (badge is not null)
        {
            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "badge");
            builder.AddAttribute(15, "style", badgeStyle);
            builder.AddContent(16, badge);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    // ---------- tree ----------
    private void ToggleAccount(long id)
    {
        // Remove returns false when the id was not present, so a single call either collapses a
        // node or adds it to the set to expand it.
        if (!St.ExpandedAccounts.Remove(id)) St.ExpandedAccounts.Add(id);
        St.Raise();
    }
    /// <summary>
    /// The watchlist-root flag is local to this component, so a plain StateHasChanged is enough and
    /// AppState is not notified.
    /// </summary>
    private void ToggleWatchlistsRoot() { _wlRootOpen = !_wlRootOpen; StateHasChanged(); }
    /// <summary>
    /// Returns an empty string rather than null so it can be appended to a class list.
    /// </summary>
    private string Sel(string key) => St.ActiveTabKey == key ? "sel" : "";

    /// <summary>Open the FIX account editor modal on a copy of the account; acc==null adds a new account.</summary>
    private void OpenAccountModal(FixAccount? acc)
    {
        _modalAccount = acc is null
        ? new FixAccount { Name = "", Host = "127.0.0.1", Port = 5441 }
        : new FixAccount
        {
            Id = acc.Id, Name = acc.Name, Host = acc.Host, Port = acc.Port, UseTls = acc.UseTls,
            SenderCompId = acc.SenderCompId, TargetCompId = acc.TargetCompId,
            Username = acc.Username, Password = acc.Password, HeartbeatSec = acc.HeartbeatSec,
            ResetSeqOnLogon = acc.ResetSeqOnLogon, AutoConnect = acc.AutoConnect,
            SubscribeMode = acc.SubscribeMode,
            SenderSubId = acc.SenderSubId, TargetSubId = acc.TargetSubId,
            SeparateTradeSession = acc.SeparateTradeSession, TradePort = acc.TradePort,
            TradeSenderSubId = acc.TradeSenderSubId, TradeTargetSubId = acc.TradeTargetSubId,
            AccountMode = acc.AccountMode, SupportsAdvancedOrders = acc.SupportsAdvancedOrders,
            SupportsDepth = acc.SupportsDepth, DepthLevels = acc.DepthLevels, MdOnePerRequest = acc.MdOnePerRequest,
        };
        // Needed because OpenAccountModal is also called from child-component callbacks, where
        // only the field changes.
        StateHasChanged();
    }

    /// <summary>
    /// Only LoggedOn is green. Stopping shares gray with the disconnected states.
    /// </summary>
    public static string StateColor(FixSession s) => s.State switch
    {
        FixSessionState.LoggedOn => "var(--green)",
        FixSessionState.Connecting or FixSessionState.LogonSent => "var(--yellow)",
        _ => "var(--gray)",
    };
    /// <summary>
    /// The fallback arm covers every other state and shows StateDetail when it has text, otherwise
    /// "Disconnected".
    /// </summary>
    public static string StateText(FixSession s) => s.State switch
    {
        FixSessionState.LoggedOn => "Logged on",
        FixSessionState.Connecting => "Connecting…",
        FixSessionState.LogonSent => "Logon sent…",
        FixSessionState.Stopping => "Stopping…",
        _ => string.IsNullOrEmpty(s.StateDetail) ? "Disconnected" : s.StateDetail,
    };
    /// <summary>
    /// Manual shows its count of ManualSymbols, e.g. 3 symbols → "3 sel". Any mode other than All
    /// and Manual shows "off".
    /// </summary>
    private string SubBadge(FixSession s) => s.Account.SubscribeMode switch
    {
        SubscribeMode.All => "ALL", SubscribeMode.Manual => $"{s.ManualSymbols.Count} sel", _ => "off",
    };

    // ---------- tabs ----------
    /// <summary>Parses a tab key into a view name + id (account or watchlist id).
    /// Unknown keys fall back to the overview.</summary>
    private (string view, long accountId) ParseTab(string key)
    {
        // Fixed views are returned unchanged with id 0 and never reach the split.
        if (key is "overview" or "settings" or "health" or "inspector" or "diagnostics" or "activity") return (key, 0);
        var parts = key.Split(':');
        // An account key needs exactly three parts and a numeric id, e.g. "acct:42:quotes" →
        // ("acct-quotes", 42). The suffix is not checked here, so any suffix becomes "acct-" plus
        // that text.
        if (parts.Length == 3 && parts[0] == "acct" && long.TryParse(parts[1], out var aid))
            return ("acct-" + parts[2], aid);
        if (parts.Length == 2 && parts[0] == "wl" && long.TryParse(parts[1], out var wid))
            return ("wl", wid);
        // Anything else, such as "wl:abc" or "acct:7", is treated as the overview with id 0.
        return ("overview", 0);
    }

    /// <summary>
    /// Yields the breadcrumb trail that follows the fixed "MineTia" root, derived from the active
    /// tab key through ParseTab.
    /// </summary>
    private IEnumerable<string> Crumbs()
    {
        // Only the view name is used here; the branches below parse the key again to get the id.
        var (v, _) = ParseTab(St.ActiveTabKey);
        switch (v)
        {
            case "overview": yield return "Overview"; break;
            case "settings": yield return "Settings"; break;
            case "health": yield return "Session Health"; break;
            case "inspector": yield return "FIX Inspector"; break;
            case "diagnostics": yield return "Diagnostics"; break;
            case "activity": yield return "Activity"; break;
            case "wl":
                yield return "Watchlists";
                // For watchlist tabs the second tuple value is the watchlist id. If no watchlist
                // with that id exists, the crumb is "?".
                yield return Watchlists.FirstOrDefault(w => w.Id == (ParseTab(St.ActiveTabKey).accountId))?.Name ?? "?"; break;
            // All "acct-*" views land here: first the account's name from the session manager ("?"
            // if none is found), then the child view's label. Any suffix without its own case is
            // labelled "Overview".
            default: yield return Mgr.Get(ParseTab(St.ActiveTabKey).accountId)?.Account.Name ?? "?";
                switch (v) // account child
                {
                    case "acct-symbols": yield return "Symbols"; break;
                    case "acct-quotes": yield return "Live Quotes"; break;
                    case "acct-chart": yield return "Chart"; break;
                    case "acct-tape": yield return "Time & Sales"; break;
                    case "acct-ladder": yield return "Price Ladder"; break;
                    case "acct-fixlog": yield return "FIX Log"; break;
                    default: yield return "Overview"; break;
                }
                break;
        }
    }

    /// <summary>
    /// Maps the icon names stored on tabs to glyphs, matching the sizes used in the tree. "chart"
    /// uses the Book glyph, and unknown names fall back to the grid.
    /// </summary>
    private static MarkupString TabIcon(string icon) => icon switch
    {
        "dollar" => Icons.Dollar(14), "star" => Icons.Star(13), "activity" => Icons.Activity(14),
        "scroll" => Icons.Scroll(14), "chart" => Icons.Book(13), "ticket" => Icons.Ticket(13),
        "gear" => Icons.Gear(14), "info" => Icons.Info(14), _ => Icons.Grid(14),
    };

    /// <summary>
    /// Detaches the handlers added in OnInitialized, so the services stop calling into this
    /// component once it is disposed.
    /// </summary>
    public void Dispose()
    {
        Mgr.Changed -= OnChanged; St.Changed -= OnChanged; Risk.Changed -= OnChanged;
    }
}
