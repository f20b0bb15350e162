using System;
using System.Collections.Generic;
using System.Linq;

namespace MineTia.Core.Services;

/// <summary>
/// RadarScope (classic): per-symbol tick-rendering Momentum/Intensity/Width/direction over a rolling mid window.
/// Pure reads of <see cref="MarketDataStore"/> quotes; emits <see cref="RadarPoint"/>. No persistence.
/// </summary>
public sealed class RadarService : IDisposable
{
    private readonly MarketDataStore _md;

    public event Action? Changed;

    public RadarService(MarketDataStore md)
    {
        _md = md;
        _md.Changed += Raise;
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { /* subscriber fault must not break the UI thread */ }
    }

    /// <summary>RadarScope snapshot for every quote with &gt;= 2 retained mids; others are skipped (not zero-filled).</summary>
    public IReadOnlyList<RadarPoint> Compute(IEnumerable<QuoteState> quotes, int win, Func<QuoteState, long>? accountFor = null)
    {
        var output = new List<RadarPoint>();
        foreach (var q in quotes)
        {
            // Needs two mids for at least one step, and a two-sided quote for the spread.
            if (q.MidCount < 2 || q.Bid <= 0 || q.Ask <= 0) continue;

            var mids = q.Mids().ToArray();
            // A window longer than the retained mids uses all of them.
            int effectiveWin = Math.Min(win, mids.Length);
            int start = mids.Length - effectiveWin;
            double scale = Math.Pow(10, q.Digits);
            var (momentum, intensity) = Motion(mids, start, scale);

            // Spread in scaled units: 0.00015 at 5 digits is 15.
            double width = (q.Ask - q.Bid) * scale;
            long accountId = accountFor != null ? accountFor(q) : 0;
            output.Add(new RadarPoint(accountId, q.WireId, q.Name, momentum, intensity, width, q.Dir, q.Bid, q.Ask, q.Digits));
        }

        return output;
    }

    /// <summary>Momentum and intensity of the mids from <paramref name="start"/> to the end, in units
    /// of <paramref name="scale"/> per price unit.</summary>
    public static (double Momentum, double Intensity) Motion(double[] mids, int start, double scale)
    {
        // The scaled move divided by 22 goes through tanh, which bounds momentum to (-1, 1).
        // At 5 digits a 0.00022 move is 22 units, and tanh(1) ≈ 0.76.
        double momentum = Math.Tanh((mids[mids.Length - 1] - mids[start]) * scale / 22.0);

        int count = mids.Length - start - 1;
        double mean = 0;
        for (int i = start + 1; i < mids.Length; i++) mean += (mids[i] - mids[i - 1]) * scale;
        // count is the number of steps; the guard keeps a one-mid window from dividing by
        // zero.
        mean /= count > 0 ? count : 1;

        double variance = 0;
        for (int i = start + 1; i < mids.Length; i++)
        {
            double diff = (mids[i] - mids[i - 1]) * scale;
            variance += (diff - mean) * (diff - mean);
        }
        // Population standard deviation: it divides by the step count, not count − 1.
        double stdPts = Math.Sqrt(variance / (count > 0 ? count : 1));
        // Intensity saturates at 1 once the step deviation reaches 9 scaled units.
        double intensity = Math.Min(1.0, stdPts / 9.0);
        return (momentum, intensity);
    }

    public void Dispose() => _md.Changed -= Raise;
}
