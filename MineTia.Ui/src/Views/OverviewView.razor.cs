/*
 * Renders the workspace dashboard: four summary cards computed from the FIX sessions and the
 * market data store, then a table with one row per session. Each row shows the account, endpoint,
 * CompIDs, state, symbol counts and actions. Connect and Disconnect act directly on the session,
 * while adding and editing are handed to the parent through the OnAdd and OnEdit callbacks.
 * Deleting goes through the session manager and then prunes the account's tabs in AppState. The
 * view re-renders whenever the manager or the store raises Changed, and Dispose detaches both
 * handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

public class OverviewView : ComponentBase, IDisposable
{
    [Microsoft.AspNetCore.Components.Inject] private MarketDataStore Md { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private AppState St { get; set; } = default!;

    /// <summary>
    /// Invoked with no argument by the add button; this component does nothing else when adding.
    /// </summary>
    [Parameter] public EventCallback OnAdd { get; set; }
    /// <summary>
    /// Receives the row's FixAccount when its edit button is clicked.
    /// </summary>
    [Parameter] public EventCallback<FixAccount> OnEdit { get; set; }

    /// <summary>
    /// Only LoggedOn counts as up. Connecting and LogonSent sessions are included in the total but
    /// not in this count.
    /// </summary>
    private int Up => Mgr.Sessions.Count(s => s.State == FixSessionState.LoggedOn);

    /// <summary>
    /// Every figure is recomputed from Mgr.Sessions and Md on each render, so the view is only as
    /// current as the last render triggered by a Changed event.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddMarkupContent(2, "<div class=\"view-label\">MINETIA · OVERVIEW</div>\n    ");
        builder.AddMarkupContent(3, "<h1 class=\"view-title\">Workspace</h1>\n    ");

        // Summary cards
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ws-cards");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ws-card");
        builder.AddMarkupContent(8, "<div class=\"k\">Sessions</div>");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "v");
        // The card reads as up over total, so 2 logged-on sessions out of 3 show "2 / 3 up".
        builder.AddContent(11, Up);
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "u");
        builder.AddContent(14, " / ");
        builder.AddContent(15, Mgr.Sessions.Count);
        builder.AddContent(16, " up");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "ws-card");
        builder.AddMarkupContent(20, "<div class=\"k\">Symbols cached</div>");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "v");
        // Adds up CatalogCount across all sessions with no de-duplication between them.
        builder.AddContent(23, Mgr.Sessions.Sum(s => s.CatalogCount).ToString("n0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "ws-card");
        builder.AddMarkupContent(27, "<div class=\"k\">Subscribed</div>");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "v");
        // Sums SubscribedCount the same way. The n0 format groups thousands, so 12500 becomes
        // "12,500" in a culture that uses commas.
        builder.AddContent(30, Mgr.Sessions.Sum(s => s.SubscribedCount).ToString("n0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "ws-card");
        builder.AddMarkupContent(34, "<div class=\"k\">Msg / s</div>");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "v");
        builder.AddContent(37, Md.MsgsPerSec.ToString("n0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n\n    ");

        // Accounts table
        builder.AddMarkupContent(39, "<div class=\"ws-seclabel\">FIX accounts</div>\n    ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "utable");
        builder.AddAttribute(42, "style", "margin-bottom:18px");
        builder.AddMarkupContent(43, "<div class=\"uhead\"><span style=\"flex:0 0 108px\">account</span><span style=\"flex:0 0 168px\">endpoint</span>\n            <span style=\"flex:0 0 150px\">compids</span><span style=\"flex:0 0 128px\">state</span>\n            <span style=\"flex:0 0 70px;text-align:right\">symbols</span><span style=\"flex:0 0 62px;text-align:right;padding-right:12px\">sub</span>\n            <span style=\"flex:1;display:flex;justify-content:flex-end\">actions</span></div>");
        // Rows follow the order of Mgr.Sessions, and each account is read through its session, so
        // a row exists only while the manager holds that session.
        foreach (var s in Mgr.Sessions)
        {
            var acc = s.Account;
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "urow");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "style", "flex:0 0 108px;color:var(--fg2);font-weight:600");
            builder.AddContent(48, acc.Name);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                ");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "style", "flex:0 0 168px;color:var(--fg-dim)");
            builder.AddContent(52, acc.Host);
            builder.AddContent(53, ":");
            builder.AddContent(54, acc.Port);
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                ");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "style", "flex:0 0 150px;color:var(--fg-dim)");
            builder.AddContent(58, acc.EffectiveSenderCompId);
            builder.AddMarkupContent(59, "→");
            builder.AddContent(60, acc.TargetCompId);
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n                ");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "style", "flex:0 0 128px");
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "udot");
            // The dot colour and the state label both come from the Shell helpers applied to the
            // session.
            builder.AddAttribute(66, "style", "background:" + Shell.StateColor(s));
            builder.CloseElement();
            builder.AddContent(67, Shell.StateText(s));
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n                ");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "style", "flex:0 0 70px;text-align:right");
            // A catalog count of zero or below shows an em dash instead of a number.
            builder.AddContent(71, s.CatalogCount > 0 ? s.CatalogCount.ToString("n0") : "—");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                ");
            builder.OpenElement(73, "span");
            // The cell turns green only in SubscribeMode.All; for other modes the null suffix
            // leaves the style unchanged.
            builder.AddAttribute(74, "style", "flex:0 0 62px;text-align:right;padding-right:12px;" +
                (acc.SubscribeMode == SubscribeMode.All ? "color:var(--green)" : null));
            builder.AddContent(75, SubText(s));
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                ");

            // Actions
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "style", "flex:1;display:flex;justify-content:flex-end;gap:8px");
            // Connecting, LogonSent and LoggedOn count as active and offer Disconnect, so a
            // session still logging on can be stopped. Every other state offers Connect.
            var active = s.State is FixSessionState.Connecting or FixSessionState.LogonSent or FixSessionState.LoggedOn;
            if (active)
            {
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "ca-btn ca-stop");
                // The lambda returns the Task from StopAsync, and the EventCallback awaits it
                // before re-rendering.
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => s.StopAsync()));
                builder.AddMarkupContent(82, "■ Disconnect");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "class", "ca-btn ca-start");
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => s.Start()));
                builder.AddMarkupContent(86, "▶ Connect");
                builder.CloseElement();
            }
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "uact");
            builder.AddAttribute(89, "title", "Edit");
            // acc is captured per iteration, so each edit button passes its own row's account to
            // the parent.
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(acc)));
            builder.AddContent(91, Icons.Pencil(12, null));
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n                    ");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "uact danger");
            builder.AddAttribute(95, "title", "Delete");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(s)));
            builder.AddMarkupContent(97, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The placeholder sits inside the table after the header row, so an empty table still
        // shows its column headings.
        if (Mgr.Sessions.Count == 0)
        {
            builder.AddMarkupContent(98, "<div class=\"uempty\">no FIX accounts configured yet</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n    ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "btn-add");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAdd.InvokeAsync()));
        builder.AddMarkupContent(103, "＋ Add FIX account");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both sources can change what this view shows, so it subscribes to each; Dispose removes the
    /// same two handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        Mgr.Changed += OnChanged;
        Md.Changed += OnChanged;
    }
    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the component's dispatcher whichever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Maps the account's mode to the sub column. All gives "ALL", Manual gives the ManualSymbols
    /// count (3 symbols show "3 sel"), and any other value gives "off".
    /// </summary>
    private string SubText(FixSession s) => s.Account.SubscribeMode switch
    {
        SubscribeMode.All => "ALL",
        SubscribeMode.Manual => $"{s.ManualSymbols.Count} sel",
        _ => "off",
    };

    /// <summary>
    /// Deletion goes by account Id through the manager. The list only changes once Mgr.Sessions no
    /// longer holds the session; the account's tabs close with it.
    /// </summary>
    private async Task Delete(FixSession s)
    {
        // This is awaited first, so tab pruning runs only after the deletion completes; if the
        // deletion throws, the tabs are left as they are.
        await Mgr.DeleteAccountAsync(s.Account.Id);
        // The predicate is false only for keys starting with "acct:{Id}:". The trailing colon
        // keeps account 1 from matching keys of account 12, since "acct:12:x" does not start with
        // "acct:1:".
        St.PruneTabs(k => !k.StartsWith($"acct:{s.Account.Id}:", StringComparison.Ordinal));
    }

    public void Dispose()
    {
        // Removes both handlers added in OnInitialized so that neither service keeps calling into
        // a disposed component.
        Mgr.Changed -= OnChanged;
        Md.Changed -= OnChanged;
    }
}
