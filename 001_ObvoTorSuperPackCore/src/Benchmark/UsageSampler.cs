/*
 * Samples live system load for a recorder. CPU percent comes from differences between consecutive
 * GetSystemTimes readings. GPU percent, VRAM and disk figures come from two separate PDH queries.
 * Each query is opened lazily on its first call, which only records a base and returns no value,
 * so real figures appear from the second call onward. Any exception during PDH work sets a failure
 * flag, and that source then stops for the sampler's lifetime. Dispose closes both queries and
 * blocks any later PDH work.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Implementations report null for a percentage they cannot measure.
/// </summary>
public interface IUsageSampler : IDisposable
{
    void Sample(out double? cpuPercent, out double? gpuPercent);

    void SampleExtra(SensorSample sample);
}

/// <summary>Live utilization (% CPU, % GPU) combining GetSystemTimes (no dependencies) with PDH.</summary>
public sealed class WindowsUsageSampler : IUsageSampler
{
    /// <summary>
    /// Totals from the previous GetSystemTimes call; _hasCpuBase says whether they have been filled
    /// yet.
    /// </summary>
    private long _idle, _kernel, _user;
    private bool _hasCpuBase;

    // GPU via PDH: "\GPU Engine(*)\Utilization Percentage"
    // x64 only: the item layout read below assumes 64-bit pointers.
    private IntPtr _query, _counter;
    /// <summary>
    /// _gpuReady is set once the query exists and has been primed. _gpuFailed permanently disables
    /// GPU sampling.
    /// </summary>
    private bool _gpuReady, _gpuFailed;

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    private static extern uint PdhOpenQuery(string source, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", ExactSpelling = true)] private static extern uint PdhGetFormattedCounterArray(
        IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

    private const uint PdhFmtDouble = 0x00000200;
    private const uint PdhMoreData = 0x800007D2;

    // Extra PDH queries (VRAM in a dedicated query so the CPU/GPU bases stay untouched; disk = perf counters).
    private IntPtr _xQuery, _cVram, _cIdle, _cLatency, _cBytes;
    private bool _xReady, _xFailed;
    /// <summary>
    /// The chosen PhysicalDisk instance name is cached after the first successful pick.
    /// </summary>
    private string? _diskInstance;

    /// <summary>Path of the game the user picked, if they told us: the disk reported is
    /// the one holding that folder.</summary>
    public string? GameExePath { get; init; }

    public void Sample(out double? cpuPercent, out double? gpuPercent)
    {
        cpuPercent = ReadCpu();
        gpuPercent = ReadGpu();
    }

    public void SampleExtra(SensorSample s)
    {
        // The 8-byte pointer check matches the 24-byte item layout that ReadArray assumes.
        if (_xFailed || _disposed || IntPtr.Size != 8) return;
        try
        {
            if (!_xReady)
            {
                if (PdhOpenQuery(null, IntPtr.Zero, out _xQuery) != 0) { _xFailed = true; return; }
                PdhAddEnglishCounter(_xQuery, @"\GPU Adapter Memory(*)\Dedicated Usage", IntPtr.Zero, out _cVram);
                PdhAddEnglishCounter(_xQuery, @"\PhysicalDisk(*)\% Idle Time", IntPtr.Zero, out _cIdle);
                PdhAddEnglishCounter(_xQuery, @"\PhysicalDisk(*)\Avg. Disk sec/Transfer", IntPtr.Zero, out _cLatency);
                PdhAddEnglishCounter(_xQuery, @"\PhysicalDisk(*)\Disk Bytes/sec", IntPtr.Zero, out _cBytes);
                _xReady = true;
                PdhCollectQueryData(_xQuery); // first base sample
                return;
            }
            // A failed collection returns without setting _xFailed, so the next call tries again.
            if (PdhCollectQueryData(_xQuery) != 0) return; // rate counters need >= 2 collections

            // VRAM in use: the largest instance.
            if (_cVram != IntPtr.Zero)
            {
                var items = ReadArray(_cVram);
                if (items.Count > 0)
                {
                    // The largest adapter instance wins, and bytes are converted to MB: 4294967296
                    // bytes gives 4096.
                    s.VramUsedMb = items.Max(x => x.Value) / (1024 * 1024);
                    var t = GpuBenchmark.TotalDedicatedMb();
                    if (t > 0) s.VramTotalMb = t;
                }
            }

            // Disk: the game's disk when known, otherwise _Total.
            if (_cIdle != IntPtr.Zero)
            {
                var idle = ReadArray(_cIdle);
                // A null result, for example when no instances came back, leaves the field null so
                // the pick is retried on the next call.
                if (_diskInstance == null) _diskInstance = PickDisk(idle.Select(x => x.Name), GameExePath);
                if (_diskInstance != null)
                {
                    var v = idle.Where(x => x.Name == _diskInstance).Select(x => (double?)x.Value).FirstOrDefault();
                    // Busy is the complement of idle: 30% idle gives 70% busy.
                    if (v != null) s.DiskBusy = Math.Clamp(100 - v.Value, 0, 100);

                    if (_cLatency != IntPtr.Zero)
                    {
                        var lat = ReadArray(_cLatency).Where(x => x.Name == _diskInstance).Select(x => (double?)x.Value).FirstOrDefault();
                        // Seconds per transfer become milliseconds: 0.004 gives 4 ms.
                        if (lat != null) s.DiskLatencyMs = lat.Value * 1000.0;
                    }
                    if (_cBytes != IntPtr.Zero)
                    {
                        var b = ReadArray(_cBytes).Where(x => x.Name == _diskInstance).Select(x => (double?)x.Value).FirstOrDefault();
                        if (b != null) s.DiskMBs = b.Value / (1024 * 1024);
                    }
                }
            }
        }
        catch { _xFailed = true; } // recorder stays up; the other columns keep recording
    }

    // The disk that matters is the one holding the game's own folder (matched by its
    // drive letter); without a game path, _Total, or else the first instance.
    public static string? PickDisk(IEnumerable<string> instances, string? gamePath = null)
    {
        // With gamePath "d:\Games\x.exe" the drive is "D:", and an instance "1 D: E:" splits into
        // tokens that include "D:", so it matches. A path without a drive letter skips straight to
        // _Total.
        var names = instances.ToList();
        string? drive = null;
        if (!string.IsNullOrEmpty(gamePath) && gamePath.Length >= 2 && gamePath[1] == ':')
            drive = char.ToUpperInvariant(gamePath[0]) + ":";
        if (drive != null)
        {
            var match = names.FirstOrDefault(n => n != "_Total" && n.ToUpperInvariant().Split(' ').Contains(drive));
            if (match != null) return match;
        }
        return names.FirstOrDefault(n => n == "_Total") ?? names.FirstOrDefault();
    }

    /// <summary>
    /// Group 1 is the physical adapter number and group 2 is the engine type, both taken from a GPU
    /// Engine instance name.
    /// </summary>
    private static readonly Regex Engine = new(@"phys_(\d+).*?engtype_(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Reads a PDH array (double).</summary>
    private static List<(string Name, double Value)> ReadArray(IntPtr counter)
    {
        var list = new List<(string, double)>();
        uint size = 0, count = 0;
        // The first call passes no buffer and only asks for the required size, which PDH signals
        // with PdhMoreData. Any other status leaves the list empty.
        if (PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref size, out count, IntPtr.Zero) != PdhMoreData || size == 0) return list;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref size, out count, buffer) != 0) return list;
            // Item: [IntPtr szName][FMT_DOUBLE: CStatus uint, pad, double]
            for (var n = 0; n < (int)count; n++)
            {
                var item = buffer + n * 24;
                // The name is copied into a managed string before the buffer is freed in finally.
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item));
                var status = Marshal.ReadInt32(item, 8);
                if (name is null) continue;
                if (status != 0 && status != 1) continue; // CSTATUS_VALID_DATA / CSTATUS_NEW_DATA
                list.Add((name, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16))));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return list;
    }

    private double? ReadCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        double? result = null;
        if (_hasCpuBase)
        {
            // Kernel delta 800, user delta 200 and idle delta 600 give system 1000 and busy 400,
            // which is 40%.
            double system = (kernel - _kernel) + (user - _user); // kernel already includes idle
            var busy = system - (idle - _idle);
            if (system > 0) result = Math.Clamp(busy / system * 100.0, 0, 100);
        }
        // The base is replaced on every call, so each figure covers the time since the previous
        // call, and the very first call returns null.
        _idle = idle; _kernel = kernel; _user = user; _hasCpuBase = true;
        return result;
    }

    private double? ReadGpu()
    {
        if (_gpuFailed || _disposed || IntPtr.Size != 8) return null;
        try
        {
            if (!_gpuReady)
            {
                // A failure to open or add the counter disables GPU sampling for good.
                if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0 ||
                    PdhAddEnglishCounter(_query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _counter) != 0)
                { _gpuFailed = true; return null; }
                _gpuReady = true;
                // The first collection only feeds the base; counting it as sample 0 wrongly zeroes the peak.
                PdhCollectQueryData(_query);
                return null;
            }
            if (PdhCollectQueryData(_query) != 0) return null;

            uint size = 0, count = 0;
            if (PdhGetFormattedCounterArray(_counter, PdhFmtDouble, ref size, out count, IntPtr.Zero) != PdhMoreData || size == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(_counter, PdhFmtDouble, ref size, out count, buffer) != 0) return null;

                // Usage is summed per physical GPU and engine type; the busiest of those is reported.
                var byGpuEngine = new Dictionary<string, double>();
                for (var i = 0; i < (int)count; i++)
                {
                    var item = buffer + i * 24; // Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM_W>()
                    var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item));
                    var status = Marshal.ReadInt32(item, 8);
                    if (name is null) continue;
                    if (status != 0 && status != 1) continue; // CSTATUS_VALID_DATA / CSTATUS_NEW_DATA
                    var m = Engine.Match(name);
                    if (!m.Success) continue;
                    var value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16)); // IntPtr szName + status + pad
                    // Keys look like "0/3d". Instances from different processes on the same
                    // adapter and engine are summed, so 30 and 45 give 75. A copy engine at 10
                    // then loses to 75 when the maximum is taken.
                    var key = $"{m.Groups[1].Value}/{m.Groups[2].Value.ToLowerInvariant()}";
                    byGpuEngine[key] = byGpuEngine.GetValueOrDefault(key) + value;
                }
                if (byGpuEngine.Count == 0) return null;
                double max = 0;
                foreach (var v in byGpuEngine.Values) max = Math.Max(max, v);
                // Clamped because sums across processes can exceed 100.
                return Math.Clamp(max, 0, 100);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { _gpuFailed = true; return null; }
    }

    /// <summary>
    /// Checked by ReadGpu and SampleExtra, so no query is opened or collected after Dispose.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_disposed) return;
        _disposed = true;
        try { if (_query != IntPtr.Zero) PdhCloseQuery(_query); } catch { }
        try { if (_xQuery != IntPtr.Zero) PdhCloseQuery(_xQuery); } catch { }
        // Handles are cleared so nothing refers to closed queries.
        _query = IntPtr.Zero; _xQuery = IntPtr.Zero;
    }
}
