/*
 * Renders a keyboard-driven command palette and a hotkey cheat-sheet as overlays, and turns global
 * key presses into trading and navigation actions. After the first render, a JS module is imported
 * and given a .NET reference, and it forwards key presses to OnKey. OnKey sends a key to palette
 * navigation, cheat-sheet dismissal or the trading hotkeys, depending on which overlay is open.
 * The command list is rebuilt from AppState, MarketDataStore and FixSessionManager on each render
 * or key press. Actions either write AppState and call Raise, or place and cancel orders through
 * FixSessionManager.
 */
using System;
using System.Collections.Generic;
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
/// <summary>The ⌘K command palette + "?" cheat-sheet. This component is a shell overlay:
/// ⌘/Ctrl+K opens it, "?" shows the shortcut cheat-sheet, Esc dismisses both. Selecting a
/// command navigates / switches account / opens a view via <see cref="AppState"/>.</summary>
public class CommandPalette : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    /// <summary>
    /// Source of positions and working orders for Flatten and the cancel-all action.
    /// </summary>
    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// In the shown paths, opening the palette clears _cheat, and the cheat-sheet opens only after
    /// the palette has closed, so at most one overlay shows at a time.
    /// </summary>
    private bool _open, _cheat;
    private string _query = "";
    /// <summary>
    /// Index into the current Filtered() list, not into the full command list; it resets to 0
    /// whenever the query changes or the palette opens.
    /// </summary>
    private int _sel;
    private ElementReference _input;
    private DotNetObjectReference<CommandPalette>? _ref;
    private IJSObjectReference? _mod;
    /// <summary>
    /// Set by Toggle and consumed in OnAfterRenderAsync, because the input element exists only
    /// after the palette has rendered.
    /// </summary>
    private bool _pendingFocus;
    /// <summary>
    /// Serves both as the quantity increment for +/− and as the smallest quantity StepQty allows.
    /// </summary>
    private const double QtyStep = 0.01;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Command palette
        if (_open)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pal-overlay");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "pal");
            // Stops clicks inside the panel from reaching the overlay's onclick, which would
            // otherwise close the palette.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "pal-in");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "mag");
            builder.AddContent(10, Icons.Search(15));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n                ");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "class", "pal-input");
            builder.AddAttribute(14, "placeholder", "Type a command, symbol or account…");
            builder.AddAttribute(15, "spellcheck", "false");
            builder.AddAttribute(16, "autocomplete", "off");
            // The value binding is one-way; OnInput copies typed text back into _query, which
            // drives filtering on the next render.
            builder.AddAttribute(17, "value", _query);
            builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.AddElementReferenceCapture(19, r => _input = r);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n                ");
            builder.AddMarkupContent(21, "<span class=\"pal-esc\">ESC</span>");
            builder.CloseElement();

            var cmds = Filtered();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "pal-list");
            string? grp = null; int idx = 0;
            foreach (var c in cmds)
            {
                // A group header is emitted whenever the group differs from the previous row,
                // which relies on BuildCommands adding each group's commands together; filtering
                // keeps that order.
                if (c.Group != grp)
                {
                    grp = c.Group;
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "pal-grp");
                    builder.AddContent(26, c.Group);
                    builder.CloseElement();
                }
                // Copies the counter so each row's mouseenter lambda captures its own index rather
                // than the final value of idx.
                var i = idx;
                builder.OpenElement(27, "div");
                // Only the row at _sel gets the "act" class; other rows get "pal-row " with a
                // trailing space.
                builder.AddAttribute(28, "class", "pal-row " + (i == _sel ? "act" : null));
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(c)));
                // Hovering moves the keyboard selection, so Enter then runs the hovered row.
                builder.AddAttribute(30, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sel = i; }));
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "pic");
                builder.AddContent(33, c.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                        ");
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "plab");
                builder.AddContent(37, c.Label);
                builder.OpenElement(38, "small");
                builder.AddContent(39, c.Sublabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                        ");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "pkey");
                builder.AddContent(43, c.Shortcut);
                builder.CloseElement();
                builder.CloseElement();
                idx++;
            }
            if (cmds.Count == 0) builder.AddMarkupContent(44, "<div class=\"pal-none\">No matching command</div>");
            builder.CloseElement();

            builder.AddMarkupContent(45, "\n            ");
            builder.AddMarkupContent(46, "<div class=\"pal-foot\"><span><b>↑↓</b> navigate</span><span><b>↵</b> run</span><span><b>Esc</b> close</span><span><b>?</b> cheat-sheet</span></div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Hotkey cheat-sheet
        if (_cheat)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "pal-overlay");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cheat = false; }));
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "pal pal-cheat");
            builder.AddEventStopPropagationAttribute(52, "onclick", true);
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "pal-in");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "mag");
            builder.AddContent(57, Icons.Search(15));
            builder.CloseElement();
            builder.AddMarkupContent(58, "<span class=\"pal-cheat-t\">Hotkey cheat-sheet</span>");
            builder.AddMarkupContent(59, "<span class=\"pal-esc\">ESC</span>");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n            ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "cheat");
            foreach (var r in CheatRows)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "cq");
                builder.OpenElement(65, "span");
                builder.AddAttribute(66, "class", "kc " + r.color);
                builder.AddContent(67, r.key);
                builder.CloseElement();
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "cl");
                // The description is cast to MarkupString so the <b> tags in CheatRows render as
                // HTML.
                builder.AddContent(70, (MarkupString)r.desc);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // ---------------- JS interop for the global keydown handler ----------------

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The .NET reference handed to the module's init is what lets the JS side call the
        // [JSInvokable] OnKey.
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            _mod = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/MineTia.Ui/palette.js");
            await _mod.InvokeVoidAsync("init", _ref);
        }
        if (_pendingFocus)
        {
            _pendingFocus = false;
            // Focus can fail if the input is not in the DOM yet; the error is swallowed and the
            // flag stays cleared.
            try { await _input.FocusAsync(); } catch { /* not rendered yet */ }
        }
    }

    [JSInvokable]
    public async Task OnKey(string key, bool ctrl, bool meta, bool alt, bool shift, bool editable)
    {
        // Ctrl/Cmd+K is checked first, so it toggles the palette even while typing in a field or
        // while the cheat-sheet is open.
        if ((ctrl || meta) && string.Equals(key, "k", StringComparison.OrdinalIgnoreCase))
        {
            await Toggle();
            return;
        }

        // While the palette is open, only these four keys act and every other key returns here;
        // this check comes before the editable check because the palette's own input is editable.
        if (_open)
        {
            switch (key)
            {
                case "Escape": Close(); break;
                case "ArrowDown": Move(1); break;
                case "ArrowUp": Move(-1); break;
                case "Enter": await RunSelected(); break;
            }
            return;
        }

        // With focus in an editable field the key belongs to the field: no hotkey acts.
        if (editable) return;

        if (_cheat)
        {
            // Escape only closes the cheat-sheet; every other key is ignored while it is shown.
            if (key == "Escape") { _cheat = false; await InvokeAsync(StateHasChanged); }
            return;
        }

        // A Ctrl/Cmd chord, such as Ctrl+F or Ctrl+S, belongs to the browser: no hotkey acts.
        if (ctrl || meta) return;

        switch (key)
        {
            // Single-letter hotkeys accept either case, so they still work with Shift or Caps
            // Lock.
            case "B" or "b": await Buy(); break;
            case "S" or "s": await Sell(); break;
            case "F" or "f": await Flatten(); break;
            case "Escape": await CancelAllWorking(); break;
            case "?": _cheat = true; await InvokeAsync(StateHasChanged); break;
            // "=" is accepted alongside "+", so the quantity can be stepped up without holding
            // Shift.
            case "+" or "=": StepQty(QtyStep); break;
            case "-": StepQty(-QtyStep); break;
        }
    }

    // ---------------- palette actions ----------------

    private async Task Toggle()
    {
        // Toggle doubles as close; opening always starts with an empty query and the first row
        // selected.
        if (_open) { Close(); return; }
        _open = true; _cheat = false; _query = ""; _sel = 0; _pendingFocus = true;
        // Reports the open state to the JS module before the re-render.
        if (_mod is not null) await _mod.InvokeVoidAsync("setPaletteOpen", true);
        await InvokeAsync(StateHasChanged);
    }

    private void Close()
    {
        _open = false;
        // Not awaited, because Close is synchronous; it is also used directly as the overlay's
        // click handler.
        _mod?.InvokeVoidAsync("setPaletteOpen", false).AsTask();
        // Goes through InvokeAsync because Close can be reached from OnKey, which is called from
        // JS interop rather than from a render event.
        InvokeAsync(StateHasChanged);
    }

    private void OnInput(ChangeEventArgs e) { _query = e.Value?.ToString() ?? ""; _sel = 0; }

    private void Move(int d)
    {
        var n = Filtered().Count;
        if (n == 0) return;
        // The double modulo wraps both ways, because C# % keeps the sign of the dividend. For
        // example, with n=3, _sel=0 and d=-1: (-1 % 3 + 3) % 3 = 2, the last row.
        _sel = ((_sel + d) % n + n) % n;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task RunSelected()
    {
        // The list is rebuilt and the index bounds-checked, since the commands may differ from
        // those last rendered.
        var cmds = Filtered();
        if (_sel >= 0 && _sel < cmds.Count) await Run(cmds[_sel]);
    }

    private async Task Run(Command c)
    {
        // The palette closes before the command runs, and any exception from the command is
        // discarded, so a failing order never leaves the palette stuck open.
        Close();
        try { await c.Run(); } catch { /* ignore */ }
    }

    /// <summary>The command list: the static actions plus the dynamic
    /// symbol/account/view entries, in their groups.</summary>
    private List<Command> BuildCommands()
    {
        // The order of the Add calls fixes the group order shown: Actions, Navigate, Accounts,
        // then Views.
        var list = new List<Command>();
        var acctId = St.TicketAccountId;
        var sym = St.TicketSymbol;

        list.Add(new Command("act.buy", "Actions", "Buy at ticket", "market order · current symbol", "▲", "B", Buy));
        list.Add(new Command("act.sell", "Actions", "Sell at ticket", "market order · current symbol", "▼", "S", Sell));
        list.Add(new Command("act.flatten", "Actions", "Flatten " + sym, "close position + cancel orders", "✕", "F", Flatten));
        list.Add(new Command("act.cancel", "Actions", "Cancel all working", "pull every working order", "↻", "Esc", CancelAllWorking));

        // Symbol entries appear only when an account is selected, limited to that account's 40
        // entries with the highest Ticks.
        if (acctId != 0)
            foreach (var q in Md.For(acctId).OrderByDescending(q => q.Ticks).Take(40))
            {
                // Copied into a local so the closure holds the name string rather than the quote
                // object.
                var name = q.Name;
                list.Add(new Command("nav.sym." + name, "Navigate", "Go to symbol: " + name, "jump & focus ticket", "◈", "↵",
                    () => GoToSymbol(name)));
            }

        // Adds one entry per session known to the manager, each switching the ticket to that
        // session's account.
        foreach (var s in Mgr.Sessions)
        {
            var id = s.Account.Id; var an = s.Account.Name;
            list.Add(new Command($"acct.{id}", "Accounts", "Switch account: " + an, "active FIX session", "▦", "↵",
                () => SwitchAccount(id)));
        }

        if (acctId != 0)
        {
            // Falls back to "account" for tab titles when no session exists for the id.
            var an = Mgr.Get(acctId)?.Account.Name ?? "account";
            list.Add(new Command("view.quotes", "Views", "Open Live Quotes", "view", "▤", "↵", () => OpenView("acct:" + acctId + ":quotes", "activity", an + " · Quotes")));
            list.Add(new Command("view.symbols", "Views", "Open Symbols", "view", "▨", "↵", () => OpenView("acct:" + acctId + ":symbols", "dollar", an + " · Symbols")));
            list.Add(new Command("view.fixlog", "Views", "Open FIX Log", "view", "▥", "↵", () => OpenView("acct:" + acctId + ":fixlog", "scroll", an + " · FIX Log")));
        }

        list.Add(new Command("view.overview", "Views", "Open Overview", "view", "▦", "↵", () => OpenView("overview", "grid", "Overview")));
        list.Add(new Command("view.settings", "Views", "Open Settings", "view", "⚙", "↵", () => OpenView("settings", "gear", "Settings")));
        // When run from the palette, Run has already closed it, so this opens the cheat-sheet in
        // its place.
        list.Add(new Command("view.cheat", "Views", "Show cheat-sheet", "every keyboard shortcut", "?", "?", () => { _cheat = true; return InvokeAsync(StateHasChanged); }));

        return list;
    }

    private List<Command> Filtered()
    {
        var all = BuildCommands();
        // Each space-separated word must appear, case-insensitively, in the label, sublabel and
        // group joined together. For example, "open fix" matches "Open FIX Log", whose text is
        // "open fix log view views".
        var q = _query.Trim();
        if (q.Length == 0) return all;
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return all.Where(c =>
        {
            var hay = (c.Label + " " + c.Sublabel + " " + c.Group).ToLowerInvariant();
            return parts.All(p => hay.Contains(p.ToLowerInvariant()));
        }).ToList();
    }

    private Task GoToSymbol(string name)
    {
        // Points the ticket at the symbol and brings the dock forward on its TICKET tab; Raise
        // tells listeners that AppState changed.
        St.TicketSymbol = name;
        St.DockOpen = true;
        St.DockTab = "TICKET";
        St.Raise();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Sets both the ticket account and the dock scope, so the two stay on the same account.
    /// </summary>
    private Task SwitchAccount(long id) { St.TicketAccountId = id; St.DockScopeAccountId = id; St.Raise(); return Task.CompletedTask; }
    private Task OpenView(string key, string icon, string title) { St.OpenTab(key, icon, title); return Task.CompletedTask; }

    private async Task Buy() => await Trade("Buy");
    private async Task Sell() => await Trade("Sell");

    private async Task Trade(string side)
    {
        // Without an account or a non-blank symbol, the hotkey silently does nothing.
        if (St.TicketAccountId == 0 || string.IsNullOrWhiteSpace(St.TicketSymbol)) return;
        // Passes the ticket's current quantity, order type, price and time-in-force unchanged,
        // with only the side set here.
        await Mgr.PlaceOrderAsync(St.TicketAccountId, St.TicketSymbol.Trim(), side, St.TicketQty, St.TicketType, St.TicketPrice, St.TicketTif);
    }

    /// <summary>Market out the open position on the active account+symbol and
    /// cancel its working orders.</summary>
    private async Task Flatten()
    {
        var acctId = St.TicketAccountId;
        var sym = St.TicketSymbol?.Trim();
        if (acctId == 0 || string.IsNullOrEmpty(sym)) return;
        // Positions receives a predicate that reports whether an account is in Hedging mode. The
        // results are then narrowed to the active account and the trimmed symbol.
        foreach (var p in Orders.Positions(id => Mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging)
                                .Where(p => p.AccountId == acctId && p.Symbol == sym))
        {
            // An empty PositionId is passed as null rather than as an empty key.
            var posKey = string.IsNullOrEmpty(p.PositionId) ? null : p.PositionId;
            // Each position is closed with an opposite-side Market order for its absolute size at
            // price 0, GTC. For example, a NetQty of -0.5 becomes a Buy of 0.5.
            await Mgr.PlaceOrderAsync(p.AccountId, p.Symbol, p.NetQty > 0 ? "Sell" : "Buy", Math.Abs(p.NetQty), "Market", 0, "GTC", posKey);
        }
        // Iterates a snapshot, so the loop never enumerates the live Working collection while
        // cancels are being sent.
        foreach (var o in Orders.Working.Where(o => o.AccountId == acctId && o.Symbol == sym).ToList())
        {
            // Cancels go through the account's order leg; an order whose account has no leg is
            // skipped.
            var s = Mgr.OrderLeg(o.AccountId);
            if (s is not null) await s.CancelOrderAsync(o.ClOrdId, o.Ticket);
        }
    }

    private async Task CancelAllWorking()
    {
        // Unlike Flatten, this cancels working orders on every account and symbol, one cancel at a
        // time in order.
        foreach (var o in Orders.Working.ToList())
        {
            var s = Mgr.OrderLeg(o.AccountId);
            if (s is not null) await s.CancelOrderAsync(o.ClOrdId, o.Ticket);
        }
    }

    private void StepQty(double d)
    {
        // Rounding to two places removes floating-point drift, and the floor keeps the quantity at
        // least one step. For example, 0.01 − 0.01 = 0 is raised back to 0.01.
        var next = Math.Round(St.TicketQty + d, 2);
        St.TicketQty = next < QtyStep ? QtyStep : next;
        St.Raise();
    }

    public async ValueTask DisposeAsync()
    {
        // Asks the module to release its handler before disposing it; interop errors after the
        // circuit has closed are swallowed.
        try { if (_mod is not null) { await _mod.InvokeVoidAsync("dispose"); await _mod.DisposeAsync(); } }
        catch { /* circuit closed */ }
        _ref?.Dispose();
    }

    /// <summary>
    /// Each row holds the key label, an extra CSS class for the key chip ("buy", "sell" or empty),
    /// and description HTML rendered as markup.
    /// </summary>
    private static readonly (string key, string color, string desc)[] CheatRows =
    {
        ("B", "buy", "<b>Buy</b> market at ticket"), ("S", "sell", "<b>Sell</b> market at ticket"),
        ("F", "", "<b>Flatten</b> current symbol"), ("Esc", "", "<b>Cancel</b> all working"),
        ("+ / −", "", "<b>Qty</b> up / down one step"), ("⌘K", "", "<b>Command</b> palette"),
        ("?", "", "<b>Help</b> — this cheat-sheet"), ("↑ ↓", "", "<b>Move</b> selection in palette"),
        ("↵", "", "<b>Run</b> highlighted command"),
    };
}
