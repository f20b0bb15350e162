/*
 * Shows a live log of the FIX messages for one account as a Blazor component whose markup is built
 * by hand through RenderTreeBuilder. The account's session and its companion session are looked up
 * from the session manager on each access. Their log snapshots are merged, admin messages are
 * optionally dropped, and the result is sorted newest first and capped at 1000 rows.
 * Initialisation subscribes re-render handlers to the log events of the sessions present then and
 * to manager changes, and Dispose removes those same handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

public class FixLogView : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
{
    [Microsoft.AspNetCore.Components.Parameter] public long AccountId { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private AppState St { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Each read calls Mgr.Get again, so one render resolves the session many times.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);
    /// <summary>
    /// Null when the account has no session or its session has no companion.
    /// </summary>
    private FixSession? Trade => S?.Companion;
    /// <summary>The sessions whose log this view is hooked to.</summary>
    private FixSession? _logSession, _logTrade;
    /// <summary>
    /// With no companion, quote entries get a null leg so no tag is drawn; with one, entries are
    /// tagged QUOTE or TRADE. When HideHeartbeats is set, every IsAdmin entry is removed, not only
    /// heartbeats. The sort runs before Take, so 800 quote plus 400 trade entries show the newest
    /// 1000. The query is lazy, so each enumeration below takes fresh snapshots and sorts again.
    /// </summary>
    private IEnumerable<(string? Leg, FixLogEntry E)> Entries => (S?.LogSnapshot() ?? Array.Empty<FixLogEntry>()).Select(e => (Leg: Trade is null ? null : "QUOTE", E: e))
        .Concat((Trade?.LogSnapshot() ?? Array.Empty<FixLogEntry>()).Select(e => (Leg: (string?)"TRADE", E: e)))
        .Where(x => !St.HideHeartbeats || !x.E.IsAdmin).OrderByDescending(x => x.E.Utc).Take(1000);

    /// <summary>
    /// Sequence numbers are fixed literals tied to their code position, as Blazor's diffing
    /// expects; each loop iteration reuses 57–77.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tk-view");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tk-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "tk-name");
        builder.AddContent(8, S?.Account.Name ?? "?");
        builder.AddMarkupContent(9, " · FIX LOG");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "tk-sub");
        builder.AddContent(13, "LAST ");
        // Counts after filtering and the cap, so this never exceeds 1000.
        builder.AddContent(14, Entries.Count());
        builder.AddMarkupContent(15, " MESSAGES · MD SNAPSHOTS SAMPLED 1/500");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n            ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "style", "margin-left:auto;display:flex;align-items:center;gap:6px");
        builder.OpenElement(19, "button");
        // A null suffix leaves just "ca-btn ", so only the hidden state gets the extra class.
        builder.AddAttribute(20, "class", "ca-btn " + (St.HideHeartbeats ? "ca-start" : null));
        builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHeartbeats));
        builder.AddContent(22, St.HideHeartbeats ? "♡ heartbeats hidden" : "♥ heartbeats shown");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "tk-meta");
        builder.OpenElement(26, "span");
        builder.OpenElement(27, "span");
        // A missing session and any state other than LoggedOn both leave the dot without "on".
        builder.AddAttribute(28, "class", "tk-fdot " + (S?.State == FixSessionState.LoggedOn ? "on" : null));
        builder.CloseElement();
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "tk-fname");
        // The session is captured once so the null check and both reads use the same instance.
        var quote = S;
        builder.AddContent(31, quote is not null ? quote.Account.EffectiveSenderCompId + "→" + quote.Account.TargetCompId : "—");
        builder.CloseElement();
        builder.CloseElement();
        if (Trade is not null)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "title", "order routing session");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "tk-fdot " + (Trade.State == FixSessionState.LoggedOn ? "on" : null));
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "tk-fname");
            builder.AddContent(38, "TRADE ");
            builder.AddContent(39, Trade.StateDetail);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(40, "span");
        builder.AddContent(41, "seq in ");
        builder.AddContent(42, S?.SeqIn);
        builder.AddMarkupContent(43, " · out ");
        builder.AddContent(44, S?.SeqOut);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n            ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "tk-owner");
        builder.AddContent(48, "in ");
        // The null-conditional chain yields null when there is no session; "n0" groups digits with
        // no decimals, such as 12345 shown as "12,345" in an English culture.
        builder.AddContent(49, S?.MsgsIn.ToString("n0"));
        builder.AddMarkupContent(50, " · out ");
        builder.AddContent(51, S?.MsgsOut.ToString("n0"));
        builder.AddContent(52, " msgs");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "tk-table");
        builder.AddAttribute(56, "style", "padding:8px 18px;font-family:var(--mono)");
        foreach (var (leg, entry) in Entries)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "logline " + (entry.IsAdmin ? "dim" : null));
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "lt");
            // Converted to the local time of the process running the component, with milliseconds.
            builder.AddContent(61, entry.Utc.ToLocalTime().ToString("HH:mm:ss.fff"));
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                    ");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "ll " + (entry.Outbound ? "ll-out" : "ll-in"));
            // "IN " is padded to three characters to line up with "OUT" in the monospace font.
            builder.AddContent(65, entry.Outbound ? "OUT" : "IN ");
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n                    ");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "fmt");
            builder.AddContent(69, FixCodec.MsgTypeName(entry.MsgType));
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                    ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "lmsg");
            builder.AddContent(73, entry.Preview);
            builder.CloseElement();
            // A null leg occurs only when there is no companion session, so single-session logs
            // carry no tag.
            if (leg is not null)
            {
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "ftag");
                builder.AddMarkupContent(76, "· ");
                builder.AddContent(77, leg);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Enumerates Entries again and takes fresh snapshots; this decides whether to show the
        // placeholder.
        if (!Entries.Any())
        {
            builder.AddMarkupContent(78, "<div style=\"padding:30px;text-align:center;color:var(--tx-faint2);font-size:11px\">no messages yet</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n        ");
        builder.AddMarkupContent(80, "<div class=\"tk-note\">decoded wire messages, newest at top · credentials (554) masked · full MD stream visible in Live Quotes</div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Only sessions present at initialisation get log handlers. Mgr.Changed causes a re-render but
    /// does not subscribe to sessions added later. The sessions are kept so Dispose unhooks the
    /// same ones.
    /// </summary>
    protected override void OnInitialized()
    {
        // Stored so Dispose detaches from these exact instances.
        _logSession = S; _logTrade = Trade;
        if (_logSession is not null) _logSession.LogAppended += OnLog;
        if (_logTrade is not null) _logTrade.LogAppended += OnLog;
        Mgr.Changed += OnChanged;
    }
    /// <summary>
    /// InvokeAsync schedules the re-render on the component's dispatcher, whichever thread raises
    /// the event.
    /// </summary>
    private void OnLog(FixLogEntry e) => InvokeAsync(StateHasChanged);
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        // The handlers are removed from the sessions they were added to, even if the account's
        // session has been replaced since.
        if (_logSession is not null) _logSession.LogAppended -= OnLog;
        if (_logTrade is not null) _logTrade.LogAppended -= OnLog;
        Mgr.Changed -= OnChanged;
    }

    /// <summary>
    /// The flag lives on the shared AppState, so the choice carries over to other readers of that
    /// state. This component re-renders after the click because it owns the event callback, and
    /// Entries reads the new value then.
    /// </summary>
    private void ToggleHeartbeats()
    {
        St.HideHeartbeats = !St.HideHeartbeats;
        St.Raise();
    }
}
