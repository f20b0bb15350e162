using Microsoft.AspNetCore.Components;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>FIX account modal: identity / endpoint / TLS, session qualifiers (49/50/56/57, heartbeat,
/// reset-on-logon), a Trade port + sub-IDs gated behind "Separate trade session" (so one account can
/// run two FIX sessions — quote + trade), position-accounting mode (hedging/netting), an "advanced
/// order support" toggle, and the market-data subscription strategy.</summary>
public partial class AccountModal
{
    [Inject] private AppState St { get; set; } = null!;
    [Inject] private FixSessionManager Mgr { get; set; } = null!;

    [Parameter] public FixAccount Account { get; set; } = new();
    [Parameter] public EventCallback OnClose { get; set; }

    private bool _testing, _testOk;
    private string? _testResult, _error;

    /// <summary>
    /// Port must be 1–65535; password and CompIDs are not required to save.
    /// </summary>
    private bool Valid =>
        !string.IsNullOrWhiteSpace(Account.Name) && !string.IsNullOrWhiteSpace(Account.Host) &&
        Account.Port is > 0 and < 65536 && !string.IsNullOrWhiteSpace(Account.Username);

    /// <summary>
    /// An unsaved account (Id 0) or one with no live session shows no reconnect warning; when Get
    /// returns null, the state pattern does not match.
    /// </summary>
    private bool WillReconnect =>
        Account.Id != 0 && Mgr.Get(Account.Id)?.State is FixSessionState.LogonSent
            or FixSessionState.Connecting or FixSessionState.LoggedOn;

    /// <summary>Populate the form for a local JalnobexSync FIX gateway: a single session without
    /// SubIDs or a separate Trade session. Name is only set when empty.</summary>
    private void ApplyJalnobexSyncPreset()
    {
        if (string.IsNullOrWhiteSpace(Account.Name)) Account.Name = "JalnobexSync";
        Account.Host = "127.0.0.1";
        Account.Port = 5441;
        Account.TargetCompId = "VIISYNC";
        Account.SenderCompId = "";
        Account.SenderSubId = "";
        Account.TargetSubId = "";
        Account.SeparateTradeSession = false;
        Account.SubscribeMode = SubscribeMode.All;
    }

    private void ApplyCTraderPreset()
    {
        if (string.IsNullOrWhiteSpace(Account.Name)) Account.Name = "cTrader demo";
        Account.Host = "demo-uk-eqx-01.p.c-trader.com";
        Account.Port = 5201;
        Account.TargetCompId = "cServer";
        // Apply this after entering Username; if Username is blank, the literal "<login>"
        // placeholder stays for the user to replace.
        Account.SenderCompId = string.IsNullOrWhiteSpace(Account.Username) ? "demo.ctrader.<login>" : $"demo.ctrader.{Account.Username}";
        Account.SenderSubId = "QUOTE";
        Account.TargetSubId = "QUOTE";
        Account.SeparateTradeSession = true;
        Account.TradePort = 5202;
        Account.TradeSenderSubId = "TRADE";
        Account.TradeTargetSubId = "TRADE";
        Account.SubscribeMode = SubscribeMode.All;
    }

    private async Task Test()
    {
        // Rendering before the await shows "Testing…", disables the button and hides the previous
        // result while the probe runs.
        _testing = true; _testResult = null; StateHasChanged();
        (_testOk, _testResult) = await FixProbe.TestAsync(Account);
        _testing = false; StateHasChanged();
    }

    private async Task Save()
    {
        try
        {
            _error = null;
            await Mgr.SaveAccountAsync(Account);
            // Runs only when the save succeeds; on an exception the modal stays open and shows
            // _error.
            St.ExpandedAccounts.Add(Account.Id);
            St.Raise();
            await OnClose.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Any message containing "UNIQUE", in any case, is reported as a duplicate name.
            _error = ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? $"an account named “{Account.Name}” already exists" : ex.Message;
        }
    }
}
