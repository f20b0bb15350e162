/*
 * Exercises the account modal, the shell and the Overview through bUnit on a UiHarness, and the
 * demo-account seeding on a plain Harness. Each test builds its own harness and disposes it with
 * await using, so accounts, sessions and tabs do not carry over between tests. UI steps act on
 * rendered markup found by CSS selector or label text, and effects that land later are waited on
 * with WaitForAssertion or the harness's Until instead of fixed delays.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Services;
using MineTia.Ui;
using MineTia.Ui.Views;
using static MineTia.Tests.Harness;
using static MineTia.Tests.UiHarness;

namespace MineTia.Tests;

/// <summary>Jobs 3–8: accounts and sessions from the modal, the Overview and the seeding.</summary>
public class AccountTests
{
    [Fact]
    public async Task Save_stays_disabled_until_name_host_port_and_username_are_valid()
    {
        await using var h = new UiHarness();
        // The account starts with a valid name, host and port but no username, so Save must begin
        // disabled.
        var acc = new FixAccount { Name = "New", Host = "127.0.0.1", Port = 5441 };
        var modal = h.Ctx.Render<AccountModal>(p => p.Add(m => m.Account, acc));
        // Single throws if the footer ever holds zero or several primary buttons, which makes a
        // layout change fail loudly instead of testing the wrong button.
        bool Disabled() => modal.FindAll(".modal-foot .btn.primary").Single().HasAttribute("disabled");
        Assert.True(Disabled());
        // Fields are found by their label text, so renaming a label breaks this lookup; Change
        // raises the input's change event as a user edit would.
        modal.FindAll(".field").First(f => f.TextContent.Contains("Username")).QuerySelector("input")!.Change("trader");
        Assert.False(Disabled());
        // 70000 is above the TCP port range (at most 65535), so Save turns disabled again.
        modal.FindAll(".field").First(f => f.TextContent.Contains("Port")).QuerySelector("input")!.Change("70000");
        Assert.True(Disabled());
        modal.FindAll(".field").First(f => f.TextContent.Contains("Port")).QuerySelector("input")!.Change("5441");
        // Port is set back first so that only the blank host can be what disables Save; a host of
        // one space counts as missing.
        modal.FindAll(".field").First(f => f.TextContent.Contains("Host")).QuerySelector("input")!.Change(" ");
        Assert.True(Disabled());
    }

    [Fact]
    public async Task Edit_keeps_every_field_and_delete_removes_the_account_and_its_tabs()
    {
        await using var h = new UiHarness();
        // Every dual-session and capability field is set away from its default, so an edit that
        // dropped or reset any of them would show in the tuple compare below.
        var acc = h.Core.Local("Dual");
        (acc.SenderSubId, acc.TargetSubId, acc.SeparateTradeSession, acc.TradePort) = ("QUOTE", "QUOTE", true, 5442);
        (acc.TradeSenderSubId, acc.TradeTargetSubId, acc.AccountMode) = ("TRD", "TRD", AccountMode.Netting);
        (acc.SupportsAdvancedOrders, acc.SupportsDepth, acc.DepthLevels, acc.MdOnePerRequest) = (true, true, 7, true);
        // The id comes from the saved record and is needed for the account tab key built further
        // down.
        var id = (await h.Core.Mgr.SaveAccountAsync(acc)).Account.Id;
        var shell = h.Ctx.Render<Shell>();

        // Edit then Save with nothing changed: the stored account must come back with every field
        // as it was saved.
        await Click(shell, "button[title=Edit]");
        await Click(shell, ".modal-foot .btn.primary");
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".modal")));
        var saved = h.Core.Db.GetAccounts().Single();
        Assert.Equal(("QUOTE", "QUOTE", true, 5442, "TRD", "TRD", AccountMode.Netting, true, true, 7, true),
            (saved.SenderSubId, saved.TargetSubId, saved.SeparateTradeSession, saved.TradePort, saved.TradeSenderSubId,
             saved.TradeTargetSubId, saved.AccountMode, saved.SupportsAdvancedOrders, saved.SupportsDepth, saved.DepthLevels, saved.MdOnePerRequest));

        // An account tab is opened so the delete must also close it; afterwards only the overview
        // tab may remain.
        h.Get<AppState>().OpenTab($"acct:{id}:quotes", "activity", "Dual · Quotes");
        h.Get<AppState>().Activate("overview");
        await Click(shell, "button[title=Delete]");
        // Sessions empty out after the click, so WaitForAssertion retries until the delete has run
        // before the database and tab checks.
        shell.WaitForAssertion(() => Assert.Empty(h.Core.Mgr.Sessions));
        Assert.Empty(h.Core.Db.GetAccounts());
        Assert.Equal(["overview"], h.Get<AppState>().Tabs.Select(t => t.Key));
    }

    [Fact]
    public async Task Connect_and_disconnect_from_the_overview_move_the_state()
    {
        await using var h = new UiHarness();
        var s = await h.Core.Mgr.SaveAccountAsync(h.Core.Local());
        var overview = h.Ctx.Render<OverviewView>();
        // The state is read from the session returned by SaveAccountAsync; Until polls it because
        // logon and logout finish after the click returns.
        await Click(overview, ".ca-start");
        await Until(() => s.State == FixSessionState.LoggedOn);
        await Click(overview, ".ca-stop");
        await Until(() => s.State == FixSessionState.Disconnected);
    }

    [Fact]
    public async Task First_run_seeds_both_demo_accounts_on_the_demo_host_and_later_runs_add_none()
    {
        // The variable is process-wide, so the finally block clears it to keep other tests on
        // their normal host.
        Environment.SetEnvironmentVariable("OBVETO_DEMO_HOST", "127.0.0.1");
        try
        {
            await using var h = new Harness();
            await DemoAccounts.SeedAsync(h.Mgr);
            var seeded = h.Db.GetAccounts();
            Assert.Equal(2, seeded.Count);
            Assert.All(seeded, a => Assert.Equal("127.0.0.1", a.Host));
            // With both demo accounts already stored, EnsureDefaultsAsync adds none and reports 0.
            Assert.Equal(0, await DemoAccounts.EnsureDefaultsAsync(h.Db, h.Mgr));
            Assert.Equal(2, h.Db.GetAccounts().Count);
        }
        finally { Environment.SetEnvironmentVariable("OBVETO_DEMO_HOST", null); }
    }
}
