namespace MineTia.Ui;

/// <summary>Which data source the account sidebar shows.</summary>
public enum SidebarSource { Accounts, Data }

/// <summary>
/// Sonar alert events. Flags so the UI lists each alert while the host
/// subscribes to the chosen set.
/// </summary>
[Flags]
public enum SonarEvents
{
    /// <summary>
    /// Zero means no alerts are subscribed.
    /// </summary>
    None = 0,
    Ticks = 1, Fills = 2, Rejects = 4, Drops = 8,
    /// <summary>Tick-driven BBO spread blip (teal) — quotes can flood, hence opt-in.</summary>
    Spread = 16,
    /// <summary>
    /// Fills (2), Rejects (4) and Drops (8) combine to 14; Ticks and Spread stay off until a user
    /// opts in.
    /// </summary>
    Default = Fills | Rejects | Drops,
}

public enum SonarCueKind { Tick, Fill, Reject, Drop, Recover }
