namespace MineTia.Core;

/// <summary>One user-defined price-cross alert for one account.</summary>
public sealed class AlertRule
{
    public long Id;
    public long AccountId;
    /// <summary>What kind of event trips this rule.</summary>
    public AlertCondition Condition;
    /// <summary>Trigger price for <see cref="AlertCondition.CrossesAbove"/> / <see cref="AlertCondition.CrossesBelow"/>.</summary>
    public double Price;
    /// <summary>
    /// May start empty. AlertEngine then fills it from the first quote matched by Symbol and saves
    /// the rule.
    /// </summary>
    public string WireId = string.Empty;
    public string Symbol = string.Empty;
    public bool Sound = true;
    public bool Armed = true;
    /// <summary>
    /// When false, a firing disarms the rule. When true, the rule stays armed for the next
    /// crossing.
    /// </summary>
    public bool Repeat;
    public DateTime CreatedUtc;
}

/// <summary>One fired alert — the alert log.</summary>
public sealed class AlertEvent
{
    public long Id;
    public AlertKind Kind;
    public long AccountId;
    /// <summary>Instrument this event refers to.</summary>
    public string Symbol = string.Empty;
    /// <summary>Human-readable detail shown in the log and the notification.</summary>
    public string Text = string.Empty;
    public DateTime TsUtc;
    public bool Read;
}
