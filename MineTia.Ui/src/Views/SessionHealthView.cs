/*
 * Renders session health per account as a Blazor component. It subscribes to the health service's
 * Changed event on init, re-renders on each notification, and unsubscribes on Dispose. Static
 * helpers map a session state to a label, CSS classes and a quote-leg uptime string.
 */
using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Session Health &amp; Latency. One card per account, with its QUOTE/TRADE legs,
/// pure read-side observation of the existing sessions.
/// </summary>
public partial class SessionHealthView : ComponentBase, IDisposable
{
    [Inject] private FixSessionManager Mgr { get; set; } = null!;
    [Inject] private SessionHealthService Health { get; set; } = null!;

    protected override void OnInitialized()
    {
        Health.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // Changed may be raised off the renderer's thread, so the re-render is marshalled through
        // InvokeAsync and not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Offline card connect: starts the account's session.
    /// </summary>
    private void Connect(long accountId)
    {
        // If no session exists for the account, nothing happens.
        Mgr.Get(accountId)?.Start();
    }

    private static string Pill(FixSessionState s) => s switch
    {
        FixSessionState.LoggedOn => "Logged on",
        FixSessionState.Connecting => "Connecting",
        FixSessionState.LogonSent => "Logon sent",
        FixSessionState.Stopping => "Stopping",
        _ => "Offline",
    };

    private static string PillClass(FixSessionState s) => s switch
    {
        FixSessionState.LoggedOn => "up",
        FixSessionState.Connecting or FixSessionState.LogonSent => "retry",
        _ => "off",
    };

    private static string LegDot(FixSessionState s) => s switch
    {
        FixSessionState.LoggedOn => "g",
        FixSessionState.Connecting or FixSessionState.LogonSent => "y",
        _ => "r",
    };

    private static string Uptime(SessionHealth h)
    {
        // Uptime reflects only the QUOTE leg; a TRADE leg's state has no effect here.
        if (h.QuoteState != FixSessionState.LoggedOn)
            return h.QuoteState is FixSessionState.Connecting or FixSessionState.LogonSent ? "retrying…" : "—";
        if (h.LoggedOnUtc is not { } t) return "—";
        var span = DateTime.UtcNow - t;
        // For example, 1h 5m 30s gives "1h 5m", 90 seconds gives "1m 30s", and 42 seconds gives
        // "42s".
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1)
            return $"{span.Minutes}m {span.Seconds}s";
        return $"{span.Seconds}s";
    }

    public void Dispose()
    {
        // Without this, the service would keep the disposed component alive and keep re-rendering
        // it.
        Health.Changed -= OnChanged;
    }
}
