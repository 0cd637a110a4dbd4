using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Mede o PC inteiro numa rodada: sistema em repouso, CPU, GPU, RAM e disco, e calcula as notas.</summary>
public sealed class BenchmarkRunner
{
    private readonly IBenchProbe _probe;

    /// <summary>Segundos de leitura dos sensores com o PC em repouso.</summary>
    public int IdleSeconds { get; set; } = 3;

    public BenchmarkRunner(IBenchProbe probe) => _probe = probe;

    public Task<BenchSnapshot> MeasureSystemAsync(IProgress<string>? progress, CancellationToken ct) => Task.Run(() =>
    {
        var snap = new BenchSnapshot { AppVersion = SolritraInfo.Version };
        progress?.Report("Lendo o hardware e o sistema…");
        snap.Hardware = _probe.Hardware();
        snap.Config = _probe.Config();
        foreach (var kv in _probe.System()) snap.Metrics[kv.Key] = kv.Value;

        progress?.Report("Medindo o PC em repouso…");
        using (var sensors = _probe.Sensors())
        {
            var sw = Stopwatch.StartNew();
            for (int i = 0; i <= IdleSeconds; i++)
            {
                ct.ThrowIfCancellationRequested();
                // A primeira leitura só prepara a carga da CPU; as seguintes entram na média.
                if (sensors?.Read() is { } s && i > 0) { s.T = Math.Round(sw.Elapsed.TotalSeconds, 2); snap.PcSamples.Add(s); }
                if (i < IdleSeconds) Thread.Sleep(1000);
            }
        }
        var idle = snap.PcSamples.Where(x => x.CpuLoad != null).Select(x => x.CpuLoad!.Value).ToList();
        if (idle.Count > 0) snap.Metrics[BenchMetrics.CpuIdle] = Math.Round(idle.Average(), 1);
        snap.Metrics[BenchMetrics.Jitter] = Math.Round(TimerJitterP99(), 2);

        progress?.Report("Testando o processador…");
        snap.Metrics[BenchMetrics.CpuSingle] = Math.Round(CpuWork(1, CpuLoops, ct));
        // A conta de oito núcleos dividida entre todos os processadores lógicos.
        int n = Environment.ProcessorCount;
        snap.Metrics[BenchMetrics.CpuMulti] = Math.Round(CpuWork(n, CpuLoops * 8L / n, ct));

        progress?.Report("Testando a placa de vídeo…");
        if (GpuBenchmark.Run(ct) is { } gpu)
        {
            snap.Metrics[BenchMetrics.GpuGflops] = Math.Round(gpu.Gflops);
            snap.Metrics[BenchMetrics.GpuMemBw] = Math.Round(gpu.MemoryGBs);
        }
        else snap.Notes.Add("A placa de vídeo não pôde ser testada (sem Direct3D 11 com compute).");

        progress?.Report("Testando a memória…");
        if (RamBenchmark.CopyGBs(ct) is { } ram) snap.Metrics[BenchMetrics.RamBw] = Math.Round(ram, 1);

        progress?.Report("Testando o armazenamento…");
        if (StorageBenchmark.Run(null, ct) is { } disk)
        {
            snap.Metrics[BenchMetrics.DiskRead] = Math.Round(disk.ReadMBs);
            snap.Metrics[BenchMetrics.DiskWrite] = Math.Round(disk.WriteMBs);
            snap.Metrics[BenchMetrics.DiskLatency] = Math.Round(disk.LatencyUs);
            snap.Metrics[BenchMetrics.DiskIops] = Math.Round(disk.Iops);
        }
        else snap.Notes.Add("O disco não pôde ser testado (pouco espaço livre ou acesso negado).");

        BenchScoring.ApplyPcSensors(snap);
        BenchScoring.Apply(snap);
        return snap;
    }, ct);

    /// <summary>Atraso extra (ms) de um Sleep(1), percentil 99 de 200 tentativas: o quanto o sistema segura uma tarefa pronta.</summary>
    private static double TimerJitterP99()
    {
        var late = new List<double>();
        var sw = new Stopwatch();
        for (int i = 0; i < 200; i++)
        {
            sw.Restart();
            Thread.Sleep(1);
            late.Add(Math.Max(0, sw.Elapsed.TotalMilliseconds - 1));
        }
        late.Sort();
        return late[(int)(late.Count * 0.99)];
    }

    private const long CpuLoops = 60_000_000;

    /// <summary>Tempo (ms) para <paramref name="threads"/> threads fazerem cada uma <paramref name="loops"/> passos de ponto flutuante.</summary>
    private static double CpuWork(int threads, long loops, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var sw = Stopwatch.StartNew();
        Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, t =>
        {
            double a = t + 1, k = 1.0000001;
            for (long i = 0; i < loops; i++) a = a * k + 1e-7 - (a > 1e6 ? 1e6 : 0);
            GC.KeepAlive(a);
        });
        return sw.Elapsed.TotalMilliseconds;
    }
}
