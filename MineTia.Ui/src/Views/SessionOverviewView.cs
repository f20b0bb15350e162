using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// The session browser's landing page for one account. Sub-nav
/// Overview · Symbols · Live Quotes · FIX Log; overview shows stats cards then a
/// key/value list of the effective applied session config.
/// </summary>
public partial class SessionOverviewView : ComponentBase, IDisposable
{
    [Parameter] public long AccountId { get; set; }
    [Parameter] public EventCallback<FixAccount> OnEdit { get; set; }

    [Inject] private AppState St { get; set; } = null!;
    [Inject] private MarketDataStore Md { get; set; } = null!;
    [Inject] private FixSessionManager Mgr { get; set; } = null!;

    /// <summary>
    /// Looked up on every read, so a session replaced or removed shows at once.
    /// </summary>
    private FixSession? S => Mgr.Get(AccountId);

    private string Uptime
    {
        get
        {
            if (S?.LoggedOnUtc is not { } t) return "—";
            var span = DateTime.UtcNow - t;
            // Under one hour shows minutes and padded seconds, e.g. "4m 07s"; above it "2h 05m".
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes:00}m" : $"{span.Minutes}m {span.Seconds:00}s";
        }
    }

    protected override void OnInitialized()
    {
        // Both sources trigger a re-render: session counters change through the manager, tick
        // counts through the market data store.
        Mgr.Changed += OnChanged;
        Md.Changed += OnChanged;
    }

    private void OnChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Must mirror the two subscriptions above so neither service keeps this view alive.
        Mgr.Changed -= OnChanged;
        Md.Changed -= OnChanged;
    }
}
