using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Photino.Blazor;
using MineTia.Core;
using MineTia.Core.Services;
using MineTia.Desktop;
using MineTia.Ui;

internal class Program
{
    private static void Main(string[] args)
    {
        // Invariant culture on every thread keeps number and date formatting stable, so prices
        // never gain a locale decimal comma.
        CultureInfo.DefaultThreadCurrentCulture    = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture  = CultureInfo.InvariantCulture;
        // Unhandled exceptions are written to the crash log under the application data folder.
        CrashLogger.Install();
        var builder = PhotinoBlazorAppBuilder.CreateDefault(args);

        // Quiet framework logging — silences the TLS / framing exception stream
        // that comes from post-Logout sockets (normal broker behaviour).
        builder.Services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));

        // A null OBVETO_DB value is passed straight to ConfigDb, which then decides the location
        // itself.
        builder.Services.AddSingleton(_ => new ConfigDb(
            Environment.GetEnvironmentVariable("OBVETO_DB")));
        builder.Services.AddSingleton<MarketDataStore>();
        builder.Services.AddSingleton<BarStore>();
        builder.Services.AddSingleton<TapeStore>();
        builder.Services.AddSingleton<OrderStore>();
        builder.Services.AddSingleton(sp => new DuckDbSink(
            sp.GetRequiredService<MarketDataStore>(),
            sp.GetRequiredService<OrderStore>(),
            Environment.GetEnvironmentVariable("OBVETO_DUCKDB")));
        builder.Services.AddSingleton<FixSessionManager>();
        // The hedging test and the digits lookup resolve the session on each call; an unknown
        // session counts as non-hedging with zero digits.
        builder.Services.AddSingleton(sp => {
            var mgr = sp.GetRequiredService<FixSessionManager>();
            return new PnlService(
                sp.GetRequiredService<OrderStore>(),
                sp.GetRequiredService<MarketDataStore>(),
                sp.GetRequiredService<ConfigDb>(),
                id => mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging,
                (id, sym) => mgr.Get(id)?.FindByName(sym)?.Digits ?? 0);
        });
        // Same lookups as the profit and loss service, so both classify sessions and round prices
        // alike.
        builder.Services.AddSingleton(sp => {
            var mgr = sp.GetRequiredService<FixSessionManager>();
            return new RiskHeatmapService(
                sp.GetRequiredService<OrderStore>(),
                sp.GetRequiredService<MarketDataStore>(),
                id => mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging,
                (id, sym) => mgr.Get(id)?.FindByName(sym)?.Digits ?? 0);
        });
        builder.Services.AddSingleton<SessionHealthService>();
        builder.Services.AddSingleton<RiskService>();
        builder.Services.AddSingleton<BulkActionService>();
        builder.Services.AddSingleton<BracketStore>();
        builder.Services.AddSingleton<BracketEngine>();
        builder.Services.AddSingleton<INotifier, NullNotifier>();
        builder.Services.AddSingleton<AlertEngine>();
        builder.Services.AddSingleton<MessageInspectorService>();
        builder.Services.AddSingleton<ActivityMeter>();
        builder.Services.AddSingleton<SystemMonitor>();
        builder.Services.AddSingleton<AppState>();
        builder.Services.AddSingleton<IWindowChrome, PhotinoWindowChrome>();
        builder.RootComponents.Add<Shell>("#app");

        var app = builder.Build();

        // Warm up DI graph
        var config = app.Services.GetRequiredService<ConfigDb>();
        // Resolving these singletons here builds them before any session connects, so their
        // subscriptions see the first messages.
        var mgr    = app.Services.GetRequiredService<FixSessionManager>();
        _ = app.Services.GetRequiredService<BarStore>();          // triggers ingest wiring
        _ = app.Services.GetRequiredService<ActivityMeter>();     // triggers activity wiring
        _ = app.Services.GetRequiredService<DuckDbSink>();
        // Seed demo only on first run (when DB has zero accounts) AND only if
        // the user hasn't asked us to skip it. Set OBVETO_SEED_DEMO=0 to opt
        // out. Otherwise the app will just boot empty so new installs start
        // from a blank accounts list and don't accidentally get auto-connected
        // against bogus credentials.
        if (Environment.GetEnvironmentVariable("OBVETO_SEED_DEMO") != "0")
        {
            // An empty account list means a first run and gets the full seed; otherwise only the
            // defaults are ensured.
            if (config.GetAccounts().Count == 0)
                DemoAccounts.SeedAsync(mgr).GetAwaiter().GetResult();
            else
                DemoAccounts.EnsureDefaultsAsync(config, mgr).GetAwaiter().GetResult();
        }

        // Auto-connect all configured sessions now the UI subscribers are wired.
        mgr.AutoConnect();

        // These services start after AutoConnect; anything they only observe through events is
        // missed until they exist.
        _ = app.Services.GetRequiredService<SessionHealthService>();
        _ = app.Services.GetRequiredService<RiskService>();
        _ = app.Services.GetRequiredService<BracketEngine>();
        _ = app.Services.GetRequiredService<AlertEngine>();
        _ = app.Services.GetRequiredService<MessageInspectorService>();
        _ = app.Services.GetRequiredService<SystemMonitor>();

        // Window chrome and the JS interop reach the window through this static field, so it must
        // be set before Run.
        DesktopHost.Window = app.MainWindow;
        app.MainWindow
            .SetTitle("MineTia")
            .SetChromeless(true)              // no OS title bar — our Ui.TitleBar
                                              // takes over the whole top chrome
            .SetResizable(true)
            .SetSize(1480, 920)
            .SetUseOsDefaultLocation(false)
            .SetLeft(60)
            .SetTop(60)
            .SetLogVerbosity(0);

        // Only the message is printed; a non-Exception object prints an empty message.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Console.Error.WriteLine($"[fatal] {(e.ExceptionObject as Exception)?.Message}");

        app.Run();
    }
}
