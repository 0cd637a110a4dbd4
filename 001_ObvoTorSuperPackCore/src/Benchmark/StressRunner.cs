/*
 * Runs each stress workload in turn on a background task. Meanwhile the calling loop wakes about
 * once a second to read sensors, record temperature, clock and power for the part under test, and
 * report progress. Each part gets a cancellation source linked to the caller's token, so a
 * temperature stop ends only that part while the caller's token ends the whole run. Scores arrive
 * through a callback on the workload's thread, so the shared series list is locked on every add
 * and read. Each finished part is scored by StressAnalysis.Evaluate, and the report is concluded
 * after the loop. StressStore keeps only the latest report as indented JSON.
 */
using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Orquestrador do teste completo: roda cada parte em sequência, lendo os sensores
/// a cada segundo enquanto o teste roda, interrompe a parte que passar do limite de
/// temperatura e, no final, monta a conclusão.</summary>
public sealed class StressRunner
{
    /// <summary>
    /// Temperature in °C at or above which the running part is cancelled and marked stoppedByTemp.
    /// Evaluate also shows it when no maximum temperature was recorded.
    /// </summary>
    public const double TempLimit = 95;
    /// <summary>Teto de cada teste quando não há leitura de temperatura.</summary>
    public const int NoSensorSeconds = 30;

    private readonly IReadOnlyList<IStressWorkload> _workloads;
    /// <summary>
    /// Called once per RunAsync; the source it returns, possibly null, is disposed when the run
    /// ends.
    /// </summary>
    private readonly Func<ISensorSource?> _sensors;

    public StressRunner(IEnumerable<IStressWorkload> workloads, Func<ISensorSource?> sensors)
    {
        _workloads = workloads.ToList();
        _sensors = sensors;
    }

    /// <summary>
    /// A null source or any exception from Read yields null, so a failing sensor only produces a
    /// missing reading.
    /// </summary>
    private static SensorSample? SafeRead(ISensorSource? s)
    {
        try { return s?.Read(); } catch { return null; }
    }

    /// <summary>
    /// Ram uses the CPU sensors and Vram the GPU sensors; Disk gets null here and in ClockFor and
    /// PowerFor.
    /// </summary>
    private static double? TempFor(StressPart p, SensorSample? s) =>
        s == null ? null : p switch
        {
            StressPart.Cpu or StressPart.Ram => s.CpuTemp,
            StressPart.Gpu or StressPart.Vram => s.GpuTemp,
            _ => null,
        };

    private static double? ClockFor(StressPart p, SensorSample? s) =>
        s == null ? null : p switch
        {
            StressPart.Cpu or StressPart.Ram => s.CpuClock,
            StressPart.Gpu or StressPart.Vram => s.GpuClock,
            _ => null,
        };

    private static double? PowerFor(StressPart p, SensorSample? s) =>
        s == null ? null : p switch
        {
            StressPart.Cpu or StressPart.Ram => s.CpuPower,
            StressPart.Gpu or StressPart.Vram => s.GpuPower,
            _ => null,
        };

    public async Task<StressReport> RunAsync(IReadOnlyDictionary<StressPart, int> seconds,
        IProgress<StressProgress>? progress = null, CancellationToken ct = default)
    {
        var report = new StressReport { When = DateTime.Now, AppVersion = SolritraInfo.Version };
        using var sensors = _sensors();
        int index = 0, total = _workloads.Count;

        foreach (var w in _workloads)
        {
            if (ct.IsCancellationRequested) { report.Cancelled = true; break; }
            index++;
            // A part missing from the dictionary falls back to NoSensorSeconds (30).
            int secs = seconds.TryGetValue(w.Part, out int sec) ? sec : NoSensorSeconds;

            var series = new List<double>();
            var temps = new List<double>();
            var clocks = new List<double>();
            var powers = new List<double>();
            var notes = new List<string>();
            bool computingBench = w.Part != StressPart.Disk;

            // Disk skips this probe. For other parts, no initial temperature means the temperature
            // stop cannot fire, so the time is capped: 300 requested becomes 30.
            if (computingBench && TempFor(w.Part, SafeRead(sensors)) == null)
            {
                secs = Math.Min(secs, NoSensorSeconds);
                notes.Add("Sem leitura de temperatura neste PC: o teste ficou limitado a "
                    + secs + " segundos e não consegue parar sozinho se esquentar demais.");
            }

            // Either the caller's cancel or the temperature stop cancels this part; only ct ends
            // the whole run.
            using var partCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bool stoppedByTemp = false;
            int plannedSecs = secs;
            // Cancellation returns a default result and any other exception becomes a skipped
            // result carrying its message, so awaiting the task does not throw.
            var task = Task.Run(() =>
            {
                try
                {
                    return w.Run(plannedSecs, v =>
                    {
                        lock (series) series.Add(v);
                    }, partCts.Token);
                }
                catch (OperationCanceledException) { return new StressWorkloadResult(); }
                catch (Exception ex) { return new StressWorkloadResult { Ran = false, SkipReason = "Não rodou: " + ex.Message }; }
            });

            var sw = Stopwatch.StartNew();
            progress?.Report(new StressProgress(w.Part, index, total, 0, plannedSecs, null, null, true, null));
            while (!task.IsCompleted)
            {
                // Once partCts is cancelled, the delay throws; the exception is swallowed so the
                // loop re-checks whether the workload has returned.
                try { await Task.WhenAny(task, Task.Delay(1000, partCts.Token)).ConfigureAwait(false); }
                catch (OperationCanceledException) { /* cancelado: segue para conferir se o teste terminou */ }
                if (task.IsCompleted) break;

                var s = SafeRead(sensors);
                double? temp = TempFor(w.Part, s), clock = ClockFor(w.Part, s), power = PowerFor(w.Part, s);
                if (temp != null) temps.Add(temp.Value);
                if (clock != null) clocks.Add(clock.Value);
                if (power != null) powers.Add(power.Value);
                double? lastScore;
                // The workload thread appends concurrently, so the latest score is read under the
                // lock.
                lock (series) lastScore = series.Count > 0 ? series[^1] : null;
                progress?.Report(new StressProgress(w.Part, index, total, sw.Elapsed.TotalSeconds, plannedSecs, lastScore, temp, false, null));

                // The second condition keeps a user cancel, which also cancels partCts, from being
                // recorded as a temperature stop.
                if (temp is >= TempLimit && !partCts.IsCancellationRequested)
                {
                    stoppedByTemp = true;
                    partCts.Cancel();
                }
            }

            var wr = await task.ConfigureAwait(false);
            // A user cancel discards the part in progress instead of evaluating its partial
            // series.
            if (ct.IsCancellationRequested) { report.Cancelled = true; break; }

            List<double> doneSeries;
            lock (series) doneSeries = series.ToList();
            var part = StressAnalysis.Evaluate(w.Part, wr, doneSeries, temps, clocks, powers, stoppedByTemp, TempLimit, plannedSecs, notes);
            report.Parts.Add(part);
            progress?.Report(new StressProgress(w.Part, index, total, plannedSecs, plannedSecs, null, null, false, part));
        }

        StressAnalysis.Conclude(report);
        return report;
    }
}
/// <summary>
/// Guarda o último teste em history\estresse.json, na pasta de dados do programa
/// (só o último, não um histórico).
/// </summary>
public sealed class StressStore
{
    private readonly string _path;
    public StressStore(string? path = null) => _path = path
        ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "estresse.json");

    public StressReport? Load()
    {
        // A missing file, read failure or invalid JSON all yield null.
        try { return File.Exists(_path) ? System.Text.Json.JsonSerializer.Deserialize<StressReport>(File.ReadAllText(_path)) : null; }
        catch { return null; }
    }

    public void Save(StressReport report)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Any exception is ignored, so a failed save leaves the returned report untouched.
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* cache: nunca atrapalha o resultado */ }
    }
}
