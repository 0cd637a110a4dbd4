namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Teste de estresse da memória de vídeo (VRAM) via <see cref="GpuBenchmark.RunVramTest"/>,
/// que preenche os extras do resultado (total, reservado, uso de outros programas).
/// </summary>
public sealed class VramStressWorkload : IStressWorkload
{
    public StressPart Part => StressPart.Vram;

    public StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct)
    {
        // The same object collects the extras and is returned as-is, so the extras written by
        // RunVramTest reach Evaluate.
        var extras = new StressWorkloadResult();
        // A null result means no supported device, so the partly filled extras are discarded.
        if (GpuBenchmark.RunVramTest(seconds, onScore, extras, ct) == null)
            return new StressWorkloadResult { Ran = false, SkipReason = "A placa de vídeo ou o driver não suportam o teste (Direct3D 11 com compute)." };
        return extras;
    }
}
