using System;
using System.Collections.Generic;

namespace MineTia.Core.Services;

/// <summary>
/// RadarScope: per-symbol radar blips, per account.
/// Pure reads of <see cref="MarketDataStore"/> — no new rows.
/// </summary>
public sealed class RadarScopeService : IDisposable
{
    private readonly MarketDataStore _md;

    public event Action? Changed;

    public RadarScopeService(MarketDataStore md)
    {
        _md = md;
        _md.Changed += Raise;
    }

    private void Raise() { try { Changed?.Invoke(); } catch { /* subscriber fault must not break the UI thread */ } }

    /// <summary>Per-symbol composite RadarScope blips, sorted descending by |Momentum|.</summary>
    public IReadOnlyList<RadarBlip> Compute(
        IEnumerable<QuoteState> quotes,
        Func<QuoteState, long>? accountFor = null)
    {
        var blips = new List<RadarBlip>();
        foreach (var q in quotes)
        {
            // Without a resolver every quote is read under account 0.
            long acct = accountFor != null ? accountFor(q) : 0;
            blips.Add(_md.RadarMetrics(acct, q.WireId));
        }
        // Largest absolute momentum comes first, whatever its sign. List.Sort is unstable, so
        // equal values may swap order between calls.
        blips.Sort((a, b) => Math.Abs(b.Momentum).CompareTo(Math.Abs(a.Momentum)));
        return blips;
    }

    public void Dispose() => _md.Changed -= Raise;
}
