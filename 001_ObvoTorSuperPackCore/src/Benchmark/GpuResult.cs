namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Resultado da prova de GPU: vazão de cálculo (GFLOPS), vazão de memória (GB/s)
/// e o nome da placa.
/// </summary>
public sealed class GpuResult
{
    /// <summary>
    /// Compute throughput, in GFLOPS.
    /// </summary>
    public double Gflops { get; set; }
    /// <summary>
    /// Memory throughput, in GB/s.
    /// </summary>
    public double MemoryGBs { get; set; }
    public string Name { get; set; } = "";
}
