namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Teste de estresse da GPU: carga sustentada de <see cref="GpuBenchmark.RunSustained"/>,
/// reportando GFLOPS a cada leitura. A memória de vídeo tem teste próprio
/// (<see cref="VramStressWorkload"/>).
/// </summary>
public sealed class GpuStressWorkload : IStressWorkload
{
    public StressPart Part => StressPart.Gpu;

    public StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct)
    {
        string? adapter = GpuBenchmark.RunSustained(seconds, onScore, ct);
        // A null adapter name means the test could not run, so the part is reported as Skipped
        // with this reason.
        if (adapter == null)
            return new StressWorkloadResult { Ran = false, SkipReason = "A placa de vídeo ou o driver não suportam o teste (Direct3D 11 com compute)." };
        // Ran is not set here, so the default of the result type applies.
        return new StressWorkloadResult { Notes = { "Placa testada: " + adapter + "." } };
    }
}
