/*
 * Keeps brackets in memory, keyed by Id, over ConfigDb and loads them all once at construction.
 * Each Save or Remove writes the database first, then the cache, then raises Changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MineTia.Core.Services;

public sealed class BracketStore
{
    private readonly ConfigDb _db;
    private readonly ConcurrentDictionary<long, Bracket> _brackets = new();

    public BracketStore(ConfigDb db)
    {
        _db = db;
        foreach (var b in db.LoadBrackets()) _brackets[b.Id] = b;
    }

    /// <summary>
    /// All returns a snapshot array. Active and ForAccount filter the live dictionary lazily each
    /// time they are enumerated.
    /// </summary>
    public IReadOnlyCollection<Bracket> All => _brackets.Values.ToArray();
    public IEnumerable<Bracket> Active => _brackets.Values.Where(b => b.IsActive);
    public IEnumerable<Bracket> ForAccount(long accountId) => _brackets.Values.Where(b => b.AccountId == accountId);

    /// <summary>
    /// The symbol matches ignoring case. An empty positionId matches only brackets that have no
    /// position id.
    /// </summary>
    public Bracket? ForPosition(long accountId, string symbol, string positionId) =>
        _brackets.Values.FirstOrDefault(b => b.IsActive && b.AccountId == accountId
            && string.Equals(b.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
            && (positionId.Length == 0 ? b.PositionId.Length == 0 : b.PositionId == positionId));

    public Bracket Save(Bracket b)
    {
        b.UpdatedUtc = DateTime.UtcNow;
        // If the database write throws, the cache and subscribers are left untouched.
        _db.SaveBracket(b);
        _brackets[b.Id] = b;
        Raise();
        return b;
    }

    public void Remove(long id)
    {
        if (_brackets.TryRemove(id, out _)) { _db.DeleteBracket(id); Raise(); }
    }

    public event Action? Changed;
    internal void Raise() { try { Changed?.Invoke(); } catch { /* subscriber faults must not break store writes */ } }
}
