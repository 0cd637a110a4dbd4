namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Componente do teste de estresse, na ordem em que rodam. Image é o nome antigo da VRAM.</summary>
public enum StressPart { Cpu, Gpu, Vram, Ram, Disk, Image = Vram }

/// <summary>Veredito de um componente. Stable, Warning e NotRun são os nomes da tela para Ok, Attention e Skipped.</summary>
public enum StressLevel { Skipped, Ok, Attention, Problem, NotRun = Skipped, Stable = Ok, Warning = Attention }

/// <summary>Uma carga do teste: roda pelo tempo pedido, reportando a pontuação a cada segundo.</summary>
public interface IStressWorkload
{
    StressPart Part { get; }
    StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct);
}
