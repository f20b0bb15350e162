namespace MineTia.Ui;

/// <summary>One tab in the TabBar.</summary>
public sealed record OpenTab(string Key, string Icon, string Title);
