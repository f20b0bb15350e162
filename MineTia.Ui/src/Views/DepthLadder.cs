/*
 * Renders a Level 2 depth ladder for one account and symbol as a hand-built Blazor render tree.
 * Session, symbol and book are looked up again through the injected session manager and market
 * data store on every property read. A single depth subscription is tracked as an "id:symbol" key
 * and re-synced when parameters change and whenever the store or the session manager raises
 * Changed. Clicking a price level writes limit-ticket fields into the shared AppState and opens
 * the ticket dock. Dispose detaches both handlers and releases any subscription still held.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

// ──────────────────────────────────────────────────────────────────────────────
// Level 2 DEPTH LADDER for one account's symbol.
//
// Each account has its own Level 2 book, so the ladder subscribes per
// account + symbol. A venue that streams no depth shows an honest empty
// ladder — never invented levels.
//
// Subscription happens only while the session is Up and the venue publishes
// depth; levels are clamped to a 20-level ceiling.
// ──────────────────────────────────────────────────────────────────────────────
namespace MineTia.Ui.Views;

public class DepthLadder : ComponentBase, IDisposable
{
    [Inject] AppState St { get; set; } = null!;
    [Inject] MarketDataStore Md { get; set; } = null!;
    [Inject] FixSessionManager Mgr { get; set; } = null!;

    /// <summary>
    /// Invariant culture keeps the decimal point fixed in prices, sizes and CSS widths, whatever
    /// the user's locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private const string Gap = " ";

    /// <summary>The account whose Level 2 book this ladder shows — each slot
    /// renders ITS OWN book, never the selected terminal's.</summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>The slot's viewed symbol.</summary>
    [Parameter] public string? Symbol { get; set; }

    /// <summary>
    /// Empty means no subscription is held; the key keeps the account id it was made for, so the
    /// release still reaches the right account after AccountId changes.
    /// </summary>
    private string _armed = "";   // "<accountId>:<symbol>" we subscribed

    /// <summary>
    /// Every S, Sym and Book read calls the manager again, so the values follow session changes
    /// without any caching here.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);
    private SymbolInfo? Sym => S?.FindByName((Symbol ?? "").Trim());
    private DepthBook? Book => S is null || Sym is null ? null : Md.GetBook(S.Account.Id, Sym.WireId);
    private bool Live => S is not null && S.State == FixSessionState.LoggedOn;
    private int Digits => Sym?.Digits ?? 5;
    /// <summary>
    /// An account depth setting of zero or less falls back to 10 levels; for example 0 gives 10, 5
    /// gives 5 and 35 gives 20.
    /// </summary>
    private int Levels => Math.Min(S?.Account.DepthLevels is > 0 ? S.Account.DepthLevels : 10, 20);

    /// <summary>
    /// A null session also fails the SupportsDepth check and shows "top-of-book only"; the level
    /// count adds both sides of the book.
    /// </summary>
    private string Status => S?.Account.SupportsDepth != true
        ? "top-of-book only"
        : Book is { HasDepth: true } b ? $"depth stream · {b.Bids.Length + b.Asks.Length} levels" : "depth · waiting";

    /// <summary>
    /// Zero or negative prices show a dash; decimals follow the symbol's Digits (5 when unknown),
    /// clamped to 0..8, so 1.23456 with 5 digits stays "1.23456".
    /// </summary>
    private string F(double v) => v <= 0 ? "—" : v.ToString("F" + Math.Clamp(Digits, 0, 8), Ci);

    /// <summary>
    /// Sizes of 100 or more drop decimals and smaller ones keep one; for example 250.4 gives "250"
    /// and 12.5 gives "12.5".
    /// </summary>
    private static string Sz(double v) => v <= 0 ? "—" : v.ToString(v >= 100 ? "0" : "0.0", Ci);

    private string Spread(DepthBook b)
    {
        if (b.Spread <= 0) return "—";
        // A pip is taken as one unit of the second-to-last decimal: with 5 digits it is 0.0001, so
        // a spread of 0.00012 shows "1.2p"; Digits of 0 or 1 give a pip of 1.
        var pipU = Math.Pow(10, -Math.Max(0, Digits - 1));
        return (b.Spread / pipU).ToString("0.0", Ci) + "p";
    }

    private static double MaxSize(DepthBook b)
    {
        double m = 0;
        foreach (var l in b.Bids) m = Math.Max(m, l.Size);
        foreach (var l in b.Asks) m = Math.Max(m, l.Size);
        // Returning 1 for an empty or all-zero book keeps Pct from dividing by zero.
        return m <= 0 ? 1 : m;
    }

    /// <summary>
    /// Bar width as a percent of the largest level on either side, so both columns share one scale;
    /// size 30 against a max of 120 gives "25".
    /// </summary>
    private static string Pct(double size, double max)
        => Math.Clamp(size / max * 100.0, 0, 100).ToString("0", Ci);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "l2-wrap");
        BuildHeader(b);
        // The book is read once into a local so the HasDepth check and the render use the same
        // object.
        var book = Book;
        if (book is { HasDepth: true }) BuildDom(b, book);
        else BuildEmpty(b);
        b.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder b)
    {
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "l2-acct-h");
        b.OpenElement(4, "span");
        // With Live false the class is "dot " with no "on".
        b.AddAttribute(5, "class", "dot " + (Live ? "on" : null));
        b.CloseElement();
        b.AddMarkupContent(6, Gap);
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "aid mono");
        b.AddContent(9, S?.Account.Name ?? "—");
        b.CloseElement();
        b.AddMarkupContent(10, Gap);
        b.AddMarkupContent(11, "<span class=\"arole\">QUOTE leg</span>" + Gap);
        b.OpenElement(12, "span");
        b.AddAttribute(13, "class", "acount mono");
        b.AddContent(14, Status);
        b.CloseElement();
        b.CloseElement();
    }

    private void BuildDom(RenderTreeBuilder b, DepthBook book)
    {
        var max = MaxSize(book);
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "l2-dom");

        // Bids: size, then price. Clicking a bid prefills a Sell limit.
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "l2-col bids");
        b.AddMarkupContent(19, "<div class=\"l2-ch\"><span class=\"lbl-b\">BID SIZE</span><span style=\"margin-left:auto\" class=\"lbl-b\">PRICE</span></div>");
        var rank = 0;
        // Only the first Levels entries are drawn; rank 0 marks the first entry in the array as
        // best.
        foreach (var lvl in book.Bids.Take(Levels))
        {
            // The price is copied into a local so each click handler closes over its own level's
            // price.
            var price = lvl.Price;
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "l2-lv bid " + (rank++ == 0 ? "best" : null));
            b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prefill("Sell", price)));
            b.AddAttribute(23, "title", "Sell limit at " + F(price));
            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "bar");
            b.AddAttribute(26, "style", "width:" + Pct(lvl.Size, max) + "%");
            b.CloseElement();
            b.AddMarkupContent(27, Gap);
            b.OpenElement(28, "span");
            b.AddAttribute(29, "class", "sz");
            b.AddContent(30, Sz(lvl.Size));
            b.CloseElement();
            b.AddMarkupContent(31, Gap);
            b.OpenElement(32, "span");
            b.AddAttribute(33, "class", "px");
            b.AddContent(34, F(price));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(35, Gap);

        // Asks: price, then size. Clicking an ask prefills a Buy limit.
        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "l2-col asks");
        b.AddMarkupContent(38, "<div class=\"l2-ch\"><span class=\"lbl-a\">PRICE</span><span style=\"margin-left:auto\" class=\"lbl-a\">ASK SIZE</span></div>");
        rank = 0;
        // Rank is reset above so the first ask is marked best on its own.
        foreach (var lvl in book.Asks.Take(Levels))
        {
            var price = lvl.Price;
            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "l2-lv ask " + (rank++ == 0 ? "best" : null));
            b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prefill("Buy", price)));
            b.AddAttribute(42, "title", "Buy limit at " + F(price));
            b.OpenElement(43, "div");
            b.AddAttribute(44, "class", "bar");
            b.AddAttribute(45, "style", "width:" + Pct(lvl.Size, max) + "%");
            b.CloseElement();
            b.AddMarkupContent(46, Gap);
            b.OpenElement(47, "span");
            b.AddAttribute(48, "class", "px");
            b.AddContent(49, F(price));
            b.CloseElement();
            b.AddMarkupContent(50, Gap);
            b.OpenElement(51, "span");
            b.AddAttribute(52, "class", "sz");
            b.AddContent(53, Sz(lvl.Size));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(54, Gap);

        // Summary strip: spread, mid and the summed sizes per side.
        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "l2-mid mono");
        b.OpenElement(57, "span");
        b.AddContent(58, "spread ");
        b.OpenElement(59, "b");
        b.AddContent(60, Spread(book));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(61, Gap);
        b.OpenElement(62, "span");
        b.AddContent(63, "mid ");
        b.OpenElement(64, "b");
        // A mid of zero or less shows a dash.
        b.AddContent(65, book.Mid > 0 ? F(book.Mid) : "—");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(66, Gap);
        b.OpenElement(67, "span");
        b.AddMarkupContent(68, "Σbid ");
        b.OpenElement(69, "b");
        b.AddAttribute(70, "style", "color:var(--bid)");
        b.AddContent(71, Sz(book.SumBid));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(72, Gap);
        b.OpenElement(73, "span");
        b.AddMarkupContent(74, "Σask ");
        b.OpenElement(75, "b");
        b.AddAttribute(76, "style", "color:var(--ask)");
        b.AddContent(77, Sz(book.SumAsk));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(78, Gap);

        // Imbalance bar: the bid share of the book.
        b.OpenElement(79, "div");
        b.AddAttribute(80, "class", "l2-imbal");
        b.OpenElement(81, "div");
        b.AddAttribute(82, "class", "b");
        // BidShare is scaled by 100 and not clamped here, so the bar width is whatever the book
        // reports.
        b.AddAttribute(83, "style", "width:" + (book.BidShare * 100.0).ToString("0.0", Ci) + "%");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.AddMarkupContent(84, Gap);

        b.OpenElement(85, "div");
        b.AddAttribute(86, "class", "l2-hint mono");
        b.AddMarkupContent(87, "click a level → prefills the ticket as a Limit at that price · aggregated by price, top ");
        b.AddContent(88, Levels);
        b.AddMarkupContent(89, " · sizes in quote units");
        b.CloseElement();
    }

    private void BuildEmpty(RenderTreeBuilder b)
    {
        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "l2-empty mono");
        // The checks run in order: no resolved symbol, no depth support, session not logged on,
        // then logged on but no depth received yet.
        if (Sym is null)
        {
            b.AddMarkupContent(92, "<span>select a symbol to view its depth</span>");
        }
        else if (S?.Account.SupportsDepth != true)
        {
            b.OpenElement(93, "span");
            b.AddContent(94, S is null ? "account offline" : "this venue streams top-of-book only — no Level 2 depth");
            b.CloseElement();
        }
        else if (!Live)
        {
            b.AddMarkupContent(95, "<span>session offline — connect to stream depth</span>");
        }
        else
        {
            b.AddMarkupContent(96, "<span>waiting for the depth stream…</span>");
        }
        b.CloseElement();
    }

    private void Prefill(string side, double price)
    {
        // Without a resolved symbol nothing is written to AppState.
        if (Sym is null) return;
        // Ticket fields, dock tab and open flag are set before Raise so all of them are in place
        // when it is called.
        St.TicketAccountId = AccountId;
        St.TicketSymbol = Sym.Name;
        St.TicketType = "Limit";
        St.TicketPrice = price;
        St.DockTab = "TICKET";
        St.DockOpen = true;
        St.Raise();
    }

    private async Task SyncSubscriptionAsync()
    {
        // The slot's symbol on its own account.
        var want = S is not null && Sym is not null && Live && S.Account.SupportsDepth
            ? $"{AccountId}:{Sym.Name}"
            : "";
        // An unchanged key means nothing to do, so repeated Changed events cost one string
        // compare.
        if (want == _armed) return;
        // The key is stored before the release and the subscribe call are awaited, so a sync that
        // runs during either await sees the new key and returns instead of doing them twice.
        var old = _armed;
        _armed = want;
        if (old.Length > 0)
        {
            // Splitting at the first colon only keeps a symbol that itself contains ':' intact.
            var parts = old.Split(':', 2);
            if (long.TryParse(parts[0], out var id)) await Mgr.UnsubscribeDepthAsync(id, parts[1]);
        }
        // Sym is re-read after the awaited release, since the session may have changed while it
        // ran.
        if (want.Length > 0 && Sym is not null) await Mgr.SubscribeDepthAsync(AccountId, Sym.Name);
    }

    protected override void OnInitialized()
    {
        // Both sources can change whether a subscription is wanted, for example a session reaching
        // LoggedOn, so both trigger a re-sync.
        Md.Changed += OnChanged;
        Mgr.Changed += OnChanged;
    }

    /// <summary>
    /// A new AccountId or Symbol from the parent re-keys the subscription before the render.
    /// </summary>
    protected override Task OnParametersSetAsync() => SyncSubscriptionAsync();

    private void OnChanged()
    {
        // The handler may run off the renderer's thread, so the work is marshalled through
        // InvokeAsync; the task is discarded and not awaited.
        _ = InvokeAsync(async () =>
        {
            await SyncSubscriptionAsync();
            // The render follows the sync so the status text matches the subscription just set.
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        Md.Changed -= OnChanged;
        Mgr.Changed -= OnChanged;
        if (_armed.Length > 0)
        {
            var parts = _armed.Split(':', 2);
            // Dispose is synchronous, so the release is started and not awaited.
            if (long.TryParse(parts[0], out var id)) _ = Mgr.UnsubscribeDepthAsync(id, parts[1]);
        }
    }
}
