namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>A comparação em andamento: a medição de antes, a de depois e a identificação.</summary>
public sealed class BenchSession
{
    public string Label { get; set; } = "";
    public BenchSnapshot? Before { get; set; }
    public BenchSnapshot? After { get; set; }
}

/// <summary>Uma medição do PC: as métricas, os sensores em repouso, o FPS (se medido), o hardware e os ajustes.</summary>
public sealed class BenchSnapshot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public DateTime When { get; set; } = DateTime.Now;
    public string AppVersion { get; set; } = "";
    public Dictionary<string, double> Metrics { get; set; } = new();
    public List<SensorSample> PcSamples { get; set; } = new();
    public FpsResult? Fps { get; set; }
    public BenchHardware Hardware { get; set; } = new();
    /// <summary>Configurações do Windows no momento da medição (nome → valor).</summary>
    public Dictionary<string, string> Config { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>O hardware em que a medição rodou.</summary>
public sealed class BenchHardware
{
    public string Cpu { get; set; } = "";
    public double CpuBaseGhz { get; set; }
    public string Gpu { get; set; } = "";
    public string GpuDriver { get; set; } = "";
    public string Ram { get; set; } = "";
    public string Storage { get; set; } = "";
    public string Windows { get; set; } = "";
}
