using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Roda um teste de estresse: cargas de CPU e/ou memória em paralelo, sensores a cada segundo, com tempo limite,
/// teto de temperatura, parada em erro e Cancelar. No fim devolve o <see cref="TechStressReport"/> pronto (com
/// veredito e conclusão).
/// </summary>
public sealed class TechStressRunner
{
    /// <summary>
    /// Rodar sem leitura de temperatura em segundos: o PC neste caso não tem como se proteger por conta própria.
    /// Valor conservador de propósito; com sensor a configuração escolhida pelo técnico vale como está.
    /// </summary>
    public const int NoSensorSeconds = 60;

    private readonly TechSensorHub? _hub;

    /// <summary>Leitura da memória (usada, total) em bytes. Padrão: LhmSensorSource.ReadRam.</summary>
    public Func<(double UsedBytes, double TotalBytes)> RamReader { get; set; } = () =>
    {
        LhmSensorSource.ReadRam(out var used, out var total);
        return (used, total);
    };

    /// <summary>Intervalo da amostragem em ms (1000 para o relatório e o gráfico).</summary>
    public int TickMs { get; set; } = 1000;

    public TechStressRunner(TechSensorHub? hub) => _hub = hub;

    public async Task<TechStressReport> RunAsync(TechStressOptions o, IProgress<TechStressProgress>? progress = null, CancellationToken ct = default)
    {
        var report = new TechStressReport
        {
            When = DateTime.Now,
            AppVersion = SolritraInfo.Version,
            Kind = o.Kind,
            Title = TechStressAnalysis.KindTitle(o.Kind),
            PlannedSeconds = o.DurationSeconds,
        };

        TechCpuLoad? cpu = null;
        TechMemoryLoad? mem = null;
        try
        {
            // RAM is read before building the memory load so its size can be dosed from what is
            // free now.
            var (ramUsed, ramTotal) = RamReader();
            if (o.UsesCpu) cpu = new TechCpuLoad(o);
            if (o.UsesMemory) mem = new TechMemoryLoad(o, ramUsed, ramTotal);

            var dosed = new List<string>();
            if (cpu is not null)
                dosed.Add($"CPU: {cpu.WorkerCount} thread(s), {TechCpuKernels.Label(cpu.Used)}, " + o.LoadType switch
                {
                    CpuLoadType.Variable => "carga variável",
                    CpuLoadType.CoreCycling => $"ciclo de núcleos ({Math.Max(1, o.CycleSeconds)} s cada)",
                    _ => "carga constante",
                });
            if (mem is not null)
                dosed.Add($"Memória: {(mem.PlannedMb / 1024.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} GB, {mem.WorkerCount} thread(s)");
            report.Setup = string.Join(" · ", dosed);
            report.MemoryTestedMb = mem?.PlannedMb ?? 0;

            var effective = o.DurationSeconds;
            // Sem leitura da temperatura da CPU não há parada de segurança por temperatura: o teste é encurtado
            // e o motivo fica no relatório.
            var hasCpuTemp = _hub?.Summary().CpuTemp is not null;
            // Only CPU load triggers the cap; a memory-only test runs the chosen time even without
            // a CPU temperature. A duration of 0 means no limit, which becomes 60 s here.
            if (o.UsesCpu && !hasCpuTemp)
            {
                effective = effective == 0 ? NoSensorSeconds : Math.Min(effective, NoSensorSeconds);
                report.Notes.Add(
                    $"Sem leitura de temperatura da CPU neste PC: o teste ficou limitado a {effective} segundos " +
                    "e não consegue parar sozinho se esquentar demais.");
            }
            // PlannedSeconds is overwritten with the capped value so the report shows what
            // actually ran.
            report.PlannedSeconds = effective;

            cpu?.Start();
            mem?.Start();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            double lastT = 0, lastF = 0;
            long lastB = 0;
            var stopReason = TechStopReason.Time;

            while (true)
            {
                try
                {
                    // Cancel during the wait ends the loop as a user stop instead of throwing, so
                    // the results gathered so far still get a verdict.
                    await Task.Delay(TickMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    stopReason = TechStopReason.User;
                    break;
                }

                var t = sw.Elapsed.TotalSeconds;
                // Floor of 1 ms avoids dividing by zero if two ticks land at the same instant.
                var dt = Math.Max(0.001, t - lastT);
                var s = _hub?.Summary() ?? new TechSummary();
                var sample = new TechStressSample
                {
                    T = t,
                    Temp = s.CpuTemp,
                    Clock = s.CpuClock,
                    Power = s.CpuPower,
                    Volt = s.CpuVolt,
                    Load = s.CpuLoad
                };
                if (cpu is not null)
                {
                    var f = cpu.TotalFlops;
                    // Counters are cumulative; the difference since the last tick over the elapsed
                    // seconds gives throughput, e.g. 50e9 more FLOPs in 1 s is 50 GFLOPS.
                    sample.CpuGflops = (f - lastF) / 1e9 / dt;
                    lastF = f;
                }
                if (mem is not null)
                {
                    var b = mem.BytesDone;
                    sample.MemGBs = (b - lastB) / 1e9 / dt;
                    lastB = b;
                }
                sample.Errors = (cpu?.TotalErrors ?? 0) + (mem?.WordsWithError ?? 0);
                lastT = t;

                report.Samples.Add(sample);

                var newDetails = new List<string>();
                if (cpu is not null)
                    while (cpu.Details.TryDequeue(out var d)) { newDetails.Add(d); report.ErrorNotes.Add(d); }
                if (mem is not null)
                    while (mem.Details.TryDequeue(out var d)) { newDetails.Add(d); report.ErrorNotes.Add(d); }

                // No ciclo de núcleos o detalhe mostra qual núcleo está com a carga.
                var detail = cpu is not null && o.LoadType == CpuLoadType.CoreCycling
                    ? $"Ciclo de núcleos: núcleo {TechCpuLoad.CoreLabel(cpu.ActiveLogical)} com a carga"
                    : report.Setup;

                // Progress is reported before the stop checks so the last sample, including the
                // one that triggered a stop, appears on screen.
                progress?.Report(new TechStressProgress(t, effective, sample, detail, newDetails));

                // A reserva de memória falhou por falta de RAM livre: não tem o que testar.
                if (mem is not null && mem.AllocationFailed && mem.AllocatedMb == 0)
                {
                    stopReason = TechStopReason.Failed;
                    report.Headline = "Não consegui reservar memória para o teste (pouca RAM livre).";
                    break;
                }

                if (o.StopOnError && sample.Errors > 0)
                {
                    stopReason = TechStopReason.Error;
                    break;
                }
                // Checks order decides the reason: allocation failure, then error, then
                // temperature, then time.
                if (sample.Temp >= o.TempLimit)
                {
                    stopReason = TechStopReason.Temperature;
                    break;
                }
                if (effective > 0 && t >= effective)
                {
                    stopReason = TechStopReason.Time;
                    break;
                }
            }

            report.ElapsedSeconds = sw.Elapsed.TotalSeconds;
            report.StoppedBy = stopReason;

            // Loads are disposed before reading totals so the counts and queued details are final;
            // the finally block disposes again on failure.
            cpu?.Dispose();
            mem?.Dispose();
            if (cpu is not null)
            {
                report.CpuErrors = cpu.TotalErrors;
                report.CoreErrors = cpu.ErrorsByLogical();
                while (cpu.Details.TryDequeue(out var d)) report.ErrorNotes.Add(d);
            }
            if (mem is not null)
            {
                report.MemoryWordErrors = mem.WordsWithError;
                report.MemoryBitErrors = mem.BitsWithError;
                report.MemoryPasses = mem.Passes;
                while (mem.Details.TryDequeue(out var d)) report.ErrorNotes.Add(d);
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a Failed report rather than escaping, and Evaluate still runs
            // on it.
            report.StoppedBy = TechStopReason.Failed;
            report.Headline = "O teste falhou: " + ex.Message;
        }
        finally
        {
            cpu?.Dispose();
            mem?.Dispose();
        }

        TechStressAnalysis.Evaluate(report);
        return report;
    }
}
