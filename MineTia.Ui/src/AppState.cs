using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>
/// The UI's shared state: open tabs, panels, the dock and its ticket, and the per-view settings.
/// Every mutation is followed by <see cref="Raise"/>, which notifies <see cref="Changed"/>. The layout
/// (tabs, panels, dock, theme) is kept in ConfigDb's ui_state, written 500 ms after the last change
/// and restored when the state is built.
/// </summary>
public sealed class AppState : IDisposable
{
    const string LayoutKey = "layout";
    readonly ConfigDb _db;
    readonly Timer _save;
    readonly List<OpenTab> _tabs = [new("overview", "grid", "Overview")];

    public AppState(ConfigDb db)
    {
        _db = db;
        _save = new Timer(_ => SaveLayout(), null, Timeout.Infinite, Timeout.Infinite);
        LoadLayout();
    }

    public event Action? Changed;
    public event Action? AnalysisStreamsChanged;

    /// <summary>Notifies every listener and schedules the layout save.</summary>
    public void Raise()
    {
        _save.Change(500, Timeout.Infinite);
        Changed?.Invoke();
    }

    // ---------- tabs ----------
    public IEnumerable<OpenTab> Tabs => _tabs.ToArray();
    public string ActiveTabKey { get; private set; } = "overview";

    /// <summary>Opens the tab (or finds it when already open) and makes it active.</summary>
    public void OpenTab(string key, string icon, string title)
    {
        if (!_tabs.Any(t => t.Key == key)) _tabs.Add(new OpenTab(key, icon, title));
        ActiveTabKey = key;
        Raise();
    }

    public void Activate(string key)
    {
        if (_tabs.Any(t => t.Key == key)) ActiveTabKey = key;
        Raise();
    }

    /// <summary>Closes a tab; closing the active one activates its right neighbour, else its left.
    /// The overview always stays.</summary>
    public void CloseTab(string key)
    {
        var i = _tabs.FindIndex(t => t.Key == key);
        if (i < 0 || key == "overview") return;
        _tabs.RemoveAt(i);
        if (ActiveTabKey == key) ActiveTabKey = _tabs[Math.Min(i, _tabs.Count - 1)].Key;
        Raise();
    }

    /// <summary>Closes every tab whose key <paramref name="keep"/> rejects.</summary>
    public void PruneTabs(Func<string, bool> keep)
    {
        _tabs.RemoveAll(t => t.Key != "overview" && !keep(t.Key));
        if (!_tabs.Any(t => t.Key == ActiveTabKey)) ActiveTabKey = "overview";
        Raise();
    }

    // ---------- panels and dock ----------
    public bool SidebarOpen { get; set; } = true;
    public bool DockOpen { get; set; } = true;
    public bool RightPanelOpen { get; set; }
    public int DockHeight { get; set; } = 300;
    public string DockTab { get; set; } = "TICKET";
    /// <summary>0 = all accounts.</summary>
    public long DockScopeAccountId { get; set; }
    /// <summary>"" = all sessions, "a:{id}" one account, "a:{id}:md" or "a:{id}:td" one leg.</summary>
    public string? DockLogScope { get; set; } = "";
    public bool HideHeartbeats { get; set; } = true;
    public HashSet<long> ExpandedAccounts { get; } = [];
    public HashSet<long> ExpandedWatchlists { get; } = [];
    /// <summary>Watchlist rows with the quick-trade strip open, keyed "{wlId}:{acctId}:{symbol}".</summary>
    public HashSet<string> QuickTradeRows { get; } = [];
    /// <summary>"" is the dark default, "light" the light theme.</summary>
    public string Theme { get; set; } = "";

    // ---------- ticket ----------
    public long TicketAccountId { get; set; }
    public string TicketSymbol { get; set; } = "";
    public double TicketQty { get; set; } = 0.1;
    public string TicketType { get; set; } = "Market";
    public double TicketPrice { get; set; }
    public string TicketTif { get; set; } = "GTC";
    public double TicketStopPx { get; set; }
    /// <summary>Local time, "yyyy-MM-dd HH:mm:ss".</summary>
    public string TicketExpire { get; set; } = "";
    public double TicketDisplayQty { get; set; }
    public double TicketMinQty { get; set; }
    public string? TicketExecInst { get; set; }
    public string? TicketText { get; set; }
    public string TicketPreset { get; set; } = "";
    public bool TicketAttach { get; set; }
    public double TicketSlPrice { get; set; }
    public double TicketTpPrice { get; set; }
    public bool TicketTrailing { get; set; }
    public double TicketTrailPips { get; set; } = 10;

    // ---------- views ----------
    public double LadderLots { get; set; } = 0.1;
    public string? LadderSymbol { get; set; }
    public double RadarLots { get; set; } = 0.1;
    public int RadarWindow { get; set; } = 50;
    /// <summary>"tick" or "ohlc".</summary>
    public string TickChartMode { get; set; } = "tick";
    /// <summary>A ChartTimeframes key.</summary>
    public string TickChartTimeframe { get; set; } = "1m";

    // ---------- sonar ----------
    public bool SonarEnabled { get; set; }
    public bool SonarEyesOff { get; set; }
    public SonarEvents SonarEventMask { get; set; } = SonarEvents.Default;
    public IDictionary<string, SonarChannel> SonarChannels { get; } = new Dictionary<string, SonarChannel>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The symbol's stored channel, or a default one (not stored).</summary>
    public SonarChannel SonarChannel(string symbol) =>
        SonarChannels.TryGetValue(symbol, out var c) ? c : new SonarChannel();

    // ---------- layout persistence ----------
    sealed record Layout(List<OpenTab> Tabs, string Active, bool Sidebar, bool Dock, bool RightPanel,
        int DockHeight, string DockTab, string Theme);

    void LoadLayout()
    {
        try
        {
            if (_db.GetUiState(LayoutKey) is not { } json || JsonSerializer.Deserialize<Layout>(json) is not { } l) return;
            _tabs.AddRange(l.Tabs.Where(t => t.Key != "overview"));
            ActiveTabKey = _tabs.Any(t => t.Key == l.Active) ? l.Active : "overview";
            (SidebarOpen, DockOpen, RightPanelOpen) = (l.Sidebar, l.Dock, l.RightPanel);
            (DockHeight, DockTab, Theme) = (l.DockHeight, l.DockTab, l.Theme);
        }
        catch (JsonException) { }
    }

    void SaveLayout()
    {
        var l = new Layout(_tabs.ToList(), ActiveTabKey, SidebarOpen, DockOpen, RightPanelOpen, DockHeight, DockTab, Theme);
        try { _db.SetUiState(LayoutKey, JsonSerializer.Serialize(l)); } catch { }
    }

    /// <summary>Writes a pending layout save at once.</summary>
    public void Dispose()
    {
        _save.Dispose();
        SaveLayout();
    }
}
