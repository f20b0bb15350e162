using FixGateway;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Tests;

/// <summary>The stand-in gateway on free loopback ports and the core's services joined as
/// Program.cs joins them, over temporary databases.</summary>
public sealed class Harness : IAsyncDisposable
{
    public readonly TempDir Dir = new();
    public readonly Gateway Gateway;
    public readonly ConfigDb Db;
    public readonly MarketDataStore Md = new();
    public readonly OrderStore Orders;
    public readonly FixSessionManager Mgr;

    public Harness(int ports = 1)
    {
        Gateway = new Gateway(Enumerable.Repeat(0, ports), tickMs: 100);
        Db = new ConfigDb(Dir.File("config.db"));
        Orders = new OrderStore(Db);
        Mgr = new FixSessionManager(Db, Md, Orders);
    }

    public int Port(int i = 0) => Gateway.Ports.ElementAt(i);

    /// <summary>An account as the JalnobexSync preset fills it, on this gateway.</summary>
    public FixAccount Local(string name = "Local") => new()
    {
        Name = name, Host = "127.0.0.1", Port = Port(), TargetCompId = "VIISYNC", SenderCompId = "",
        Username = "tester", Password = "pw", SubscribeMode = SubscribeMode.All,
    };

    /// <summary>Saves and starts the account, and waits for it to log on and list its symbols.</summary>
    public async Task<FixSession> ConnectAsync(FixAccount acc)
    {
        var s = await Mgr.SaveAccountAsync(acc);
        s.Start();
        await Until(() => s.State == FixSessionState.LoggedOn && s.CatalogSynced);
        return s;
    }

    /// <summary>Accounts "One" and "Two", each logged on to its own gateway port.</summary>
    public async Task<(FixSession One, FixSession Two)> ConnectTwoAsync()
    {
        var two = Local("Two");
        two.Port = Port(1);
        return (await ConnectAsync(Local("One")), await ConnectAsync(two));
    }

    public static async Task Until(Func<bool> cond, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(25);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Mgr.DisposeAsync();
        Gateway.Dispose();
        Md.Dispose();
        Dir.Dispose();
    }
}
