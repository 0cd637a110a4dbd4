namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Fonte de latência (exibição, clique, entrada) enquanto o jogo roda.</summary>
public interface ILatencyStream
{
    Task RunAsync(string processName, Action<LatencySample> onSample, CancellationToken ct);
}
