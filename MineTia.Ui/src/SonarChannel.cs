namespace MineTia.Ui;

/// <summary>
/// One sound channel's state: its gain and whether it is muted.
/// </summary>
public sealed record SonarChannel(double Gain = 0.6, bool Muted = false);
