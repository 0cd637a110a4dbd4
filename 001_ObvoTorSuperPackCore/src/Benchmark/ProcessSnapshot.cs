namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Uso de CPU de um programa (somado por nome) durante a partida.</summary>
public sealed class ProcessUsage
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public double CpuPercent { get; set; }
}

/// <summary>Processos da partida, separados em apps (com janela) e em segundo plano.</summary>
public sealed class ProcessSnapshot
{
    public int AppsCount { get; set; }
    public double AppsCpu { get; set; }
    public List<ProcessUsage> Apps { get; set; } = [];
    public int BackgroundCount { get; set; }
    public double BackgroundCpu { get; set; }
    public List<ProcessUsage> Background { get; set; } = [];
}
