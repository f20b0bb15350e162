/*
 * Builds a bunit test context whose service container holds the core harness's databases, orders,
 * market data and session manager, plus the UI services on top of them. Window controls are
 * swapped for a recorder whose calls land in WindowCalls. Tests render components through Ctx,
 * resolve services with Get, and drive the markup with Click and Change. Disposal shuts down the
 * bunit context before the core harness.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MineTia.Core;
using MineTia.Core.Services;
using MineTia.Ui;

namespace MineTia.Tests;

/// <summary>A bunit context with the services registered as Program.cs registers them, over the
/// harness's databases and gateway.</summary>
public sealed class UiHarness : IAsyncDisposable
{
    public readonly Harness Core;
    public readonly BunitContext Ctx = new();
    public readonly List<string> WindowCalls = [];

    public UiHarness(int ports = 1)
    {
        Core = new Harness(ports);
        // In loose mode, JS interop calls with no planned result return default values instead of
        // throwing.
        Ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var s = Ctx.Services;
        var mgr = Core.Mgr;
        s.AddSingleton(Core.Db);
        s.AddSingleton(Core.Md);
        s.AddSingleton<BarStore>();
        s.AddSingleton<TapeStore>();
        s.AddSingleton(Core.Orders);
        // The factory runs only on first resolve and puts the capture file inside the harness
        // directory.
        s.AddSingleton(sp => new DuckDbSink(Core.Md, Core.Orders, Core.Dir.File("capture.duckdb")));
        s.AddSingleton(mgr);
        // If a session id is unknown, hedging reads as false; if the session or symbol is missing,
        // digits fall back to 0.
        s.AddSingleton(sp => new PnlService(Core.Orders, Core.Md, Core.Db,
            id => mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging,
            (id, sym) => mgr.Get(id)?.FindByName(sym)?.Digits ?? 0));
        s.AddSingleton(sp => new RiskHeatmapService(Core.Orders, Core.Md,
            id => mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging,
            (id, sym) => mgr.Get(id)?.FindByName(sym)?.Digits ?? 0));
        s.AddSingleton<SessionHealthService>();
        s.AddSingleton<RiskService>();
        s.AddSingleton<BulkActionService>();
        s.AddSingleton<BracketStore>();
        s.AddSingleton<BracketEngine>();
        s.AddSingleton<INotifier, NullNotifier>();
        s.AddSingleton<AlertEngine>();
        s.AddSingleton<MessageInspectorService>();
        s.AddSingleton<ActivityMeter>();
        s.AddSingleton<SystemMonitor>();
        s.AddSingleton<AppState>();
        // The same list instance backs WindowCalls, so tests can assert on the recorded strings.
        s.AddSingleton<IWindowChrome>(new RecordingChrome(WindowCalls));
    }

    public T Get<T>() where T : notnull => Ctx.Services.GetRequiredService<T>();

    /// <summary>Waits for the element, then finds and clicks it on the renderer's dispatcher, so a
    /// render from a live session can't come between the two.</summary>
    public static Task Click<T>(IRenderedComponent<T> c, string selector, Func<AngleSharp.Dom.IElement, bool>? which = null) where T : IComponent
    {
        // A null filter accepts every element, so this waits until the selector matches at least
        // one element.
        c.WaitForAssertion(() => Assert.Contains(c.FindAll(selector), e => which?.Invoke(e) ?? true));
        // The query runs again inside the dispatcher so the click hits the current markup, not the
        // elements seen while waiting.
        return c.InvokeAsync(() => c.FindAll(selector).First(e => which?.Invoke(e) ?? true).Click());
    }

    /// <summary>Sets an input's value (change event) on the renderer's dispatcher.</summary>
    public static Task Change<T>(IRenderedComponent<T> c, string selector, object value, Func<AngleSharp.Dom.IElement, bool>? which = null) where T : IComponent
    {
        c.WaitForAssertion(() => Assert.Contains(c.FindAll(selector), e => which?.Invoke(e) ?? true));
        return c.InvokeAsync(() => c.FindAll(selector).First(e => which?.Invoke(e) ?? true).Change(value));
    }

    /// <summary>Window controls that record what they were asked to do.</summary>
    sealed class RecordingChrome(List<string> calls) : IWindowChrome
    {
        public bool Chromeless => true;
        public void Minimize() => calls.Add("minimize");
        public void ToggleMaximize() => calls.Add("maximize");
        public void Close() => calls.Add("close");
    }

    public async ValueTask DisposeAsync()
    {
        // Components are disposed before the core harness whose services they hold.
        await Ctx.DisposeAsync();
        await Core.DisposeAsync();
    }
}
