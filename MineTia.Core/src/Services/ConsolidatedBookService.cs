
namespace MineTia.Core.Services;

/// <summary>Consolidated best bid/ask built across many FIX accounts. For each symbol it takes the
/// highest Bid and the lowest Ask over every quoting account. It flags the symbol as crossed when the
/// best bid is above the best ask, and as locked when the two are equal within half a tick.</summary>
public sealed class ConsolidatedBookService : IDisposable
{
    /// <summary>How recent a quote must be to still count as live.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(2);

    private readonly MarketDataStore _md;
    private readonly Func<IReadOnlyList<VenueInfo>> _venues;

    public event Action? Changed;

    /// <param name="venues">Venue list, live or not, whose quotes are combined.</param>
    public ConsolidatedBookService(MarketDataStore md, Func<IReadOnlyList<VenueInfo>> venues)
    {
        _md = md;
        _venues = venues;
        _md.Changed += OnChanged;
    }

    /// Identity, display name, and whether the venue is live.
    public readonly record struct VenueInfo(long Id, string Name, bool Live);

    public enum ConsolidatedState
    {
        /// Best bid &lt; best ask — a clean, non-inverted consolidated market.
        Normal,

        /// Best bid = best ask within half a tick.
        Locked,

        /// Best bid &gt; best ask — the consolidated book is crossed.
        Crossed,
    }

    /// <summary>One account's contribution to a <see cref="ConsolidatedRow"/>.</summary>
    public readonly record struct VenueQuote(
        long AccountId,
        string Name,
        bool HasQuote,
        double Bid,
        double Ask,
        bool Stale,
        bool IsBestBid,
        bool IsBestAsk);

    /// <summary>One symbol's consolidated book across every venue.</summary>
    public readonly record struct ConsolidatedRow(
        string Name,
        int Digits,
        IReadOnlyList<VenueQuote> Venues,
        double BestBid,
        double BestAsk,
        long BestBidAcct,
        long BestAskAcct,
        string BestBidAcctName,
        string BestAskAcctName,
        double InsidePips,
        ConsolidatedState State,
        int VenueCount);

    /// <summary>The recomputed consolidated book, ready to render.</summary>
    public readonly record struct ConsolidatedSnapshot(
        IReadOnlyList<VenueInfo> Venues,
        IReadOnlyList<ConsolidatedRow> Rows,
        string BestVenue,
        double AvgEdgePips,
        int Crossed,
        int Locked,
        int VenuesLive,
        int VenuesTotal)
    {
        public static readonly ConsolidatedSnapshot Empty =
            new([], [], "—", 0, 0, 0, 0, 0);
    }

    /// <summary>Builds the consolidated book from the per-account quote snapshots.</summary>
    public ConsolidatedSnapshot Compute()
    {
        var venues = _venues();
        if (venues.Count == 0) return ConsolidatedSnapshot.Empty;

        // One timestamp is used for every staleness check in this pass.
        var now = DateTime.UtcNow;

        // name -> per-account quote, aligned with the venue list
        var byName = new Dictionary<string, QuoteState?[]>(StringComparer.OrdinalIgnoreCase);
        var digitsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int a = 0; a < venues.Count; a++)
        {
            foreach (var q in _md.For(venues[a].Id))
            {
                if (q.Bid <= 0 || q.Ask <= 0) continue; // skip one-sided or empty quotes
                if (!byName.TryGetValue(q.Name, out var arr))
                    byName[q.Name] = arr = new QuoteState?[venues.Count];
                // Keys ignore case, so names differing only in case share one array. A repeated
                // name within one account keeps its last quote.
                arr[a] = q;
                // The last positive precision wins; a symbol with none stays at 0.
                if (q.Digits > 0) digitsByName[q.Name] = q.Digits;
            }
        }

        // per-venue count of best bid/ask wins
        var bestCount = new int[venues.Count];

        var rows = new List<ConsolidatedRow>(byName.Count);
        int crossed = 0, locked = 0;
        double edgeSum = 0;
        int edgeN = 0;

        foreach (var (name, perAccount) in byName)
        {
            int digits = digitsByName.TryGetValue(name, out var dd) ? dd : 0;
            double mult = Math.Pow(10, Math.Max(0, digits - 1));

            double bestBid = double.MinValue, bestAsk = double.MaxValue;
            int bI = -1, aI = -1;
            double tightestSpread = double.MaxValue;
            int present = 0;
            for (int i = 0; i < venues.Count; i++)
            {
                var q = perAccount[i];
                // A stale quote is still listed, marked stale, but takes no part in the best prices.
                if (q is null || now - q.LastUtc > StaleAfter) continue;
                present++;
                // A strict comparison gives ties to the earliest venue in the list.
                if (q.Bid > bestBid) { bestBid = q.Bid; bI = i; }
                if (q.Ask < bestAsk) { bestAsk = q.Ask; aI = i; }
                double spr = q.Ask - q.Bid;
                if (spr < tightestSpread) tightestSpread = spr;
            }
            // Every stored quote has a positive bid and ask, so bI and aI are set whenever this
            // passes.
            if (present == 0) continue;

            var vq = new VenueQuote[venues.Count];
            for (int i = 0; i < venues.Count; i++)
            {
                var q = perAccount[i];
                if (q is null)
                    vq[i] = new VenueQuote(venues[i].Id, name, false, 0, 0, false, false, false);
                else
                    vq[i] = new VenueQuote(venues[i].Id, name, true, q.Bid, q.Ask,
                        Stale: now - q.LastUtc > StaleAfter, IsBestBid: i == bI, IsBestAsk: i == aI);
            }

            // In pips, positive when crossed. At 5 digits, a bid of 1.10012 over an ask of 1.10000
            // gives 1.2.
            double insidePips = (bestBid - bestAsk) * mult;

            // half a tick at the symbol's own precision, expressed in pips.
            double tol = 0.5 * mult * Math.Pow(10, -Math.Max(0, digits));
            // Half a tick in pips, so a bid and ask that differ by less still count as Locked. At
            // 5 digits, mult is 10^4 and tol is 0.5 × 10^4 × 10^-5 = 0.05 pips; at 0 digits, mult
            // is 1 and tol is 0.5.
            var state = insidePips > tol ? ConsolidatedState.Crossed
                      : insidePips >= -tol ? ConsolidatedState.Locked
                      : ConsolidatedState.Normal;

            // Win counts, crossed and locked totals and the edge average only take symbols quoted
            // live by at least two accounts. Single-account rows are still listed.
            if (present >= 2)
            {
                bestCount[bI]++;
                bestCount[aI]++;
                if (state == ConsolidatedState.Crossed) crossed++;
                else if (state == ConsolidatedState.Locked) locked++;

                double insideSpread = bestAsk - bestBid; // < 0 when crossed
                // The edge is the tightest spread any single account quotes minus the consolidated
                // spread, in pips and clamped at zero. Example: 1.2 pips alone and 0.8
                // consolidated gives 0.4.
                edgeSum += Math.Max(0, (tightestSpread - insideSpread) * mult);
                edgeN++;
            }

            long bestBidAcct = bI >= 0 ? venues[bI].Id : 0;
            long bestAskAcct = aI >= 0 ? venues[aI].Id : 0;
            string bestBidName = bI >= 0 ? venues[bI].Name : "";
            string bestAskName = aI >= 0 ? venues[aI].Name : "";
            rows.Add(new ConsolidatedRow(name, digits, vq, bestBid, bestAsk,
                bestBidAcct, bestAskAcct, bestBidName, bestAskName, insidePips, state, present));
        }

        // Crossed rows come first, then locked, then normal. Within a state, rows quoted by more
        // venues come first, then by name.
        rows.Sort((a, b) =>
        {
            int pa = a.State == ConsolidatedState.Crossed ? 0 : a.State == ConsolidatedState.Locked ? 1 : 2;
            int pb = b.State == ConsolidatedState.Crossed ? 0 : b.State == ConsolidatedState.Locked ? 1 : 2;
            if (pa != pb) return pa.CompareTo(pb);
            if (a.VenueCount != b.VenueCount) return b.VenueCount.CompareTo(a.VenueCount);
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        string bestVenue = "—";
        if (venues.Count > 0)
        {
            int bi = 0;
            // Ties go to the earliest venue. "—" remains when no account won any side.
            for (int i = 1; i < venues.Count; i++) if (bestCount[i] > bestCount[bi]) bi = i;
            if (bestCount[bi] > 0) bestVenue = venues[bi].Name;
        }

        double avgEdge = edgeN > 0 ? edgeSum / edgeN : 0;
        int live = venues.Count(v => v.Live);

        return new ConsolidatedSnapshot(venues, rows, bestVenue, avgEdge, crossed, locked, live, venues.Count);
    }

    private void OnChanged()
    {
        // Exceptions from Changed handlers are caught here and do not reach the store's own
        // Changed raise.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Unsubscribes so the store no longer calls into or references this service.
    /// </summary>
    public void Dispose() => _md.Changed -= OnChanged;
}
