namespace ObvoTor.SuperPack.Core.Benchmark;

// Pontuação comparável entre computadores: cada teste vira uma razão contra um valor de referência (Ref*), a nota de
// cada grupo é a média geométrica ponderada dessas razões e a nota geral é a MÉDIA GEOMÉTRICA ponderada das notas.
// Um computador igual à referência fica com 1000 pontos; computadores mais rápidos passam disso.
public static class BenchScoring
{
    // Valores de referência de cada teste.
    public const double RefCpuSingleMs = 450, RefCpuMultiMs = 400;
    /// <summary>
    /// Reference values share units with the metric catalogue: ms for CPU tests, GFLOPS and GB/s
    /// for GPU and RAM, MB/s and µs for disk.
    /// </summary>
    public const double RefGpuGflops = 8000, RefGpuMemBw = 250, RefRamBw = 20;
    public const double RefDiskRead = 1000, RefDiskWrite = 800, RefDiskLatencyUs = 100;
    public const double RefProcesses = 100, RefServices = 90, RefStartup = 8, RefBootSeconds = 35, RefIdlePercent = 3, RefJitterMs = 1, RefRamUsedMb = 6000;

    // Pesos da nota geral.
    private static readonly (string Key, double Weight)[] Weights =
    [
        ("score_cpu", 0.25), ("score_gpu", 0.20), ("score_ram", 0.10), ("score_disk", 0.15), ("score_resp", 0.30),
    ];

    // Recalcula as notas de um snapshot a partir das métricas brutas; notas sem nenhum teste válido são removidas.
    public static void Apply(BenchSnapshot snap)
    {
        var m = snap.Metrics;
        // Group scores are written first because the total below reads them back from the same
        // dictionary.
        foreach (var (key, score) in new (string Key, double? Value)[]
        {
            ("score_cpu", Cpu(m)), ("score_gpu", Gpu(m)), ("score_ram", Ram(m)),
            ("score_disk", Disk(m)), ("score_resp", Responsiveness(m)),
        })
        {
            // Removing a score with no valid input keeps a stale value from a previous run out of
            // the total.
            if (score is { } s) m[key] = Math.Round(s); else m.Remove(key);
        }
        double sum = 0, wsum = 0;
        foreach (var (key, weight) in Weights)
            if (m.TryGetValue(key, out double s) && s > 0) { sum += weight * Math.Log(s); wsum += weight; }
        if (wsum > 0) m["score_total"] = Math.Round(Math.Exp(sum / wsum)); else m.Remove("score_total");
    }

    /// <summary>
    /// A zero or negative value on a lower-is-better test yields NaN, so the Geometric filter
    /// leaves that test out instead of dividing by zero.
    /// </summary>
    private static double Ratio(double value, double reference, bool lowerIsBetter) =>
        lowerIsBetter ? (value > 0 ? reference / value : double.NaN) : value / reference;

    // Média geométrica ponderada das razões, na escala de 1000 pontos; null se não houver nenhum teste válido.
    private static double? Geometric(params (double? Value, double Weight)[] parts)
    {
        double sum = 0, wsum = 0;
        foreach (var (value, weight) in parts)
            if (value is { } v && v > 0 && !double.IsNaN(v) && !double.IsInfinity(v))
            { sum += weight * Math.Log(v); wsum += weight; }
        // RefDiskRead is 1000, which is the point scale; a machine exactly at reference gives
        // exp(0) * 1000 = 1000 points.
        return wsum > 0 ? RefDiskRead * Math.Exp(sum / wsum) : null;
    }

    private static double? Get(Dictionary<string, double> m, string key) => m.TryGetValue(key, out var v) ? v : null;
    private static double? R(Dictionary<string, double> m, string key, double reference, bool lowerIsBetter) =>
        Get(m, key) is { } v ? Ratio(v, reference, lowerIsBetter) : null;

    public static double? Cpu(Dictionary<string, double> m) => Geometric(
        (R(m, "cpu_single", RefCpuSingleMs, true), 0.40), (R(m, "cpu_multi", RefCpuMultiMs, true), 0.60));

    public static double? Gpu(Dictionary<string, double> m) => Geometric(
        (R(m, "gpu_gflops", RefGpuGflops, false), 0.60), (R(m, "gpu_membw", RefGpuMemBw, false), 0.40));

    public static double? Ram(Dictionary<string, double> m) => Geometric((R(m, "ram_bw", RefRamBw, false), 1));

    public static double? Disk(Dictionary<string, double> m) => Geometric(
        (R(m, "disk_read", RefDiskRead, false), 0.35), (R(m, "disk_write", RefDiskWrite, false), 0.25),
        (R(m, "disk_lat", RefDiskLatencyUs, true), 0.40));

    /// <summary>
    /// Each entry is lower-is-better; halving processes from 100 to 50 gives a ratio of 2 for that
    /// part.
    /// </summary>
    public static double? Responsiveness(Dictionary<string, double> m) => Geometric(
        (R(m, "processes", RefProcesses, true), 1), (R(m, "services", RefServices, true), 1),
        (R(m, "startup", RefStartup, true), 1), (R(m, "boot", RefBootSeconds, true), 1),
        (R(m, "cpu_idle", RefIdlePercent, true), 0.5), (R(m, "sys_jitter", RefJitterMs, true), 1), (R(m, "ram_used", RefRamUsedMb, true), 0.5));

    // Resumo (médias e máximas) de uma lista de amostras de sensores. Usado para o repouso e para o jogo.
    public sealed class SensorStats
    {
        public double? CpuTempAvg, CpuTempMax, GpuTempAvg, GpuTempMax, CpuClockAvg, CpuClockMax, GpuClockAvg, GpuClockMax;
        public double? CpuLoadAvg, GpuLoadAvg, RamUsedMax, RamFreeMin;
        /// <summary>
        /// Any looks only at temperatures and clocks, so samples with only load or RAM data count
        /// as empty.
        /// </summary>
        public bool Any => CpuTempAvg != null || GpuTempAvg != null || CpuClockAvg != null || GpuClockAvg != null;
    }

    public static SensorStats Summarize(IReadOnlyList<SensorSample> samples)
    {
        // Nulls are skipped per field, so each average uses only the samples that reported that
        // sensor.
        static double? Avg(IEnumerable<double?> v) { var a = v.Where(x => x != null).Select(x => x!.Value).ToArray(); return a.Length > 0 ? a.Average() : null; }
        var s = new SensorStats();
        // With no samples, every field stays null, and callers remove or skip each metric.
        if (samples.Count == 0) return s;
        s.CpuTempAvg = Avg(samples.Select(x => x.CpuTemp)); s.CpuTempMax = samples.Select(x => x.CpuTemp).MaxOrNull();
        s.GpuTempAvg = Avg(samples.Select(x => x.GpuTemp)); s.GpuTempMax = samples.Select(x => x.GpuTemp).MaxOrNull();
        s.CpuClockAvg = Avg(samples.Select(x => x.CpuClock)); s.CpuClockMax = samples.Select(x => x.CpuClock).MaxOrNull();
        s.GpuClockAvg = Avg(samples.Select(x => x.GpuClock)); s.GpuClockMax = samples.Select(x => x.GpuClock).MaxOrNull();
        s.CpuLoadAvg = Avg(samples.Select(x => x.CpuLoad)); s.GpuLoadAvg = Avg(samples.Select(x => x.GpuLoad));
        // RAM fields are taken from every sample without a null filter, unlike the sensor fields
        // above.
        s.RamUsedMax = samples.Max(x => x.RamUsedMb); s.RamFreeMin = samples.Min(x => x.RamAvailMb);
        return s;
    }

    // Grava as métricas de sensores em repouso (cpu_temp_*, gpu_temp_*, clocks, ram_used_max) no snapshot.
    public static void ApplyPcSensors(BenchSnapshot snap)
    {
        var s = Summarize(snap.PcSamples);
        // Missing values are removed from the snapshot so readings from an earlier run do not
        // remain.
        void Put(string key, double? v) { if (v is { } x) snap.Metrics[key] = Math.Round(x); else snap.Metrics.Remove(key); }
        Put("cpu_temp_avg", s.CpuTempAvg); Put("cpu_temp_max", s.CpuTempMax);
        Put("gpu_temp_avg", s.GpuTempAvg); Put("gpu_temp_max", s.GpuTempMax);
        Put("cpu_clock_avg", s.CpuClockAvg); Put("cpu_clock_max", s.CpuClockMax);
        Put("gpu_clock_avg", s.GpuClockAvg); Put("gpu_clock_max", s.GpuClockMax);
        Put("ram_used_max", s.RamUsedMax); Put("ram_free_min", s.RamFreeMin);
    }

    // Métricas da janela de jogo: estabilidade do frame (p99/máx/travadinhas) + sensores durante o jogo.
    public static Dictionary<string, double> GameMetrics(FpsResult f)
    {
        // Frame figures are always written; sensor keys are added only when a value exists,
        // because this dictionary starts empty.
        var m = new Dictionary<string, double> { ["fps_p99frame"] = Math.Round(f.P99FrameMs, 1), ["fps_maxframe"] = Math.Round(f.MaxFrameMs), ["fps_stutters"] = f.Stutters, ["fps_hitches"] = f.Hitches, ["fps_drops"] = f.DropSeconds };
        void Put(string key, double? v) { if (v is { } x) m[key] = Math.Round(x); }
        var s = Summarize(f.Samples);
        Put("game_cpu_temp_avg", s.CpuTempAvg); Put("game_cpu_temp_max", s.CpuTempMax);
        Put("game_gpu_temp_avg", s.GpuTempAvg); Put("game_gpu_temp_max", s.GpuTempMax);
        Put("game_cpu_clock_avg", s.CpuClockAvg); Put("game_gpu_clock_avg", s.GpuClockAvg);
        Put("game_cpu_load_avg", s.CpuLoadAvg); Put("game_gpu_load_avg", s.GpuLoadAvg);
        Put("game_ram_used_max", s.RamUsedMax);
        return m;
    }

    /// <summary>
    /// Returns null instead of throwing when the sequence is empty or holds only nulls.
    /// </summary>
    internal static double? MaxOrNull(this IEnumerable<double?> v) { var a = v.Where(x => x != null).Select(x => x!.Value).ToArray(); return a.Length > 0 ? a.Max() : null; }
}
