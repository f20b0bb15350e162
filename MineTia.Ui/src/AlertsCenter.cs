/*
 * Draws a title-bar bell button with an unread badge and, when toggled open, a panel for adding,
 * arming, disarming and deleting price alert rules and for reading recent alert history. All data
 * and every change come from AlertEngine. The component keeps only the open flag, the chosen
 * account, the form's raw text and the last validation error. Each AlertEngine Changed event
 * re-renders the component, and Dispose drops that subscription. Typed input is checked only when
 * Add is pressed: AddRule resolves the symbol through the chosen account's session before saving a
 * rule.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>
/// Title-bar alerts: a bell with the unread count that opens a panel to add a price alert, arm,
/// disarm or delete rules, and read the fired history (price, fill and reject alerts).
/// </summary>
public class AlertsCenter : ComponentBase, IDisposable
{
    [Inject] private AlertEngine Alerts { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Toggled by the bell button; the panel is built only while this is true.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Zero means no account chosen yet; BuildPanel replaces it with the first session's account
    /// the first time the panel renders with any session present.
    /// </summary>
    private long _account;
    /// <summary>
    /// Symbol and price are kept as raw text and are not checked until AddRule runs.
    /// </summary>
    private string _symbol = "";
    private string _price = "";
    private AlertCondition _cond = AlertCondition.CrossesAbove;
    private string? _error;

    /// <summary>
    /// Every AlertEngine change, from any screen, re-renders this component; Dispose removes the
    /// handler again.
    /// </summary>
    protected override void OnInitialized() => Alerts.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so a re-render works
    /// whatever thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The callback is bound to this component, so Blazor re-renders it after the action runs; this
    /// is why toggling _open needs no explicit StateHasChanged.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action a) => EventCallback.Factory.Create<MouseEventArgs>(this, a);
    /// <summary>
    /// A null change value becomes an empty string, so the setters below never see null.
    /// </summary>
    private EventCallback<ChangeEventArgs> Change(Action<string> a) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, e => a(e.Value?.ToString() ?? ""));

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var unread = Alerts.UnreadCount;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "alerts-center");
        b.OpenElement(2, "button");
        // When closed this concatenates null, leaving the class "iconbtn " with a trailing space.
        b.AddAttribute(3, "class", "iconbtn " + (_open ? "on" : null));
        b.AddAttribute(4, "title", $"Alerts · {Alerts.ArmedCount} armed");
        b.AddAttribute(5, "onclick", Click(() => _open = !_open));
        b.AddContent(6, Icons.Info(16));
        if (unread > 0)
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "ac-badge");
            b.AddContent(9, unread);
            b.CloseElement();
        }
        b.CloseElement();
        if (_open) BuildPanel(b);
        b.CloseElement();
    }

    private void BuildPanel(RenderTreeBuilder b)
    {
        var sessions = Mgr.Sessions.ToList();
        // If there are no sessions, _account stays 0.
        if (_account == 0 && sessions.Count > 0) _account = sessions[0].Account.Id;
        // The region gives BuildPanel its own sequence numbers starting from 0, so they cannot
        // clash with the 0–9 used by BuildRenderTree.
        b.OpenRegion(10);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ac-panel");
        b.AddMarkupContent(2, "<div class=\"ac-h\">Price alert</div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "ac-form");
        b.OpenElement(5, "select");
        b.AddAttribute(6, "value", _account.ToString(CultureInfo.InvariantCulture));
        // Text that does not parse as a long resets the choice to 0.
        b.AddAttribute(7, "onchange", Change(v => _account = long.TryParse(v, out var id) ? id : 0));
        foreach (var s in sessions)
        {
            b.OpenElement(8, "option");
            b.AddAttribute(9, "value", s.Account.Id.ToString(CultureInfo.InvariantCulture));
            b.AddContent(10, s.Account.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(11, "input");
        b.AddAttribute(12, "placeholder", "symbol");
        b.AddAttribute(13, "value", _symbol);
        b.AddAttribute(14, "onchange", Change(v => _symbol = v.Trim()));
        b.CloseElement();
        b.OpenElement(15, "select");
        b.AddAttribute(16, "value", _cond.ToString());
        // Text that names no AlertCondition falls back to CrossesAbove.
        b.AddAttribute(17, "onchange", Change(v => _cond = Enum.TryParse<AlertCondition>(v, out var c) ? c : AlertCondition.CrossesAbove));
        // The option values must equal the enum member names, because the change handler above
        // parses them with Enum.TryParse.
        b.AddMarkupContent(18, "<option value=\"CrossesAbove\">crosses above</option><option value=\"CrossesBelow\">crosses below</option>");
        b.CloseElement();
        b.OpenElement(19, "input");
        b.AddAttribute(20, "placeholder", "price");
        b.AddAttribute(21, "value", _price);
        b.AddAttribute(22, "onchange", Change(v => _price = v.Trim()));
        b.CloseElement();
        b.OpenElement(23, "button");
        b.AddAttribute(24, "class", "btn primary");
        b.AddAttribute(25, "onclick", Click(AddRule));
        b.AddContent(26, "Add");
        b.CloseElement();
        b.CloseElement();
        if (_error is not null)
        {
            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "ac-err");
            b.AddContent(29, _error);
            b.CloseElement();
        }

        b.AddMarkupContent(30, "<div class=\"ac-h\">Rules</div>");
        foreach (var r in Alerts.Rules)
        {
            // The id is copied so each row's Arm and Delete lambdas act on that row's rule and not
            // on the rule object.
            var id = r.Id;
            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "ac-row " + (r.Armed ? "armed" : "off"));
            b.OpenElement(33, "span");
            b.AddAttribute(34, "class", "mono");
            // The arrow shows the condition: ↑ for CrossesAbove, ↓ for anything else. The price
            // uses the invariant culture, so it always shows a dot as the decimal mark.
            b.AddContent(35, $"{AccountName(r.AccountId)} · {r.Symbol} {(r.Condition == AlertCondition.CrossesAbove ? "↑" : "↓")} {r.Price.ToString(CultureInfo.InvariantCulture)}");
            b.CloseElement();
            b.OpenElement(36, "button");
            b.AddAttribute(37, "class", "btn sm");
            b.AddAttribute(38, "onclick", Click(() => Alerts.ToggleArmed(id)));
            b.AddContent(39, r.Armed ? "Disarm" : "Arm");
            b.CloseElement();
            b.OpenElement(40, "button");
            b.AddAttribute(41, "class", "btn sm");
            b.AddAttribute(42, "title", "Delete rule");
            b.AddAttribute(43, "onclick", Click(() => Alerts.DeleteRule(id)));
            b.AddContent(44, "×");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "ac-h");
        b.AddContent(47, "History");
        b.OpenElement(48, "button");
        b.AddAttribute(49, "class", "btn sm");
        b.AddAttribute(50, "onclick", Click(Alerts.MarkAllRead));
        b.AddContent(51, "Mark all read");
        b.CloseElement();
        b.OpenElement(52, "button");
        b.AddAttribute(53, "class", "btn sm");
        b.AddAttribute(54, "onclick", Click(Alerts.ClearHistory));
        b.AddContent(55, "Clear");
        b.CloseElement();
        b.CloseElement();
        // Only the first 50 events are rendered, in the order Alerts.Events yields them.
        foreach (var e in Alerts.Events.Take(50))
        {
            b.OpenElement(56, "div");
            // The event kind in lower case becomes a CSS class; unread events also get "unread".
            b.AddAttribute(57, "class", $"ac-ev {e.Kind.ToString().ToLowerInvariant()} {(e.Read ? null : "unread")}");
            b.AddContent(58, $"{e.TsUtc.ToLocalTime():HH:mm:ss} · {e.Kind} · {e.Symbol} {e.Text}");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Rules whose account has no session show "?" instead of a name.
    /// </summary>
    private string AccountName(long id) => Mgr.Get(id)?.Account.Name ?? "?";

    /// <summary>
    /// The symbol must exist in the chosen account's catalog; the rule then stores the catalog's
    /// own Name and WireId, not the typed text.
    /// </summary>
    private void AddRule()
    {
        var sym = Mgr.Get(_account)?.FindByName(_symbol);
        if (sym is null) { _error = "unknown symbol for this account"; return; }
        // NumberStyles.Any with the invariant culture reads "1.0850" as 1.085, and reads "1,085"
        // as 1085 because the comma counts as a thousands separator. Zero, negative or unparsable
        // text sets the error and saves nothing.
        if (!double.TryParse(_price, NumberStyles.Any, CultureInfo.InvariantCulture, out var px) || px <= 0) { _error = "enter a price above 0"; return; }
        _error = null;
        Alerts.SaveRule(new AlertRule
        {
            AccountId = _account, Symbol = sym.Name, WireId = sym.WireId, Condition = _cond, Price = px,
            CreatedUtc = DateTime.UtcNow,
        });
        // Only the price is cleared, so account, symbol and condition stay filled in for the next
        // rule.
        _price = "";
    }

    public void Dispose() => Alerts.Changed -= OnChanged;
}
