/*
 * Renders a read-only settings page as a Blazor component: a key-value panel describing SQLite
 * persistence, a fixed list of tables, and an embedded RiskSettings component. Only two values are
 * live: the database path from the injected ConfigDb and the order count from the injected
 * OrderStore. Everything else is static markup. The view holds no state of its own and reads both
 * values afresh on each render.
 */
using Microsoft.AspNetCore.Components;
using MineTia.Core.Services;
namespace MineTia.Ui.Views;

public class SettingsView : ComponentBase
{
    /// <summary>
    /// Each builder call carries a constant sequence number that Blazor's diffing uses to match
    /// frames between renders, so numbers must stay fixed and increasing in source order; reusing
    /// or shifting them when adding rows would confuse updates. Every OpenElement needs a matching
    /// CloseElement.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddMarkupContent(2, "<div class=\"view-label\">MINETIA · SETTINGS</div>\n    ");
        builder.AddMarkupContent(3, "<h1 class=\"view-title\">Settings</h1>\n\n    ");
        builder.AddMarkupContent(4, "<div class=\"ws-seclabel\">Persistence — SQLite</div>\n    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "kv");
        builder.AddAttribute(7, "style", "margin-bottom:24px");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "kv-row");
        builder.AddMarkupContent(10, "<div class=\"kv-k\">Database</div>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "kv-v");
        builder.AddContent(13, Db.DbPath);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.AddMarkupContent(15, "<div class=\"kv-row\"><div class=\"kv-k\">Journal mode</div><div class=\"kv-v\">WAL · single writer · config writes transactional</div></div>\n        ");
        builder.AddMarkupContent(16, "<div class=\"kv-row\"><div class=\"kv-k\">Password at rest</div><div class=\"kv-v\">AES-GCM · per-install key (.obveto.key, owner-only)</div></div>\n        ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "kv-row");
        builder.AddMarkupContent(19, "<div class=\"kv-k\">Order journal</div>");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "kv-v");
        // The count is read only when the component renders, and nothing in this view subscribes
        // to store changes, so the figure can lag until something triggers a re-render.
        builder.AddContent(22, Orders.All.Count);
        builder.AddContent(23, " records (survives restart)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.AddMarkupContent(25, "<div class=\"kv-row\"><div class=\"kv-k\">Market data</div><div class=\"kv-v\">never persisted — in-memory rings only</div></div>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n    ");
        builder.AddMarkupContent(27, "<div class=\"ws-seclabel\">Tables</div>\n    ");
        builder.AddMarkupContent(28, "<div class=\"kv\"><div class=\"kv-row\"><div class=\"kv-k\">accounts</div><div class=\"kv-v\">FIX accounts (endpoint · CompIDs · credentials · subscription mode)</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">account_symbols</div><div class=\"kv-v\">manual subscription list per account</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">symbol_cache</div><div class=\"kv-v\">last SecurityList per account — offline browsing</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">watchlists · watchlist_symbols</div><div class=\"kv-v\">user watchlists + per-row quick-ticket lots</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">orders_journal</div><div class=\"kv-v\">order lifecycle (ClOrdID → ExecutionReports)</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">ui_state · app_settings</div><div class=\"kv-v\">layout (tabs, dock, theme, panel sizes) — debounced 500ms · risk guardrail limits</div></div></div>\n\n    <div style=\"height:26px\"></div>\n    ");
        // RiskSettings gets no parameters from this view.
        builder.OpenComponent<RiskSettings>(29);
        builder.CloseComponent();
        // Closes the outer content div opened at sequence 0.
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor sets injected properties before the first render; null! only silences nullability
    /// warnings.
    /// </summary>
    [Inject]
    private OrderStore Orders { get; set; } = null!;

    [Inject]
    private ConfigDb Db { get; set; } = null!;
}
