namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Uma medição de FPS: as contas dos tempos de quadro, as séries para os gráficos e os sensores lidos junto.</summary>
public sealed class FpsResult
{
    public string Process { get; set; } = "";
    /// <summary>Nome do jogo; vazio quando só o processo é conhecido.</summary>
    public string GameName { get; set; } = "";
    public int Frames { get; set; }
    public double Seconds { get; set; }
    public double AvgFps { get; set; }
    public double Low1Fps { get; set; }
    public double Low01Fps { get; set; }
    public double MaxFrameMs { get; set; }
    public double P99FrameMs { get; set; }
    public int Stutters { get; set; }
    public int Hitches { get; set; }
    public int DropSeconds { get; set; }
    /// <summary>Intervalo (s) entre os pontos de <see cref="FrameAvgMs"/> e <see cref="FrameMaxMs"/>.</summary>
    public double SeriesStep { get; set; }
    public List<float> FrameAvgMs { get; set; } = new();
    public List<float> FrameMaxMs { get; set; } = new();
    public List<float> FpsPerSecond { get; set; } = new();
    public List<SensorSample> Samples { get; set; } = new();
    /// <summary>FPS estimado (sem o medidor de quadros).</summary>
    public bool Estimated { get; set; }
    public string Resolution { get; set; } = "";
    public string Quality { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
    public LatencySummary? Latency { get; set; }
}
