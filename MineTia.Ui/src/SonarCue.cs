namespace MineTia.Ui;

/// <summary>A sonar cue: what happened, on which symbol, in which direction,
/// how strongly, and for which trade side.</summary>
public readonly record struct SonarCue(SonarCueKind Kind, string Symbol, int Dir, double Mag, string Side);
