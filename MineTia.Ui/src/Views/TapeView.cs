/*
 * Shows a time-and-sales table for one account. It has a symbol picker filled from that account's
 * session catalog, a line of session statistics, and up to 200 recent prints taken from TapeStore.
 * Picking a symbol sets TapeStore's focus. Each TapeStore Changed event re-renders the view from a
 * fresh snapshot, and the focus is cleared again when the view is disposed.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Time &amp; Sales of one symbol of an account: TapeStore's prints, newest first, with their
/// direction, the session high/low and prints per second. Choosing a symbol focuses the tape on it.
/// </summary>
public class TapeView : ComponentBase, IDisposable
{
    [Parameter] public long AccountId { get; set; }

    [Inject] private TapeStore Tape { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Passed to Tape.Snapshot as the number of rows wanted.
    /// </summary>
    private const int Rows = 200;
    /// <summary>
    /// Looked up anew on each use; null when the account has no session, and then the catalog is
    /// empty.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);

    protected override void OnInitialized() => Tape.Changed += OnChanged;
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// An empty choice, or a name the session does not know, clears the focus instead of setting
    /// one.
    /// </summary>
    private void Choose(string? name)
    {
        if (S?.FindByName(name ?? "") is { } sym) Tape.Focus(AccountId, sym.WireId, sym.Digits, sym.Name);
        else Tape.ClearFocus();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var snap = Tape.Snapshot(Rows);
        // The snapshot carries one focused account and symbol; the table is shown only when that
        // focus belongs to this view's account and a symbol is set.
        var mine = snap.AccountId == AccountId && snap.WireId.Length > 0;
        // Prices use the focused symbol's digit count, e.g. Digits 5 gives format F5, so 1.085
        // shows as 1.08500.
        string Px(double v) => v.ToString("F" + snap.Digits, CultureInfo.InvariantCulture);

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "content");
        b.AddMarkupContent(2, "<div class=\"view-label\">MINETIA · TIME &amp; SALES</div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "tape-head");
        b.OpenElement(5, "select");
        // When the focus is not this account's, the select shows the empty placeholder option.
        b.AddAttribute(6, "value", mine ? snap.Name : "");
        b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Choose(e.Value?.ToString())));
        b.AddMarkupContent(8, "<option value=\"\">— symbol —</option>");
        foreach (var sym in (S?.Catalog ?? []).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            b.OpenElement(9, "option");
            b.AddAttribute(10, "value", sym.Name);
            b.AddContent(11, sym.Name);
            b.CloseElement();
        }
        b.CloseElement();
        // The statistics line needs both this view's focus and a session reported by the snapshot.
        if (mine && snap.HasSession)
        {
            b.OpenElement(12, "span");
            b.AddAttribute(13, "class", "mono tape-stats");
            b.AddContent(14, $"hi {Px(snap.SessionHi)} · lo {Px(snap.SessionLo)} · {snap.PerSec} prints/s · {snap.TotalCount} prints");
            b.CloseElement();
        }
        b.CloseElement();

        if (!mine)
        {
            b.AddMarkupContent(15, "<div class=\"empty\">choose a symbol to stream its prints</div>");
        }
        else
        {
            b.OpenElement(16, "table");
            b.AddAttribute(17, "class", "grid mono tape");
            b.AddMarkupContent(18, "<thead><tr><th>time</th><th>bid</th><th>ask</th><th>mid</th><th>Δ</th><th>spread</th></tr></thead>");
            b.OpenElement(19, "tbody");
            foreach (var p in snap.Prints)
            {
                b.OpenElement(20, "tr");
                // The row class comes from the sign of Dir: up, down, or none when it is zero.
                b.AddAttribute(21, "class", p.Dir > 0 ? "up" : p.Dir < 0 ? "down" : null);
                // The arrow carries the sign, so the delta is shown as an absolute value; a Delta
                // of -0.00002 with 5 digits shows as ▼ 0.00002.
                b.AddMarkupContent(22, $"<td>{p.TsUtc.ToLocalTime():HH:mm:ss.fff}</td><td>{Px(p.Bid)}</td><td>{Px(p.Ask)}</td><td>{Px(p.Mid)}</td>" +
                    $"<td>{(p.Dir > 0 ? "▲" : p.Dir < 0 ? "▼" : "·")} {Px(Math.Abs(p.Delta))}</td><td>{Px(p.Spread)}</td>");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Besides unsubscribing, this clears TapeStore's focus.
    /// </summary>
    public void Dispose()
    {
        Tape.Changed -= OnChanged;
        Tape.ClearFocus();
    }
}
