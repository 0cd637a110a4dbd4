namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>O que uma gravação entrega: as contas do FPS e as amostras de uso da CPU e da GPU.</summary>
public sealed class SessionCapture
{
    public FpsResult? Fps { get; init; }

    public List<SensorSample> Samples { get; init; } = new();

    public double WallSeconds { get; init; }

    /// <summary>
    /// Wall time includes pauses; play time is WallSeconds minus PausedSeconds.
    /// </summary>
    public double PausedSeconds { get; init; }

    /// <summary>
    /// Equals the number of frame times kept, so it never exceeds SessionMonitor.MaxFrames.
    /// </summary>
    public int Frames { get; init; }

    public LatencySummary? Latency { get; init; }
}
