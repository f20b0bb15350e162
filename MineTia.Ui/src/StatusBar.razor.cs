/*
 * Renders the application's status bar as a hand-built Blazor render tree, using injected
 * services. The left side shows how many FIX sessions are logged on, the rejected order count and
 * the total reconnects. The right side shows balance, equity and day P&L, aggregate session
 * health, one risk chip per session whose account has limits, the market-data rate, the database
 * file and a theme toggle. OnInitialized subscribes to four services' Changed events, each of
 * which queues a re-render, and Dispose removes the same four handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui;

public class StatusBar : ComponentBase, IDisposable
{
    [Inject] private RiskService Risk { get; set; } = default!;
    [Inject] private SessionHealthService Health { get; set; } = default!;
    [Inject] private PnlService PnlSvc { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private ConfigDb Db { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Recounted on every access, so one render walks the session list twice, once for the dot and
    /// once for the count.
    /// </summary>
    private int Up => Mgr.Sessions.Count(s => s.State == FixSessionState.LoggedOn);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match elements
        // between renders; reuse inside the chip loop is intended.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "statusbar");

        // left side: brand, sessions, rejects, reconnects
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sb-left");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "sb-brand");
        builder.OpenElement(6, "span");
        // Concatenating null gives "gdot " while any session is logged on, and "gdot off" when
        // none are.
        builder.AddAttribute(7, "class", "gdot " + (Up == 0 ? "off" : null));
        builder.CloseElement();
        builder.AddContent(8, "MineTia");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "sb-role");
        builder.AddContent(12, Up);
        builder.AddContent(13, "/");
        builder.AddContent(14, Mgr.Sessions.Count);
        builder.AddContent(15, " sessions");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "span");
        builder.AddMarkupContent(18, "⊘ ");
        // Rejected orders are counted over the whole order store on every render.
        builder.AddContent(19, Orders.All.Count(o => o.Status == OrderStatus.Rejected));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "span");
        builder.AddMarkupContent(22, "⚠ ");
        builder.AddContent(23, Mgr.Sessions.Sum(s => s.ReconnectCount));
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        // right side: equity, health, risk chips, feed rate, db, theme, version
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "sb-right");

        // Computed once per render so the BAL, EQ and DAY figures all come from the same snapshot.
        var pnl = PnlSvc.Compute(0L);
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "sb-eq");
        builder.AddAttribute(29, "title", "Account equity = balance + day P&L (quote-ccy)");
        builder.AddMarkupContent(30, "<span class=\"k\">BAL</span>");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "v");
        builder.AddContent(33, Usd(pnl.Balance));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n            ");
        builder.AddMarkupContent(35, "<span class=\"k\">EQ</span>");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "v");
        builder.AddContent(38, Usd(pnl.Equity));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n            ");
        builder.AddMarkupContent(40, "<span class=\"k\">DAY</span>");
        builder.OpenElement(41, "span");
        // A day P&L of exactly zero gets the positive class.
        builder.AddAttribute(42, "class", "v " + PnlCls(pnl.DayPnl));
        builder.AddContent(43, Usd(pnl.DayPnl));
        builder.CloseElement();
        builder.CloseElement();

        var health = Health.Aggregate;
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "sb-health");
        builder.AddAttribute(46, "title", "FIX session health: sessions up · round-trip latency · unexpected drops");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "up");
        builder.AddContent(49, health.Up);
        builder.CloseElement();
        builder.AddContent(50, "/");
        builder.AddContent(51, health.Total);
        builder.AddMarkupContent(52, " up\n");
        // The latency segment is shown only when the aggregate has a value. For example, 72.4
        // renders as "72ms" with class warn, while 40 renders "40ms" and its class attribute is
        // omitted because the value is null.
        if (health.RttMs is double rtt)
        {
            builder.AddMarkupContent(53, "<span class=\"sb-hsep\">·</span> ");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", rtt > 60 ? "warn" : null);
            builder.AddContent(56, $"{rtt:0}ms");
            builder.CloseElement();
        }
        // The drop-alert segment is left out entirely at zero.
        if (health.Alerts > 0)
        {
            builder.AddMarkupContent(57, "<span class=\"sb-hsep\">·</span> ");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "warn");
            builder.AddMarkupContent(60, "⚠ ");
            builder.AddContent(61, health.Alerts);
            builder.CloseElement();
        }
        builder.CloseElement();

        foreach (var chip in RiskChips())
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "rchip " + chip.Cls);
            builder.AddAttribute(64, "title", chip.Tip);
            builder.AddContent(65, chip.Text);
            builder.CloseElement();
        }

        builder.OpenElement(66, "span");
        builder.AddContent(67, Md.MsgsPerSec);
        builder.AddContent(68, " msg/s");
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n        ");

        builder.OpenElement(70, "span");
        // The tooltip carries the full path while the visible text keeps only the file name.
        builder.AddAttribute(71, "title", Db.DbPath);
        builder.AddContent(72, "sqlite: ");
        builder.AddContent(73, Path.GetFileName(Db.DbPath));
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        ");

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "sb-theme");
        builder.AddAttribute(77, "title", "Toggle theme");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddContent(79, Icons.Sun(13, null));
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n        ");
        builder.AddMarkupContent(81, "<span>v0.1</span>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each of these services can report a change, and every change re-renders the whole bar.
    /// </summary>
    protected override void OnInitialized()
    {
        Md.Changed += OnChanged;
        Mgr.Changed += OnChanged;
        Health.Changed += OnChanged;
        Risk.Changed += OnChanged;
    }

    /// <summary>One chip per account with any risk limit armed: OK / NEAR-LIMIT (open
    /// positions &gt;= max-1) / DISABLED (daily-loss kill tripped).
    /// </summary>
    private IEnumerable<(string Text, string Cls, string Tip)> RiskChips()
    {
        // Iterates sessions rather than accounts, so the chip count follows the session list.
        // Accounts with no armed limit yield nothing.
        foreach (var s in Mgr.Sessions)
        {
            var acc = s.Account;
            var lim = Risk.GetLimits(acc.Id);
            if (!lim.Any) continue;
            if (Risk.IsDisabled(acc.Id))
            {
                // The first value is shown as-is and the second negated, so both amounts appear
                // with the same sign convention in the tooltip.
                var (rl, mx) = Risk.KillState(acc.Id);
                yield return ($"{acc.Name} DISABLED", "off", $"daily-loss kill tripped ({Usd(rl)} / {Usd(-mx)}) — new entries blocked, closes allowed");
                // A disabled account gets only the DISABLED chip and skips the position check.
                continue;
            }
            // The predicate handed to Positions tests whether a session's account is in hedging
            // mode. Positions are queried again for every session and then filtered to this
            // account.
            var openPos = Orders.Positions(id => Mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging)
                                .Count(p => p.AccountId == acc.Id);
            // A cap of 0 turns this check off. With a cap of 5, four open positions already gives
            // "NEAR-LIMIT · 4/5 pos".
            if (lim.MaxOpenPositions > 0 && openPos >= lim.MaxOpenPositions - 1)
                yield return ($"{acc.Name} NEAR-LIMIT · {openPos}/{lim.MaxOpenPositions} pos", "warn", "approaching the max open positions cap");
            else
                yield return ($"{acc.Name} OK", "ok", "risk guardrails armed — within limits");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only after the first render, when the JS runtime can be called. It only pushes
        // "light", since the default theme needs no call.
        if (firstRender && St.Theme == "light") await Js.InvokeVoidAsync("obveto.setTheme", "light");
    }

    private async Task ToggleTheme()
    {
        // Flips between "light" and the empty string. Raise notifies other AppState listeners
        // before the page theme is changed through JS.
        St.Theme = St.Theme == "light" ? "" : "light";
        St.Raise();
        await Js.InvokeVoidAsync("obveto.setTheme", St.Theme);
    }

    /// <summary>
    /// Events may fire off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Net day P&amp;L coloring for the statusbar BAL/EQ/DAY readout.</summary>
    private static string PnlCls(double n) => n >= 0 ? "pnl-pos" : "pnl-neg";

    /// <summary>Notional-USD formatter: `$#,##0.00` readout ("$" prefix + thousands grouping + 2dp).</summary>
    private static string Usd(double n) =>
        (n < 0 ? "-$" : "$") + Math.Abs(n).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Must detach exactly the handlers added in OnInitialized. Otherwise the services keep a
    /// reference to the component and would try to re-render it after disposal.
    /// </summary>
    public void Dispose()
    {
        Md.Changed -= OnChanged;
        Mgr.Changed -= OnChanged;
        Health.Changed -= OnChanged;
        Risk.Changed -= OnChanged;
    }
}
