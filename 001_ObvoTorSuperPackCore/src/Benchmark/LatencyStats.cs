/*
 * Collects latency readings into capped lists, one per metric, and turns them into a summary of
 * medians, percentiles, a standard deviation and a per-second display series. Add checks each
 * reading through Put, and for display latency it also adds the reading to a per-second sum and
 * count. Summarize sorts copies of the lists and builds the series from those buckets. Every read
 * and write of the lists happens under one lock, so Add, Clear, DisplayCount and Summarize can run
 * on different threads.
 */
using System.Linq;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Only Summarize fills this. A metric below its sample minimum keeps null statistics and a count
/// of 0.
/// </summary>
public sealed class LatencySummary
{
    public int DisplaySamples { get; set; }
    public double? DisplayMedMs { get; set; }
    public double? DisplayP95Ms { get; set; }
    public int ClickSamples { get; set; }
    public double? ClickMedMs { get; set; }
    public double? ClickP95Ms { get; set; }
    public int InputSamples { get; set; }
    public double? InputMedMs { get; set; }
    public double? InputP95Ms { get; set; }
    public int CpuBusySamples { get; set; }
    public double? CpuBusyMedMs { get; set; }
    public int GpuBusySamples { get; set; }
    public double? GpuBusyMedMs { get; set; }
    public int PcSamples { get; set; }
    public double? PcMedMs { get; set; }
    public double? PcP95Ms { get; set; }
    public double? PcP99Ms { get; set; }
    public double? DisplayP99Ms { get; set; }
    public double? DisplayStdDevMs { get; set; }
    public int RenderSamples { get; set; }
    public double? RenderMedMs { get; set; }

    // Display latency per second (mean per 1-second bucket) — feeds the chart/series.
    public System.Collections.Generic.List<float> DisplaySeries { get; set; } = new();
    /// <summary>
    /// Summarize never sets this, so it stays 1.0, which matches the whole-second buckets that Add
    /// fills.
    /// </summary>
    public double SeriesStepSeconds { get; set; } = 1.0;
}

// Bounded latency accumulators + robust percentile math.
public sealed class LatencyStats
{
    public const int MinDisplay = 100;   // a display-latency reading needs >= 100 frames
    public const int MinInput = 5;       // click/input (per-click) needs >= 5 clicks
    /// <summary>
    /// Once a list holds this many readings, Put drops later ones without notice, so a long run
    /// keeps its earliest samples.
    /// </summary>
    public const int MaxPerMetric = 400000;
    public const double MaxValidMs = 5000; // sanity guard: drop NaN / non-positive / >5 s junk

    // Clear per-run accumulators at a session boundary so averages don't carry over.
    public void Clear()
    {
        lock (_lock) { _display.Clear(); _click.Clear(); _input.Clear(); _cpu.Clear(); _gpu.Clear(); _pc.Clear(); _render.Clear(); _serSum.Clear(); _serCnt.Clear(); }
    }

    /// <summary>
    /// Counts every stored display reading, even when there are fewer than MinDisplay.
    /// </summary>
    public int DisplayCount { get { lock (_lock) return _display.Count; } }

    /// <summary>
    /// seconds is the sample's offset into the run. A negative value, the default, keeps the sample
    /// out of the series but still stores it in the per-metric lists.
    /// </summary>
    public void Add(LatencySample s, double seconds = -1)
    {
        lock (_lock)
        {
            Put(_display, s.DisplayMs);
            Put(_click, s.ClickMs);
            Put(_input, s.InputMs);
            Put(_cpu, s.CpuBusyMs);
            Put(_gpu, s.GpuBusyMs);
            Put(_pc, s.PcMs);
            Put(_render, s.RenderMs);

            // Per-second bucket for the display series (chart/row).
            if (seconds >= 0 && seconds < MaxSeriesSeconds && s.DisplayMs is double v && v > 0 && v <= MaxValidMs)
            {
                // Truncates toward zero, so 3.7 s lands in bucket 3. Seconds before idx that have
                // no bucket yet are padded with zero sums and counts, which BuildSeries treats as
                // empty.
                var idx = (int)seconds;
                while (_serSum.Count <= idx) { _serSum.Add(0); _serCnt.Add(0); }
                _serSum[idx] += v;
                _serCnt[idx]++;
            }
        }
    }

    /// <summary>
    /// Caps how far _serSum and _serCnt can grow; samples at or past this offset stay out of the
    /// series.
    /// </summary>
    public const int MaxSeriesSeconds = 20000;

    private static double? Pct(System.Collections.Generic.List<float> list, int min, double p)
    {
        if (list.Count < min) return null;
        var a = list.ToArray();
        System.Array.Sort(a);
        // Takes the rank by flooring: with 100 values and p = 0.99, i = floor(98.01) = 98, the
        // 99th smallest.
        int i = (int)System.Math.Floor(p * (a.Length - 1));
        return a[i];
    }

    private System.Collections.Generic.List<float> BuildSeries()
    {
        // Seconds with no samples reuse the last known mean (no wild swings); lead-in
        // before the first sample holds that value back to 0.
        var outList = new System.Collections.Generic.List<float>();
        int firstGiven = _serCnt.FindIndex(c => c > 0);
        if (firstGiven < 0) return outList;
        // Seeding with the first filled mean makes leading empty seconds take that value, so
        // counts [0,2,0,1] and sums [0,20,0,12] give [10,10,10,12].
        float last = (float)(_serSum[firstGiven] / _serCnt[firstGiven]);
        for (int i = 0; i < _serSum.Count; i++)
        {
            if (_serCnt[i] > 0) last = (float)(_serSum[i] / _serCnt[i]);
            outList.Add(last);
        }
        return outList;
    }

    private static void Put(System.Collections.Generic.List<float> list, double? v)
    {
        // NaN fails both range comparisons, so the IsNaN check is what rejects it.
        if (v is not double x || x <= 0 || x > MaxValidMs || double.IsNaN(x)) return;
        if (list.Count >= MaxPerMetric) return;
        list.Add((float)x);
    }

    private static (double? med, double? p95) Stats(System.Collections.Generic.List<float> list, int min)
    {
        if (list.Count < min) return (null, null);
        var a = list.ToArray();
        System.Array.Sort(a);
        // For an even count the median is the upper middle value, so 100 values give a[50]; the
        // p95 index is floor(0.95 * 99) = 94.
        return (a[a.Length / 2], a[(int)System.Math.Floor(0.95 * (a.Length - 1))]);
    }

    public LatencySummary? Summarize()
    {
        lock (_lock)
        {
            var (dm, dp) = Stats(_display, MinDisplay);
            var (cm, cp) = Stats(_click, MinInput);
            var (im, ip) = Stats(_input, MinInput);
            // CPU, GPU, PC and render times need the display minimum of 100 readings, not
            // MinInput.
            var (cpu, _) = Stats(_cpu, MinDisplay);
            var (gpu, _) = Stats(_gpu, MinDisplay);
            var (pcm, pcp) = Stats(_pc, MinDisplay);
            var (rm, _) = Stats(_render, MinDisplay);
            // Null means no metric reached its minimum, not merely that display latency is
            // missing.
            if (dm == null && cm == null && im == null && cpu == null && gpu == null && pcm == null && rm == null)
                return null;
            var p99 = Pct(_display, MinDisplay, 0.99);
            var pcP99 = Pct(_pc, MinDisplay, 0.99);
            double? sd = null;
            if (dm is not null)
            {
                double mean = _display.Average(x => (double)x);
                // This is the population standard deviation, dividing by Count rather than Count -
                // 1, over every stored display reading.
                sd = System.Math.Sqrt(_display.Sum(x => (x - mean) * (x - mean)) / _display.Count);
            }
            return new LatencySummary
            {
                DisplaySamples = dm != null ? _display.Count : 0, DisplayMedMs = dm, DisplayP95Ms = dp,
                ClickSamples = cm != null ? _click.Count : 0, ClickMedMs = cm, ClickP95Ms = cp,
                InputSamples = im != null ? _input.Count : 0, InputMedMs = im, InputP95Ms = ip,
                CpuBusySamples = cpu != null ? _cpu.Count : 0, CpuBusyMedMs = cpu,
                GpuBusySamples = gpu != null ? _gpu.Count : 0, GpuBusyMedMs = gpu,
                PcSamples = pcm != null ? _pc.Count : 0, PcMedMs = pcm, PcP95Ms = pcp, PcP99Ms = pcP99,
                DisplayP99Ms = p99, DisplayStdDevMs = sd,
                RenderSamples = rm != null ? _render.Count : 0, RenderMedMs = rm,
                DisplaySeries = dm != null ? BuildSeries() : new System.Collections.Generic.List<float>(),
            };
        }
    }

    private readonly object _lock = new();
    private readonly System.Collections.Generic.List<float> _display = new();
    private readonly System.Collections.Generic.List<float> _click = new();
    private readonly System.Collections.Generic.List<float> _input = new();
    private readonly System.Collections.Generic.List<float> _cpu = new();
    private readonly System.Collections.Generic.List<float> _gpu = new();
    private readonly System.Collections.Generic.List<float> _pc = new();
    private readonly System.Collections.Generic.List<float> _render = new();
    private readonly System.Collections.Generic.List<double> _serSum = new();   // per-second display sum
    private readonly System.Collections.Generic.List<int> _serCnt = new();      // per-second display count
}
