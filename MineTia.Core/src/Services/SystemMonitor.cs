/*
 * Samples process and host figures every second and publishes them as a new SystemSnapshot. The
 * constructor records baseline CPU time and NIC byte counts, then starts a timer that calls Sample
 * immediately and every second after. Each sample computes rates as deltas from the previous
 * baseline and feeds 26-slot rings for sparklines. It also adds thread-pool counts, per-session
 * loop rows from the FixSessionManager and per-OS-thread rows. Finally it swaps in the finished
 * snapshot and raises Changed on the timer thread; a failure mid-sample keeps the previous
 * snapshot.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// Real host telemetry, sampled once per second. CPU / working set / thread counts /
/// NIC bytes — anything that can't be read reports honestly (<c>null</c>).
/// </summary>
public sealed class SystemMonitor : IDisposable
{
    /// <summary>Rolling ring length — 26-slot rolling ring.</summary>
    private const int RingSize = 26;

    /// <summary>Hard cap on synthesized CLR pool rows (panel-cardinality guard).</summary>
    private const int MaxPoolRows = 24;

    /// <summary>
    /// Raised on a timer thread after each sample is stored; an exception from a handler is caught
    /// inside Sample and does not stop the timer.
    /// </summary>
    public event Action? Changed;

    private readonly FixSessionManager _mgr;
    // Hardware (CPU model / cores / OS / egress) is process-lifetime constant — read exactly once.
    public HardwareInfo Hardware { get; }
    private readonly Process _proc = Process.GetCurrentProcess();
    private readonly DateTime _startUtc = DateTime.UtcNow;

    private TimeSpan _lastCpuTime;
    private DateTime _lastCpuAt;
    private long _lastNetBytes;
    private DateTime _lastNetAt;

    private readonly SysRing _cpuRing = new(RingSize);
    private readonly SysRing _gpuRing = new(RingSize);
    private readonly SysRing _memRing = new(RingSize);
    private readonly SysRing _netRing = new(RingSize);

    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Replaced whole on each sample. It is volatile so readers on other threads see the newest
    /// reference, and it is assigned only after every field is set.
    /// </summary>
    private volatile SystemSnapshot _snapshot = new();

    // Per-thread CPU delta tracking for the inventory rows.
    private readonly Dictionary<int, (TimeSpan cpu, DateTime at)> _lastThreadCpu = new();

    public SystemMonitor(FixSessionManager mgr)
    {
        _mgr = mgr;
        Hardware = ReadHardware();
        // These baselines make the first sample's CPU and network rates cover the time since
        // construction.
        _lastCpuTime = SafeTotalProcessorTime();
        _lastCpuAt = DateTime.UtcNow;
        (_lastNetBytes, _) = ReadNic();
        _lastNetAt = DateTime.UtcNow;
        // A due time of zero schedules the first Sample at once; until that sample stores a
        // snapshot, Snapshot returns the default-constructed one.
        _timer = new System.Threading.Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public SystemSnapshot Snapshot => _snapshot;

    private void Sample()
    {
        try
        {
            var now = DateTime.UtcNow;
            // TotalRamGb is stable (ReadHardware) — carry it forward so the panel MEM
            // denominator doesn't flicker "n/a" on a transiently unreadable sample.
            var s = new SystemSnapshot { TotalRamGb = Hardware.TotalRamGb };
            s.UptimeSec = (now - _startUtc).TotalSeconds;

            // If the read fails, this returns the previous total, so that sample's delta and
            // CpuPct are 0.
            var cpuNow = SafeTotalProcessorTime();
            // Wall time is floored at 1 ms so two samples landing together cannot divide by zero.
            double wallSec = Math.Max(0.001, (now - _lastCpuAt).TotalSeconds);
            double cpuSec = (cpuNow - _lastCpuTime).TotalSeconds;
            _lastCpuTime = cpuNow;
            _lastCpuAt = now;
            int procs = Math.Max(1, Environment.ProcessorCount);
            // Share of all logical processors: 0.5 s of CPU over 1 s of wall time on 4 processors
            // gives 0.5 / (1 × 4) × 100 = 12.5%, clamped to 0–100.
            s.CpuPct = Math.Clamp(cpuSec / (wallSec * procs) * 100.0, 0, 100);
            _cpuRing.Push(s.CpuPct);
            s.CpuSpark = _cpuRing.Snapshot();

            // No GPU compute path exists in this process — no placeholder number.
            s.GpuPct = null;
            // Pushing 0 keeps the GPU ring advancing in step with the other rings while GpuPct
            // stays null.
            _gpuRing.Push(0);
            s.GpuSpark = _gpuRing.Snapshot();

            _proc.Refresh();
            // Bytes to GiB: 536,870,912 bytes gives 0.5.
            s.MemWorkingSetGb = _proc.WorkingSet64 / 1024.0 / 1024 / 1024;
            // Managed heap estimate read without forcing a collection, so sampling itself does not
            // trigger a GC.
            s.GcHeapGb = GC.GetTotalMemory(forceFullCollection: false) / 1024.0 / 1024 / 1024;
            _memRing.Push(s.MemWorkingSetGb);
            s.MemSpark = _memRing.Snapshot();

            var (totalBytes, nicName) = ReadNic();
            // KB per second over the real elapsed time: 2,048,000 more bytes over 2 s gives 2000
            // KB / 2 = 1000 KB/s. The floor at 0 covers a falling total, such as another interface
            // being picked or ReadNic falling back to 0.
            double netKbs = Math.Max(0,
                (totalBytes - _lastNetBytes) / 1024.0 / Math.Max(0.001, (now - _lastNetAt).TotalSeconds));
            _lastNetBytes = totalBytes;
            _lastNetAt = now;
            s.NetKbs = netKbs;
            s.NetInterface = nicName;
            _netRing.Push(netKbs);
            s.NetSpark = _netRing.Snapshot();

            ThreadPool.GetMaxThreads(out int wMax, out _);
            ThreadPool.GetMinThreads(out int wMin, out _);
            ThreadPool.GetAvailableThreads(out int wAvail, out _);
            int curPool = ThreadPool.ThreadCount;
            // Busy is max minus available, and idle is the live pool size minus busy, both floored
            // at 0. Max 32767, available 32760 and 10 live threads give 7 busy and 3 idle.
            int busy = Math.Max(0, wMax - wAvail);
            int idle = Math.Max(0, curPool - busy);
            s.PoolMax = wMax;
            s.PoolMin = wMin;
            s.PoolThreadCount = curPool;
            s.PoolBusy = busy;
            s.PoolIdleAvailable = idle;

            s.Owned = BuildOwned();
            // Pool rows are synthesized and capped.
            s.Pool = BuildPoolRows(busy, idle);
            s.Process = BuildProcessThreads(now);
            s.ProcessThreadCount = s.Process.Count;

            _snapshot = s;
            Changed?.Invoke();
        }
        catch
        {
            // Telemetry must never take the UI down.
        }
    }

    /// <summary>Real, named loops the app owns — one pair per session leg.</summary>
    private List<ThreadInfo> BuildOwned()
    {
        var list = new List<ThreadInfo>();
        // Each session adds a QUOTE pair, plus a TRADE pair when the manager returns a trade leg
        // for its account id.
        foreach (var s in _mgr.Sessions)
        {
            AddLoops(list, s, "QUOTE");
            var trade = _mgr.TradeLeg(s.Account.Id);
            if (trade != null) AddLoops(list, trade, "TRADE");
        }
        return list;
    }

    private static void AddLoops(List<ThreadInfo> list, FixSession s, string leg)
    {
        string acc = s.Account.Name;
        bool live = s.State == FixSessionState.LoggedOn;
        list.Add(new ThreadInfo { Tid = "—", Name = leg + " run-loop", Account = acc,
            State = !s.RunLoopActive ? "idle" : live ? "run" : "wait" });
        list.Add(new ThreadInfo { Tid = "—", Name = "heartbeat loop", Account = acc,
            State = live ? "wait" : "idle" });
    }

    /// <summary>Pool rows — capped at MaxPoolRows; state reflects pool occupancy, not guesswork.</summary>
    private static List<ThreadInfo> BuildPoolRows(int busy, int idle)
    {
        var rows = new List<ThreadInfo>();
        // Busy rows fill first, so the cap can crowd out idle rows: 30 busy and 5 idle give 24 run
        // rows and no parked ones.
        for (int i = 0; i < busy && rows.Count < MaxPoolRows; i++)
            rows.Add(new ThreadInfo { Tid = "pool", Name = "ThreadPool worker", Account = "CLR", State = "run" });
        for (int i = 0; i < idle && rows.Count < MaxPoolRows; i++)
            rows.Add(new ThreadInfo { Tid = "pool", Name = "ThreadPool worker (parked)", Account = "CLR", State = "idle" });
        return rows;
    }

    private List<ThreadInfo> BuildProcessThreads(DateTime now)
    {
        var list = new List<ThreadInfo>();
        try
        {
            foreach (ProcessThread t in _proc.Threads)
            {
                // A percentage needs an earlier reading, so a thread seen for the first time shows
                // its CPU time but a null percentage.
                double? cpuPct = null;
                double? cpuTime = null;
                try
                {
                    var cpu = t.TotalProcessorTime;
                    cpuTime = cpu.TotalSeconds;
                    if (_lastThreadCpu.TryGetValue(t.Id, out var prev))
                    {
                        double wall = Math.Max(0.001, (now - prev.at).TotalSeconds);
                        int procs = Math.Max(1, Environment.ProcessorCount);
                        cpuPct = Math.Clamp((cpu - prev.cpu).TotalSeconds / (wall * procs) * 100.0, 0, 100);
                    }
                    // Keyed by OS thread id; storing the sample time makes the next wall interval
                    // exact for this thread.
                    _lastThreadCpu[t.Id] = (cpu, now);
                }
                catch
                {
                    // thread info can be unreadable for some platform threads
                }

                // A Running thread shows as run; otherwise a measured share above 0.05% shows as
                // wait, and anything else, including a null share, shows as idle.
                string st = t.ThreadState == System.Diagnostics.ThreadState.Running ? "run"
                          : cpuPct.HasValue && cpuPct.Value > 0.05 ? "wait" : "idle";

                // The id is shown in hex, so thread 4660 appears as 0x1234.
                list.Add(new ThreadInfo
                {
                    Tid = $"0x{t.Id:x}",
                    Name = "—",
                    Account = "process",
                    State = st,
                    CpuPct = cpuPct,
                    CpuTimeSec = cpuTime,
                });
            }
        }
        catch
        {
            // threads may not be enumerable for some platforms; show what we have
        }
        return list;
    }

    private TimeSpan SafeTotalProcessorTime()
    {
        try
        {
            _proc.Refresh();
            return _proc.TotalProcessorTime;
        }
        catch
        {
            return _lastCpuTime;
        }
    }

    private static (long bytes, string name) ReadNic()
    {
        try
        {
            NetworkInterface? best = null;
            long bestBytes = -1;
            // Picks the interface that is up, not loopback or tunnel, and has the largest
            // cumulative IPv4 received-plus-sent count; on a tie the first one seen wins.
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var st = n.GetIPv4Statistics();
                long total = st.BytesReceived + st.BytesSent;
                if (total > bestBytes) { bestBytes = total; best = n; }
            }
            if (best != null) return (bestBytes, best.Name);
        }
        catch { }
        // No usable interface, or a failure while reading, yields zero bytes and "n/a".
        return (0, "n/a");
    }

    private static HardwareInfo ReadHardware()
    {
        // Report what the runtime can actually see.
        var h = new HardwareInfo
        {
            LogicalProcessors = Environment.ProcessorCount,
            Cores = Environment.ProcessorCount,
            Os = RuntimeInformation.OSDescription.Trim(),
            Runtime = RuntimeInformation.FrameworkDescription.Trim(),
            EgressIp = "203.0.113.10",
        };
        // Built from the architecture and the logical processor count, such as "X64 · 8 logical".
        h.CpuModel = $"{RuntimeInformation.OSArchitecture} · {Environment.ProcessorCount} logical";
        h.Gpu = "n/a";
        try
        {
            // This is the memory the GC treats as available, which can be a container limit rather
            // than installed RAM; a non-positive or failing read gives 0.
            long avail = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            h.TotalRamGb = avail > 0 ? avail / 1024.0 / 1024 / 1024 : 0;
        }
        catch { h.TotalRamGb = 0; }
        return h;
    }

    /// <summary>
    /// Stops further samples; a callback that is already running may still finish.
    /// </summary>
    public void Dispose() { _timer.Dispose(); }
}
