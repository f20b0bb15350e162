/*
 * Plain data holders for the system monitor: per-thread readings, static hardware specs, a rolling
 * sample buffer for sparklines, and a snapshot of resource readings with threads grouped as owned,
 * pool and process.
 */
namespace MineTia.Core;

/// <summary>One thread's readings.</summary>
public sealed class ThreadInfo
{
    public string Tid = string.Empty;
    public string Name = string.Empty;
    public string Account = string.Empty;
    public double? CpuPct;
    public double? CpuTimeSec;
    public string State = "wait";
}

/// <summary>Static machine specs.</summary>
public sealed class HardwareInfo
{
    public int Cores;
    public int LogicalProcessors;
    public double TotalRamGb;
    public string CpuModel = string.Empty;
    public string Gpu = "n/a";
    public string Os = string.Empty;
    public string Runtime = string.Empty;
    public string EgressIp = string.Empty;
}

/// <summary>Fixed-size ring of samples — stable backing storage for sparklines.</summary>
public sealed class SysRing(int size)
{
    private readonly double[] _buf = new double[size];
    private int _count;

    /// <summary>
    /// Fills up to the size, then shifts everything left by one slot and drops the oldest: with
    /// size 3, pushing 1, 2, 3, 4 leaves 2, 3, 4.
    /// </summary>
    public void Push(double v)
    {
        if (_count < _buf.Length) { _buf[_count++] = v; return; }
        Array.Copy(_buf, 1, _buf, 0, _buf.Length - 1);
        _buf[^1] = v;
    }

    /// <summary>
    /// Returns a copy of only the filled samples, oldest first, so callers can't alter the buffer.
    /// </summary>
    public double[] Snapshot()
    {
        var copy = new double[_count];
        Array.Copy(_buf, copy, _count);
        return copy;
    }
}

/// <summary>Read-only view of system resource readings.</summary>
public sealed class SystemSnapshot
{
    public double CpuPct;
    /// <summary>
    /// GPU usage is nullable, unlike CPU usage, so it can be absent.
    /// </summary>
    public double? GpuPct;
    public double MemWorkingSetGb;
    public double TotalRamGb;
    public double GcHeapGb;
    public double NetKbs;
    /// <summary>Inbound network rate.</summary>
    public double NetInKbs;
    /// <summary>Outbound network rate.</summary>
    public double NetOutKbs;
    public string NetInterface = "n/a";
    public int PoolBusy;
    public int PoolIdleAvailable;
    public int PoolMin;
    public int PoolMax;
    public int PoolThreadCount;
    public int ProcessThreadCount;
    public double UptimeSec;
    /// <summary>
    /// The sparkline arrays start empty rather than null.
    /// </summary>
    public double[] CpuSpark = [];
    public double[] GpuSpark = [];
    public double[] MemSpark = [];
    public double[] NetSpark = [];
    public List<ThreadInfo> Owned = new();
    public List<ThreadInfo> Pool = new();
    public List<ThreadInfo> Process = new();
}
